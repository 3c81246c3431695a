using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ReSI.Config;
using ReSI.Configurators;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using Xunit;

namespace ReSI.Tests
{
    public class ImportExportTests
    {
        private const string PrivateKey = @"-----BEGIN OPENSSH PRIVATE KEY-----
b3BlbnNzaC1rZXktdjEAAAAABG5vbmUAAAAEbm9uZQAAAAAAAAABAAAAMwAAAAtzc2gtZW
QyNTUxOQAAACDpujBbGEmiWnNYJKbhv3OzlZ538pmzwZZhFSy98B4mMwAAAIhIlH7lSJR+
5QAAAAtzc2gtZWQyNTUxOQAAACDpujBbGEmiWnNYJKbhv3OzlZ538pmzwZZhFSy98B4mMw
AAAEB3PW3fmipqwSUqanTW3nA8GdVabIB3LiS9oYJet+t1F+m6MFsYSaJac1gkpuG/c7OV
nnfymbPBlmEVLL3wHiYzAAAAAAECAwQF
-----END OPENSSH PRIVATE KEY-----
";

        private const string BoxHostKey = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOm6MFsYSaJac1gkpuG/c7OVnnfymbPBlmEVLL3wHiYz";
        private const string SiteHostKey = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOMqqnkVzrm0SdG6UOoqKLsabgH5C9okWi0dh2l9GKJl";
        private const string ImportPassword = "import password";

        private readonly string _folder = TestEnvironment.NewFolder();

        public ImportExportTests()
        {
            TestEnvironment.Init();
            ForgetHostKeys();
        }

        private static void ForgetHostKeys()
        {
            SshConnection.KnownHostsFile = null;
            var knownHosts = Path.Combine(TestEnvironment.Home, ".ssh", "known_hosts");
            if (System.IO.File.Exists(knownHosts))
                System.IO.File.Delete(knownHosts);
        }

        private static string Encrypt(string text) => ConfigCrypto.Encrypt(text, ConfigCrypto.ToSecureString(ImportPassword), XmlConfigurator.LatestConfigVersion);

