using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ReSI.Configurators;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using Xunit;

namespace ReSI.Tests
{
    public class ConfigTests
    {
        public ConfigTests()
        {
            TestEnvironment.Init();
            var config = Path.Combine(MainWindowViewModel.ReSIFolder(), XmlConfigurator.ConfigfileName);
            if (File.Exists(config))
                File.Delete(config);
        }

        private static MainWindowViewModel Config(Version version = null)
        {
            var config = new MainWindowViewModel { ConfigVersion = version ?? XmlConfigurator.LatestConfigVersion, ClearKey = Guid.NewGuid().ToString() };
            var maintainer = new Maintainer { ID = 1, Name = "Tester", Loginname = "tester", PrivateKey = new SshPrivateKey { ClearKey = "private key text" } };
            config.Maintainers.Add(maintainer);
            config.Commands.Add(new Command(1, "RDP", "mstsc", "/v:%HOST%:%PORT%"));
            var site = new RendezvousConnection { ID = 1, Name = "Plant", CenterID = "7", Maintainer = maintainer };
            var connection = new SshConnection("box.example", 2222);
            connection.Forwardings.Add(new SshForwarding { LocalBound = "127.0.0.1", LocalPort = 13389, RemoteBound = "127.0.0.1", RemotePort = 3389, CenterID = "1", Name = "Panel", Command = config.Commands[0] });
            site.SshConnections.Add(connection);
            config.RendezvousConnections.Add(site);
            config.HistoryEntries.Add(new HistoryEntry { Who = "Tester", Where = "Plant", Why = "check", StartTime = new DateTime(2026, 1, 2, 3, 4, 5) });
            return config;
        }

        [Fact]
        public void A_saved_config_loads_back_equal_and_clean_and_a_change_makes_it_dirty()
        {
            var config = Config();
            XmlConfigurator.SaveConfig(config);
            Assert.False(XmlConfigurator.IsConfigDirty(config));

            var loaded = XmlConfigurator.LoadConfig<MainWindowViewModel>();
            loaded.ResolveIds();

            Assert.False(XmlConfigurator.IsConfigDirty(loaded));
            Assert.Equal(config.ClearKey, loaded.ClearKey);
            Assert.Equal(XmlConfigurator.LatestConfigVersion, loaded.ConfigVersion);
            var site = Assert.Single(loaded.RendezvousConnections);
            Assert.Same(loaded.Maintainers[0], site.Maintainer);
            Assert.Equal("private key text", site.Maintainer.PrivateKey.ClearKey);
            var connection = Assert.Single(site.SshConnections);
            Assert.Same(site, connection.ParentConnection);
            Assert.Equal(2222, connection.Port);
            var forwarding = Assert.Single(connection.Forwardings);
            Assert.Same(loaded.Commands[0], forwarding.Command);
            Assert.Equal("check", loaded.HistoryEntries.Single().Why);

            forwarding.Name = "Renamed";
            Assert.True(XmlConfigurator.IsConfigDirty(loaded));
        }

