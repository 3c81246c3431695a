// Stand-in for the SSH library fork's local forwarding with an accept check, built on the real
// SSH.NET: the port listens where it is asked to, asks ConnectionAccepted about each connection
// and carries the accepted ones through the library's own forwarding on a loopback relay port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Renci.SshNet
{
    public class ForwardedPortLocalAccepting : ForwardedPortLocal
    {
        private readonly object _lock = new object();
        private readonly List<Socket> _connections = new List<Socket>();
        private Socket _listener;

        /// <summary>
        /// Forwards boundHost:boundPort to host:port on the remote side. BoundHost and BoundPort of
        /// the base class name the loopback relay port the library listens on.
        /// </summary>
        public ForwardedPortLocalAccepting(string boundHost, uint boundPort, string host, uint port)
            : base(IPAddress.Loopback.ToString(), 0, host, port)
        {
            ListenHost = boundHost;
            ListenPort = boundPort;
        }

        public string ListenHost { get; }

        public uint ListenPort { get; private set; }

        /// <summary>
        /// Stops the port; open connections get the given time to end before they are closed.
        /// </summary>
        public void Stop(TimeSpan timeout)
        {
            CloseListener(timeout);
            Stop();
        }

        protected override void StartPort()
        {
            base.StartPort();

            var address = IPAddress.TryParse(ListenHost, out var ip) ? ip : Dns.GetHostAddresses(ListenHost).First();
            _listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                _listener.Bind(new IPEndPoint(address, (int)ListenPort));
                _listener.Listen(16);
            }
            catch
            {
                _listener.Dispose();
                _listener = null;
                base.StopPort(TimeSpan.Zero);
                throw;
            }

            ListenPort = (uint)((IPEndPoint)_listener.LocalEndPoint).Port;
            var listener = _listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "Forwarding " + ListenHost + ":" + ListenPort }.Start();
        }

        protected override void StopPort(TimeSpan timeout)
        {
            CloseListener(timeout);
            base.StopPort(timeout);
        }

        /// <summary>
        /// Speaks to the remote end over the relay before data is carried; a plain forwarding has
        /// nothing to say.
        /// </summary>
        protected virtual void Handshake(Stream relay)
        {
        }

        private void AcceptLoop(Socket listener)
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }

                Task.Run(() => Carry(client));
            }
        }

        private void Carry(Socket client)
        {
            Socket relay = null;
            try
            {
                var args = new ConnectionAcceptedEventArgs((IPEndPoint)client.LocalEndPoint, (IPEndPoint)client.RemoteEndPoint);
                if (!ForkExtensions.RaiseConnectionAccepted(this, args))
                {
                    client.Close();
                    return;
                }

                relay = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                relay.Connect(IPAddress.Loopback, (int)BoundPort);
                var relayStream = new NetworkStream(relay, false);
                Handshake(relayStream);

                lock (_lock)
                {
                    _connections.Add(client);
                    _connections.Add(relay);
                }

                var toRemote = Task.Run(() => Pump(client, relay));
                var toLocal = Task.Run(() => Pump(relay, client));
                Task.WaitAll(toRemote, toLocal);
            }
            catch (Exception ex)
            {
                RaiseExceptionEvent(ex);
            }
            finally
            {
                lock (_lock)
                {
                    _connections.Remove(client);
                    _connections.Remove(relay);
                }

                client.Close();
                relay?.Close();
            }
        }

        private static void Pump(Socket from, Socket to)
        {
            var buffer = new byte[16384];
            try
            {
                int read;
                while ((read = from.Receive(buffer)) > 0)
                {
                    to.Send(buffer, read, SocketFlags.None);
                }

                to.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                // One side went away: closing both ends lets the other pump finish too.
                from.Close();
                to.Close();
            }
        }

        private void CloseListener(TimeSpan timeout)
        {
            _listener?.Close();
            _listener = null;

            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                lock (_lock)
                {
                    if (_connections.Count == 0)
                    {
                        return;
                    }
                }

                Thread.Sleep(50);
            }

            lock (_lock)
            {
                foreach (var socket in _connections)
                {
                    socket.Close();
                }
            }
        }
    }
}
