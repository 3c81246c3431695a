// Stand-in for the SSH library fork's SOCKS forwarding: a local port forwarded to a SOCKS (version
// 5) server on the remote side, which is asked to connect to TargetHost:TargetPort.
using System;
using System.IO;
using System.Net;
using System.Text;
using Renci.SshNet.Common;

namespace Renci.SshNet
{
    public class ForwardedPortLocalToSocks : ForwardedPortLocalAccepting
    {
        public ForwardedPortLocalToSocks(string boundHost, uint boundPort, string host, uint port, string targetHost, uint targetPort)
            : base(boundHost, boundPort, host, port)
        {
            TargetHost = targetHost;
            TargetPort = targetPort;
        }

        public string TargetHost { get; }

        public uint TargetPort { get; }

        protected override void Handshake(Stream relay)
        {
            // Greeting: version 5, one method, "no authentication".
            relay.Write(new byte[] { 5, 1, 0 }, 0, 3);
            var choice = ReadExactly(relay, 2);
            if (choice[0] != 5 || choice[1] != 0)
            {
                throw new ProxyException("SOCKS server refused the authentication method");
            }

            var request = new MemoryStream();
            request.Write(new byte[] { 5, 1, 0 }, 0, 3);
            if (IPAddress.TryParse(TargetHost, out var address))
            {
                var bytes = address.GetAddressBytes();
                request.WriteByte(bytes.Length == 4 ? (byte)1 : (byte)4);
                request.Write(bytes, 0, bytes.Length);
            }
            else
            {
                var name = Encoding.ASCII.GetBytes(TargetHost);
                request.WriteByte(3);
                request.WriteByte((byte)name.Length);
                request.Write(name, 0, name.Length);
            }

            request.WriteByte((byte)(TargetPort >> 8));
            request.WriteByte((byte)TargetPort);
            relay.Write(request.ToArray(), 0, (int)request.Length);

            var reply = ReadExactly(relay, 4);
            if (reply[1] != 0)
            {
                throw new ProxyException($"SOCKS server refused {TargetHost}:{TargetPort} (reply {reply[1]})");
            }

            // The bound address that follows is not needed: skip it and its port.
            var length = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadExactly(relay, 1)[0];
            ReadExactly(relay, length + 2);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new ProxyException("SOCKS server closed the connection");
                }

                offset += read;
            }

            return buffer;
        }
    }
}