        [Fact]
        public void A_save_or_load_that_fails_leaves_the_config_unlocked_and_its_file_closed()
        {
            var file = Path.Combine(MainWindowViewModel.ReSIFolder(), XmlConfigurator.ConfigfileName);
            var unserializable = new System.Collections.Generic.Dictionary<string, string>();

            Assert.ThrowsAny<Exception>(() => XmlConfigurator.SaveConfig(unserializable));
            Assert.True(System.Threading.Tasks.Task.Run(() => XmlConfigurator.GetLock(unserializable)).Result);
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

            File.WriteAllText(file, "<MainWindowViewModel>");
            Assert.ThrowsAny<Exception>(() => XmlConfigurator.LoadConfig<MainWindowViewModel>());
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void A_change_deep_in_the_config_reaches_the_view_model_for_the_autosave()
        {
            var config = Config();
            config.AttachToCommandsChanges();
            var changes = 0;
            config.ObjectChanged += (s, e) => changes++;

            int Changed(Action change)
            {
                var before = changes;
                change();
                return changes - before;
            }

            Assert.NotEqual(0, Changed(() => config.RendezvousConnections[0].SshConnections[0].Forwardings[0].Name = "Renamed"));
            Assert.NotEqual(0, Changed(() => config.Commands[0].Arguments = "/v:%HOST%"));
            var remembered = new RememberedFbz { RconId = 1, ForwardingId = "1" };
            Assert.NotEqual(0, Changed(() => config.Maintainers[0].RememberedRecordingFbzList.Add(remembered)));

            // A replaced or cleared item is no longer part of the config; its successor is.
            var replaced = config.HistoryEntries[0];
            config.HistoryEntries[0] = new HistoryEntry { Who = "Tester" };
            Assert.NotEqual(0, Changed(() => config.HistoryEntries[0].Why = "update"));
            Assert.Equal(0, Changed(() => replaced.Why = "repair"));
            config.Maintainers[0].RememberedRecordingFbzList.Clear();
            Assert.Equal(0, Changed(() => remembered.AllowRecording = true));

            // A command the forwarding no longer uses is no longer part of it.
            var forwarding = config.RendezvousConnections[0].SshConnections[0].Forwardings[0];
            var dropped = new Command(5, "VNC", "vncviewer", "%HOST%");
            forwarding.Command = dropped;
            forwarding.Command = config.Commands[0];
            Assert.Equal(0, Changed(() => dropped.Arguments = "%HOST%::%PORT%"));

            // Turning the dynamic local port off raises the configured port's change again.
            forwarding.DynamicLocalPort = true;
            var portRaised = false;
            forwarding.PropertyChanged += (s, e) => portRaised |= e.PropertyName == nameof(SshForwarding.LocalPort);
            forwarding.DynamicLocalPort = false;
            Assert.True(portRaised);

            // Window state is not part of the config.
            Assert.Equal(0, Changed(() => config.StatusText = "Ready"));
            Assert.Equal(0, Changed(() => config.RendezvousConnections[0].SshConnections[0].Forwardings[0].RemoteStatus = true));
        }

        [Theory]
        [InlineData("1.0")]
        [InlineData("1.1")]
        public void Values_decrypt_with_the_password_they_were_encrypted_with_only(string version)
        {
            var configVersion = new Version(version);
            var right = ConfigCrypto.ToSecureString("right");
            var wrong = ConfigCrypto.ToSecureString("wrong");

            var encrypted = ConfigCrypto.Encrypt("secret key", right, configVersion);

            Assert.NotEqual(encrypted, ConfigCrypto.Encrypt("secret key", right, configVersion));
            Assert.Equal("secret key", ConfigCrypto.Decrypt(encrypted, right, configVersion));
            try
            {
                Assert.NotEqual("secret key", ConfigCrypto.Decrypt(encrypted, wrong, configVersion));
            }
            catch (CryptographicException)
            {
            }
        }

        [Fact]
        public void The_config_key_proves_the_password_it_was_saved_with()
        {
            var config = Config();
            var key = config.ClearKey;
            XmlConfigurator.SaveConfig(config);

            Assert.Equal(key, XmlConfigurator.LoadConfig<MainWindowViewModel>().ClearKey);

            ConfigCrypto.ConfigPassword = ConfigCrypto.ToSecureString("another password");
            Assert.Throws<CryptographicException>(() => XmlConfigurator.LoadConfig<MainWindowViewModel>().ClearKey);
        }

        [Fact]
        public void A_config_saved_without_its_version_loads_without_one_and_opens_in_the_first_scheme()
        {
            var config = Config(new Version(1, 0));
            XmlConfigurator.SaveConfig(config);
            var file = Path.Combine(MainWindowViewModel.ReSIFolder(), XmlConfigurator.ConfigfileName);
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "<ConfigVersion>.*</ConfigVersion>", ""));

            var loaded = XmlConfigurator.LoadConfig<MainWindowViewModel>();

            Assert.Null(loaded.ConfigVersion);
            // MainWindow.LoadConfig reads a config without a version as 1.0.
            loaded.ConfigVersion = new Version(1, 0);
            Assert.Equal(config.ClearKey, loaded.ClearKey);
        }

        [Fact]
        public void The_free_ids_and_names_follow_the_highest_and_the_taken_ones()
        {
            var config = Config();
            config.RendezvousConnections.Add(new RendezvousConnection { ID = 5, Name = "Plant (2)" });

            Assert.Equal(6, config.GetFreeRendezvousId());
            Assert.Equal(8, config.GetFreeRendezvousId(new[] { new RendezvousConnection { ID = 7 } }));
            Assert.Equal("Plant (3)", config.GetFreeRendezvousName("Plant"));
            Assert.Equal("Tester (2)", config.GetFreeRoleName("Tester"));
            Assert.Equal(2, config.GetFreeCommandId());
        }
    }
}
