using System;
using System.IO;
using System.Linq;
using System.Threading;
using Renci.SshNet.Common;
using ReSI.Models;
using ReSI.SSH;
using Xunit;

namespace ReSI.Tests
{
    [Collection("box")]
    public class SshConnectionTests : IDisposable
    {
        private readonly RendezvousBox _box;
        private readonly EchoServer _echo = new EchoServer();

        public SshConnectionTests(RendezvousBox box)
        {
            TestEnvironment.Init();
            _box = box;
            SshConnection.KnownHostsFile = null;
            var knownHosts = Path.Combine(TestEnvironment.Home, ".ssh", "known_hosts");
            if (File.Exists(knownHosts))
                File.Delete(knownHosts);
        }

        public void Dispose() => _echo.Dispose();

        private SshForwarding Forwarding() => new SshForwarding
        {
            LocalBound = "127.0.0.1",
            LocalPort = (uint)TestEnvironment.FreePort(),
            RemoteBound = "127.0.0.1",
            RemotePort = (uint)_echo.Port,
            CenterID = "1"
        };

        [Fact]
        public void Connecting_opens_the_forwardings_and_disconnecting_closes_them_and_reports_the_times()
        {
            var forwarding = Forwarding();
            var connection = _box.Connection(forwarding);
            connection.NoShellParsing = true;
            ConnectionStatusEventArgs status = null;
            connection.ConnectionStatusChanged += (s, e) => status = e;

            connection.StartBlocking(connection.ParentConnection.Maintainer, connection.ParentConnection, "maintenance", false);

            Assert.True(connection.IsConnected);
            Assert.True(forwarding.IsConnected);
            RendezvousBox.AcceptAll(forwarding);
            Assert.Equal("echo:ping", EchoServer.Ask((int)forwarding.LocalPort, "ping"));

            connection.StopBlocking();

            Assert.False(connection.IsConnected);
            Assert.False(forwarding.IsConnected);
            Assert.Throws<System.Net.Sockets.SocketException>(() => EchoServer.Ask((int)forwarding.LocalPort, "ping"));
            Assert.Equal("maintenance", status.Reason);
            Assert.Equal("Tester", status.Role.Name);
            Assert.True(status.StartTime <= status.EndTime);
        }