        private string File(string name, string content)
        {
            var path = Path.Combine(_folder, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        private string SampleFile(string privateKey = PrivateKey) => File("sample.resi", $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<fbzconf version=""1.1"">
  <fuser><name>Tester</name><loginname>tester</loginname><sshkey>{Encrypt(privateKey)}</sshkey></fuser>
  <serviceboxes><servicebox><name>Box</name><addr>10.0.0.9</addr><sshport>2200</sshport><hostkey>{Encrypt(BoxHostKey)}</hostkey></servicebox></serviceboxes>
  <commands><command id=""VNC""><filename>vncviewer.exe</filename><arguments>%HOST%::%PORT%</arguments></command></commands>
  <fbzs><fbz id=""7""><name>Plant</name>
    <forwarding id=""1""><port>102</port><addr>10.0.0.8</addr><name>PLC</name><fuserdesc>S7 PLC</fuserdesc><s7addr>192.168.0.10</s7addr><s7port>102</s7port><command>VNC</command><hostkey>{Encrypt(SiteHostKey)}</hostkey></forwarding>
    <forwarding id=""2""><port>1080</port><addr>10.0.0.8</addr><name>Cams</name><s7port>5000</s7port><targetaddr>192.168.0.20</targetaddr><dynamic>80</dynamic><dynamic>443</dynamic></forwarding>
  </fbz></fbzs>
</fbzconf>");

        private static MainWindowViewModel NewConfig() => new MainWindowViewModel { KnownHostsFile = new SshKnownHostsFile() };

        /// <summary>Returns the passphrase the importer was handed, if it asked for one.</summary>
        private static System.Security.SecureString Import(string file, MainWindowViewModel config, System.Action<AlreadyExistsEventArgs> answer = null)
        {
            System.Security.SecureString passphrase = null;
            using (var importer = new Importer())
            {
                importer.PasswordNeeded += (s, e) => e.Passphrase = passphrase = ConfigCrypto.ToSecureString(ImportPassword);
                importer.AlreadyExists += (s, e) => answer?.Invoke(e);
                importer.Import(file, config);
            }

            return passphrase;
        }

        [Fact]
        public void A_config_file_imports_its_technician_sites_forwardings_service_boxes_commands_and_host_keys()
        {
            var config = NewConfig();

            var passphrase = Import(SampleFile(), config);

            // The importer clears the passphrase it cached when it is disposed.
            Assert.Throws<System.ObjectDisposedException>(() => passphrase.Length);
            var maintainer = Assert.Single(config.Maintainers);
            Assert.Equal("tester", maintainer.Loginname);
            Assert.Equal(PrivateKey, maintainer.PrivateKey.ClearKey);
            Assert.Equal("Tester", Assert.Single(config.Operators).Name);
            var vnc = Assert.Single(config.Commands);
            Assert.Equal("vncviewer.exe", vnc.FileName);

            var box = config.RendezvousConnections.Single(r => r.Name == "Box");
            Assert.True(box.IsServiceBox);
            Assert.Equal(2200, box.SshConnections.Single().Port);

            var plant = config.RendezvousConnections.Single(r => r.Name == "Plant");
            Assert.Same(maintainer, plant.Maintainer);
            Assert.Equal("7", plant.CenterID);
            var connection = Assert.Single(plant.SshConnections);
            Assert.Equal("10.0.0.8", connection.Address);
            Assert.Equal(SshConnection.DefaultPort, connection.Port);

            var plc = connection.Forwardings.Single(f => f.CenterID == "1");
            Assert.True(plc.IsS7);
            Assert.Equal("192.168.0.10", plc.LocalBound);
            Assert.Equal(102u, plc.LocalPort);
            Assert.Equal("S7 PLC", plc.FuserDescription);
            Assert.Same(vnc, plc.Command);

            var cams = connection.Forwardings.Where(f => f.CenterID == "2").ToList();
            Assert.Equal(new uint[] { 80, 443 }, cams.Select(f => f.TargetPort));
            Assert.All(cams, f => Assert.True(f.IsSocks));
            Assert.All(cams, f => Assert.Equal("192.168.0.20", f.TargetAddr));
            Assert.Equal(new[] { "Cams - 80", "Cams - 443" }, cams.Select(f => f.Name));
            Assert.Equal(new uint[] { 80, 443 }, cams.Select(f => f.LocalPort));

            var hostKeys = config.KnownHostsFile.KnownHostsEntries;
            Assert.Contains(hostKeys, k => k.Hostnames.Contains("[10.0.0.9]:2200") && k.KeyType + " " + k.Key == BoxHostKey);
            Assert.Contains(hostKeys, k => k.Hostnames.Contains("10.0.0.8") && k.KeyType + " " + k.Key == SiteHostKey);
        }

        [Fact]
        public void A_forwarding_over_the_host_list_of_an_earlier_one_shares_its_connection_and_expands_its_dynamic_ports()
        {
            var config = NewConfig();
            const string hosts = "<sshconnection id=\"3\"><addr>10.0.0.8</addr></sshconnection>";

            Import(File("hosts.resi", $@"<fbzconf version=""1.1""><fuser><name>Tester</name><loginname>tester</loginname></fuser><fbzs><fbz><name>Plant</name>
    <forwarding id=""1""><port>22</port><s7port>2222</s7port>{hosts}</forwarding>
    <forwarding id=""2""><port>1080</port><s7port>5000</s7port><targetaddr>192.168.0.20</targetaddr><dynamic>80</dynamic>{hosts}</forwarding>
</fbz></fbzs></fbzconf>"), config);

            var connection = Assert.Single(config.RendezvousConnections.Single().SshConnections);
            Assert.Equal(new[] { "1 socks=False 0", "2 socks=True 80" }, connection.Forwardings.Select(f => $"{f.CenterID} socks={f.IsSocks} {f.TargetPort}"));
        }

        [Fact]
        public void A_name_clash_is_renamed_or_skipped_as_the_handler_answers()
        {
            var config = NewConfig();
            Import(SampleFile(), config);

            var asked = new List<string>();
            Import(SampleFile(), config, e =>
            {
                asked.Add(e.What);
                e.Rename = true;
            });

            Assert.Equal(new[] { "Role", "ServiceBox", "RendezvousConnection" }, asked);
            Assert.Equal(new[] { "Tester", "Tester (2)" }, config.Maintainers.Select(m => m.Name));
            Assert.Contains(config.RendezvousConnections, r => r.Name == "Plant (2)");

            Import(SampleFile(), config, e => e.DoImport = false);

            Assert.Equal(2, config.Maintainers.Count);
            Assert.Equal(4, config.RendezvousConnections.Count);
        }

        [Theory]
        [InlineData("<fbzconf version=\"1.1\"><fbzs /></fbzconf>")]
        [InlineData("<fbzconf version=\"1.1\"><fuser><name>A</name><loginname>a</loginname></fuser><fuser><name>B</name><loginname>b</loginname></fuser></fbzconf>")]
        [InlineData("<fbzconf version=\"9.0\"><fuser><name>A</name><loginname>a</loginname></fuser></fbzconf>")]
        public void A_file_without_exactly_one_technician_or_of_a_newer_version_is_refused(string content)
        {
            var config = NewConfig();

            Import(File("bad.resi", content), config);

            Assert.Empty(config.Maintainers);
            Assert.Empty(config.RendezvousConnections);
        }

        [Fact]
        public void An_invalid_private_key_is_refused_on_import()
        {
            var config = NewConfig();

            var refused = Assert.Throws<CryptographicException>(() => Import(SampleFile("not a private key"), config));
            Assert.DoesNotContain("not a private key", refused.Message);
            Assert.Empty(config.Maintainers);
        }

        [Fact]
        public void An_exported_site_or_service_box_imports_back_the_same()
        {
            var config = NewConfig();
            Import(SampleFile(), config);
            var files = config.RendezvousConnections.ToDictionary(site => site, site => Path.Combine(_folder, site.Name + ".resi"));
            foreach (var export in files)
            {
                using (var exporter = new Exporter())
                {
                    exporter.PasswordNeeded += (s, e) => e.Passphrase = ConfigCrypto.ToSecureString(ImportPassword);
                    Assert.True(exporter.Export(export.Value, export.Key, config.KnownHostsFile));
                }
            }

            foreach (var export in files)
            {
                ForgetHostKeys();
                var imported = NewConfig();
                Import(export.Value, imported);

                var site = export.Key;
                var copy = imported.RendezvousConnections.Single();
                Assert.Equal(site.Name, copy.Name);
                Assert.Equal(site.IsServiceBox, copy.IsServiceBox);
                Assert.Equal(PrivateKey, copy.Role.PrivateKey.ClearKey);
                var connection = site.SshConnections.Single();
                var copyConnection = copy.SshConnections.Single();
                Assert.Equal(connection.Address, copyConnection.Address);
                Assert.Equal(connection.Port, copyConnection.Port);
                Assert.Equal(string.Join("\n", Describe(connection)), string.Join("\n", Describe(copyConnection)));
                Assert.Equal(site.SshConnections.SelectMany(s => s.Forwardings).Select(f => f.Command?.Name).Distinct().Where(n => n != null),
                             imported.Commands.Select(c => c.Name));
                Assert.Contains(imported.KnownHostsFile.KnownHostsEntries, k => k.Hostnames.Contains(connection.Port == 22 ? connection.Address : $"[{connection.Address}]:{connection.Port}"));
            }
        }

        private static IEnumerable<string> Describe(SshConnection connection) => connection.Forwardings.Select(f =>
            $"{f.CenterID} {f.RemotePort} {f.LocalBound}:{f.LocalPort} s7={f.IsS7} socks={f.IsSocks} {f.TargetAddr}:{f.TargetPort} {f.Name} {f.FuserName} {f.FuserDescription} {f.Command?.Name}");
    }
}
