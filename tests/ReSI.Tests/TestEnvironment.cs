using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using log4net;
using log4net.Repository.Hierarchy;
using ReSI.Crypto;
using ReSI.Models;
using Xunit;

// The program's modes (read-only, USB, test) are process-wide, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReSI.Tests
{
    /// <summary>
    /// What every test starts from: the home folder of test.runsettings, the config password, and
    /// the log. Logging.Init names the App, a WPF type Mono cannot load, so the log's root logger is
    /// set here instead and log calls only queue.
    /// </summary>
    internal static class TestEnvironment
    {
        public const string Password = "config password";

        private static readonly object Lock = new object();
        private static bool _done;

        public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static void Init()
        {
            lock (Lock)
            {
                if (!_done)
                {
                    Directory.CreateDirectory(Home);
                    typeof(Logging).GetField("_rootLogger", BindingFlags.NonPublic | BindingFlags.Static)
                                   .SetValue(null, ((Hierarchy)LogManager.GetRepository()).Root);
                    _done = true;
                }

                AppEnvironment.SetReadonly(false);
                AppEnvironment.SetUSB(false);
                AppEnvironment.SetTest(false);
                ConfigCrypto.ConfigPassword = ConfigCrypto.ToSecureString(Password);
                ConfigCrypto.ConfigVersion = Configurators.XmlConfigurator.LatestConfigVersion;
            }
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "resi-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string RepositoryRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!folder.GetFiles("ReSI.sln").Any())
            {
                folder = folder.Parent;
            }

            return folder.FullName;
        }
    }
}
