using System;
using Renci.SshNet;
using ReSI.SSH;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// Forwardings started by SshForwarding.Start on a connection to the box.
    /// </summary>
    [Collection("box")]
    public class ForwardingTests : IDisposable
    {
        private readonly EchoServer _echo = new EchoServer();
        private readonly SshConnection _connection;

        public ForwardingTests(RendezvousBox box)
        {
            TestEnvironment.Init();
            _connection = box.Connection();
            _connection.NoShellParsing = true;
            _connection.StartBlocking(_connection.ParentConnection.Maintainer, _connection.ParentConnection, "", false);
        }

        public void Dispose()
        {
            _connection.StopBlocking();
            _echo.Dispose();
        }

        [Fact]
        public void A_socks_forwarding_reaches_its_target_through_the_socks_server_on_the_remote_side()
        {
            using (var socks = new SocksServer())
            {
                var forwarding = new SshForwarding
                {
                    IsSocks = true,
                    LocalBound = "127.0.0.1",
                    LocalPort = (uint)TestEnvironment.FreePort(),
                    RemoteBound = "127.0.0.1",
                    RemotePort = (uint)socks.Port,
                    TargetAddr = "127.0.0.1",
                    TargetPort = (uint)_echo.Port
                };

                forwarding.Start(_connection.SshClient);
                RendezvousBox.AcceptAll(forwarding);

                Assert.IsType<ForwardedPortLocalToSocks>(forwarding.ForwardedPort);
                Assert.Equal("echo:through socks", EchoServer.Ask((int)forwarding.LocalPort, "through socks"));
                forwarding.Stop();
            }
        }

        [Fact]
        public void A_connection_the_accept_check_refuses_is_closed_and_an_accepted_one_carries_data()
        {
            var forwarding = new SshForwarding
            {
                LocalBound = "127.0.0.1",
                LocalPort = (uint)TestEnvironment.FreePort(),
                RemoteBound = "127.0.0.1",
                RemotePort = (uint)_echo.Port
            };
            forwarding.Start(_connection.SshClient);
            var accept = false;
            RendezvousBox.Accept(forwarding, () => accept);

            Assert.Null(EchoServer.Ask((int)forwarding.LocalPort, "refused"));
            accept = true;
            Assert.Equal("echo:accepted", EchoServer.Ask((int)forwarding.LocalPort, "accepted"));
            forwarding.Stop();
        }
    }
}
