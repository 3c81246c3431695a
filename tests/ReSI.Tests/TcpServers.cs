using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ReSI.Tests
{
    /// <summary>
    /// A loopback server that sends back what it gets, prefixed, so a test sees where data went.
    /// </summary>
    internal sealed class EchoServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public EchoServer(string prefix = "echo:")
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await _listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    _ = Task.Run(() =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var buffer = new byte[1024];
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                var answer = Encoding.ASCII.GetBytes(prefix + Encoding.ASCII.GetString(buffer, 0, read));
                                stream.Write(answer, 0, answer.Length);
                            }
                        }
                    });
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();

        /// <summary>
        /// Sends the text to the port and returns the answer, or null when the connection was closed
        /// without one.
        /// </summary>
        public static string Ask(int port, string text)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                var data = Encoding.ASCII.GetBytes(text);
                try
                {
                    stream.Write(data, 0, data.Length);
                    var buffer = new byte[1024];
                    var read = stream.Read(buffer, 0, buffer.Length);
                    return read == 0 ? null : Encoding.ASCII.GetString(buffer, 0, read);
                }
                catch (IOException)
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// A SOCKS 5 server (no authentication, CONNECT to an IPv4 address) on loopback, standing in for
    /// the one on the rendezvous box's side.
    /// </summary>
    internal sealed class SocksServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public SocksServer()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    Task.Run(() => Serve(client));
                }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var greeting = Read(stream, 2);
                Read(stream, greeting[1]);
                stream.Write(new byte[] { 5, 0 }, 0, 2);
                var request = Read(stream, 4);
                var address = new IPAddress(Read(stream, 4));
                var portBytes = Read(stream, 2);
                using (var target = new TcpClient())
                {
                    target.Connect(address, portBytes[0] << 8 | portBytes[1]);
                    stream.Write(new byte[] { 5, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                    var targetStream = target.GetStream();
                    var up = Task.Run(() => { try { stream.CopyTo(targetStream); } catch (Exception) { } });
                    try
                    {
                        targetStream.CopyTo(stream);
                    }
                    catch (Exception)
                    {
                    }

                    up.Wait(1000);
                }
            }
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                offset += stream.Read(buffer, offset, count - offset);
            }

            return buffer;
        }
    }
}