        [Fact]
        public void A_config_update_reads_the_site_xml_into_status_names_and_recording_and_opens_no_forwarding()
        {
            AppEnvironment.SetReadonly(true);
            var forwarding = Forwarding();
            var connection = _box.Connection(forwarding);
            _box.Answer("list xml", $@"<RESI API=""7.3""><FBZ ID=""7""><NAME>Plant North</NAME><REQUEST_ACCESS>granted</REQUEST_ACCESS>
                <FORWARDING ID=""9""><NAME>No port</NAME></FORWARDING>
                <FORWARDING ID=""1""><PORT>{_echo.Port}</PORT><OPEN>true</OPEN><NAME>Panel</NAME><FUSERDESC>HMI</FUSERDESC><ACCESS>vnc</ACCESS><SHARE>team</SHARE></FORWARDING>
                </FBZ></RESI>");

            connection.StartBlocking(connection.ParentConnection.Maintainer, connection.ParentConnection, "Config Update", true);
            var open = forwarding.RemoteStatus;
            Assert.True(connection.IsConnected);
            Assert.False(forwarding.IsConnected);
            connection.StopBlocking();

            Assert.False(connection.IsConnected);
            Assert.True(open);
            Assert.Null(forwarding.RemoteStatus);
            Assert.Equal(ApiVersion.Version73, connection.ApiVersion);
            Assert.Equal("Plant North", connection.ParentConnection.Name);
            Assert.Equal("granted", connection.RequestAccessStatus);
            Assert.Equal("Panel", forwarding.Name);
            Assert.Equal("HMI", forwarding.FuserDescription);
            Assert.True(forwarding.Recording);
            Assert.True(forwarding.Shared);
        }

        [Fact]
        public void A_site_xml_that_cannot_be_read_ends_the_attempt_with_one_error_and_no_forwarding()
        {
            AppEnvironment.SetReadonly(true);
            var forwarding = Forwarding();
            var connection = _box.Connection(forwarding);
            _box.Answer("list xml", "<RESI API=\"7.3\"><FBZ ID=\"7\">");
            var errors = 0;
            EventHandler<Logging.LoggingEventArgs> count = (s, e) => errors += e.Severity == LoggingSeverity.Error && e.ShowGui ? 1 : 0;
            Logging.EntryAdded += count;
            try
            {
                connection.StartBlocking(connection.ParentConnection.Maintainer, connection.ParentConnection, "", false);
            }
            finally
            {
                Logging.EntryAdded -= count;
            }

            Assert.False(connection.IsConnected);
            Assert.False(forwarding.IsConnected);
            Assert.Equal(1, errors);
        }

        [Fact]
        public void Host_keys_are_asked_for_written_when_trusted_and_refused_when_different()
        {
            var connection = _box.Connection();
            connection.NoShellParsing = true;
            var maintainer = connection.ParentConnection.Maintainer;
            var trust = false;
            var asked = 0;
            connection.HostKeyVerificationNeeded += (s, e) =>
            {
                asked++;
                e.CanTrust = trust;
            };

            Assert.ThrowsAny<SshException>(() => connection.StartBlocking(maintainer, connection.ParentConnection, "", true));
            Assert.False(connection.IsConnected);

            trust = true;
            connection.StartBlocking(maintainer, connection.ParentConnection, "", true);
            connection.StopBlocking();
            var knownHosts = Path.Combine(TestEnvironment.Home, ".ssh", "known_hosts");
            Assert.Contains($"[127.0.0.1]:{_box.Port} {_box.HostKeyType} {_box.HostKey}", File.ReadAllLines(knownHosts));
            Assert.Equal(2, asked);

            // A known key passes without asking; a different one is refused.
            connection.StartBlocking(maintainer, connection.ParentConnection, "", true);
            connection.StopBlocking();
            Assert.Equal(2, asked);
            SshConnection.KnownHostsFile.ParseKnownHostsFile();
            Assert.Single(SshConnection.KnownHostsFile.KnownHostsEntries);

            File.WriteAllText(knownHosts, $"[127.0.0.1]:{_box.Port} {_box.HostKeyType} AAAAC3NzaC1lZDI1NTE5AAAAIOMqqnkVzrm0SdG6UOoqKLsabgH5C9okWi0dh2l9GKJl\n");
            SshConnection.KnownHostsFile = null;
            Assert.ThrowsAny<SshException>(() => connection.StartBlocking(maintainer, connection.ParentConnection, "", true));
            Assert.Equal(2, asked);
        }

        [Fact]
        public void A_key_the_box_does_not_know_is_refused()
        {
            var connection = _box.Connection();
            connection.NoShellParsing = true;

            Assert.Throws<SshAuthenticationException>(() => connection.StartBlocking(_box.Maintainer(_box.OtherKey), connection.ParentConnection, "", true));
            Assert.False(connection.IsConnected);
        }

        [Fact]
        public void Downloads_to_a_string_and_to_a_file_return_what_the_box_sent()
        {
            var connection = _box.Connection();
            connection.NoShellParsing = true;
            _box.Answer("getlog 7", "line 1\nline 2\n");
            connection.StartBlocking(connection.ParentConnection.Maintainer, connection.ParentConnection, "", true);
            try
            {
                Assert.Equal("line 1\nline 2\n", new SshDownloader(connection, "getlog 7").DownloadBlocking());
                Assert.Equal("", new SshDownloader(connection, "no such command") { ShowError = false }.DownloadBlocking());
                // A character split between two reads stays whole.
                var text = "x" + new string('ä', 100000);
                _box.Answer("getlog 8", text);
                Assert.Equal(text, new SshDownloader(connection, "getlog 8").DownloadBlocking());
                // A destination that cannot be written starts no command.
                new SshDownloader(connection, "getlog 9", Path.Combine(TestEnvironment.NewFolder(), "missing", "log.txt")).DownloadAsync();

                var file = Path.Combine(TestEnvironment.NewFolder(), "log.txt");
                var done = new ManualResetEventSlim();
                var exitCode = -1;
                var downloader = new SshDownloader(connection, "getlog 7", file);
                downloader.Completed += (s, e) =>
                {
                    exitCode = e.ExitCode;
                    done.Set();
                };
                downloader.DownloadAsync();

                Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
                Assert.Equal(0, exitCode);
                Assert.Equal("line 1\nline 2\n", File.ReadAllText(file));
                Assert.DoesNotContain("getlog 9", _box.Commands());
            }
            finally
            {
                connection.StopBlocking();
            }
        }

        [Fact]
        public void A_running_download_ends_at_once_when_cancelled_or_cut_off_and_closes_its_file()
        {
            var connection = _box.Connection();
            connection.NoShellParsing = true;
            _box.Answer("getlog 10.sh", "echo start; sleep 30");
            var file = Path.Combine(TestEnvironment.NewFolder(), "log.txt");
            connection.StartBlocking(connection.ParentConnection.Maintainer, connection.ParentConnection, "", true);

            SshDownloader.DownloadEventArgs Run(Action<SshDownloader> stop)
            {
                SshDownloader.DownloadEventArgs completed = null;
                var done = new ManualResetEventSlim();
                var downloader = new SshDownloader(connection, "getlog 10", file);
                downloader.Completed += (s, e) =>
                {
                    completed = e;
                    done.Set();
                };
                downloader.DownloadAsync();
                Assert.True(SpinWait.SpinUntil(() => new FileInfo(file).Length > 0, TimeSpan.FromSeconds(10)));

                stop(downloader);

                Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
                using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return completed;
            }

            Assert.Equal("Cancelled", Run(downloader => downloader.Cancel()).Exception.Message);
            Run(downloader => connection.StopBlocking());
        }
    }
}
