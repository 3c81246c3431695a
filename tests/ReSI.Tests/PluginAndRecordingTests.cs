using System;
using System.IO;
using System.Linq;
using System.Threading;
using ReSI.Models;
using ReSI.Plugins;
using ReSI.SSH;
using ReSI.ViewModels;
using Xunit;

namespace ReSI.Tests
{
    [Collection("box")]
    public class PluginAndRecordingTests
    {
        private readonly RendezvousBox _box;

        public PluginAndRecordingTests(RendezvousBox box)
        {
            TestEnvironment.Init();
            _box = box;
        }

        private static void Plugin(string folder, string description)
        {
            var path = Path.Combine(PluginFolder.Path, folder);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, PluginFolder.DescriptionFile), description);
        }

        [Fact]
        public void A_scanned_plugin_folder_gives_plugins_and_plugin_commands_that_forwardings_find_by_name_until_the_plugin_is_gone()
        {
            if (Directory.Exists(PluginFolder.Path))
                Directory.Delete(PluginFolder.Path, true);
            Plugin("viewer", "<plugin name=\"Viewer\" version=\"2.1\" type=\"Command\"><command name=\"Viewer\" filename=\"viewer.exe\" arguments=\"%HOST% %PORT%\" /></plugin>");
            Plugin("dark", "<plugin name=\"Dark\" version=\"1.0\" type=\"Theme\" />");
            Plugin("broken", "<plugin");
            var config = new MainWindowViewModel();
            config.Commands.Add(new Command(1, "RDP", "mstsc", "/v:%HOST%:%PORT%"));
            var site = new RendezvousConnection { ID = 1, Name = "Plant" };
            var connection = new SshConnection("10.0.0.8", 22);
            connection.Forwardings.Add(new SshForwarding { PluginName = "Viewer" });
            connection.Forwardings.Add(new SshForwarding { CommandId = 1 });
            site.SshConnections.Add(connection);
            config.RendezvousConnections.Add(site);

            PluginFolder.ScanAndImport(config);
            PluginFolder.ScanAndImport(config);
            config.ResolveIds();

            Assert.Equal(new[] { "Viewer 2.1 Command", "Dark 1.0 Theme" }, config.Plugins.Select(p => $"{p.Name} {p.Version} {p.PluginType}").OrderByDescending(p => p));
            var viewer = config.Commands.Single(c => c.IsPlugin);
            Assert.Equal("viewer.exe", viewer.FileName);
            Assert.Same(viewer, connection.Forwardings[0].Command);
            Assert.Equal("RDP", connection.Forwardings[1].Command.Name);

            Directory.Delete(Path.Combine(PluginFolder.Path, "viewer"), true);
            PluginFolder.ScanAndImport(config);
            Assert.DoesNotContain(config.Commands, c => c.IsPlugin);
        }

        [Fact]
        public void The_recordings_are_listed_as_the_box_reports_them()
        {
            var connection = _box.Connection();
            connection.NoShellParsing = true;
            _box.Answer("list xml recordings", @"<RECORDINGS>
                <RECORDING ID=""11""><NAME>Panel 2026-03-01</NAME><RAWSIZE>1000</RAWSIZE><VIDEOSIZE>500</VIDEOSIZE><VIDEOTYPE>webm</VIDEOTYPE><CONVERTING>true</CONVERTING></RECORDING>
                <RECORDING ID=""12""><NAME>Panel 2026-03-02</NAME><RAWSIZE>2000</RAWSIZE></RECORDING></RECORDINGS>");
            connection.StartBlocking(connection.ParentConnection.Maintainer, connection.ParentConnection, "", true);
            try
            {
                var browser = new RecordingsBrowserViewModel(connection);

                Assert.True(SpinWait.SpinUntil(() => !browser.Busy, TimeSpan.FromSeconds(20)));
                Assert.Equal(new[] { "11 Panel 2026-03-01 1000 500 webm True", "12 Panel 2026-03-02 2000 0  False" },
                             browser.Recordings.Select(r => $"{r.ID} {r.Name} {r.RawSize} {r.VideoSize} {r.VideoType} {r.IsConverting}"));
            }
            finally
            {
                connection.StopBlocking();
            }
        }
    }
}
