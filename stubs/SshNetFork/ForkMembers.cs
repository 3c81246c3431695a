// Stand-in for the SSH library fork the program was written against: the members that the real
// SSH.NET 2025.1.0 lacks, built on its public API. Written from the program's callers only.
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Renci.SshNet.Common;

namespace Renci.SshNet
{
    /// <summary>
    /// Raised for each connection accepted on a forwarded local port before it is carried; a
    /// connection left with AcceptConnection false is closed.
    /// </summary>
    public class ConnectionAcceptedEventArgs : EventArgs
    {
        public ConnectionAcceptedEventArgs(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint)
        {
            LocalEndpoint = localEndpoint;
            RemoteEndpoint = remoteEndpoint;
        }

        public bool AcceptConnection { get; set; }

        public IPEndPoint LocalEndpoint { get; }

        public IPEndPoint RemoteEndpoint { get; }
    }

    public static class ForkExtensions
    {
        private static readonly ConditionalWeakTable<ForwardedPort, StrongBox<EventHandler<ConnectionAcceptedEventArgs>>> Handlers = new();

        extension(ForwardedPort port)
        {
            /// <summary>
            /// The accept check of a forwarded port. Only the ports of this fork raise it; a port
            /// without a handler accepts every connection.
            /// </summary>
            public EventHandler<ConnectionAcceptedEventArgs> ConnectionAccepted
            {
                get => Handlers.GetOrCreateValue(port).Value;
                set => Handlers.GetOrCreateValue(port).Value = value;
            }
        }

        extension(PrivateKeyFile)
        {
            /// <summary>
            /// True when the text is a private key SSH.NET can read; a key that only lacks its
            /// passphrase counts as valid.
            /// </summary>
            public static bool PrivateKeyIsValid(string privateKey)
            {
                try
                {
                    using (new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(privateKey))))
                    {
                        return true;
                    }
                }
                catch (SshPassPhraseNullOrEmptyException)
                {
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops the port, waiting at most the given time for open connections; zero closes them at
        /// once.
        /// </summary>
        public static void Stop(this ForwardedPort port, TimeSpan timeout)
        {
            if (port is ForwardedPortLocalAccepting accepting)
            {
                accepting.Stop(timeout);
                return;
            }

            port.Stop();
        }

        internal static bool RaiseConnectionAccepted(ForwardedPort port, ConnectionAcceptedEventArgs e)
        {
            var handler = port.ConnectionAccepted;
            if (handler == null)
            {
                return true;
            }

            handler(port, e);
            return e.AcceptConnection;
        }
    }
}
