using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Renci.SshNet;
using ReSI.Models;
using ReSI.SSH;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// The rendezvous box the SSH tests connect to: Debian's sshd on a loopback port with a fresh
    /// host key, the test's client key in its authorized_keys, and stubs/RendezvousBox/box.sh
    /// answering every remote command from the files written with Answer.
    /// </summary>
    public sealed class RendezvousBox : IDisposable
    {
        private readonly Process _sshd;

        public RendezvousBox()
        {
            TestEnvironment.Init();
            Folder = TestEnvironment.NewFolder();
            DataFolder = Path.Combine(Folder, "data");
            Directory.CreateDirectory(DataFolder);
            KeyGen("host_key");
            KeyGen("client_key");
            KeyGen("other_key");
            ClientKey = File.ReadAllText(Path.Combine(Folder, "client_key"));
            OtherKey = File.ReadAllText(Path.Combine(Folder, "other_key"));
            var hostKey = File.ReadAllText(Path.Combine(Folder, "host_key.pub")).Split(' ');
            HostKeyType = hostKey[0];
            HostKey = hostKey[1];

            var script = Path.Combine(TestEnvironment.RepositoryRoot(), "stubs", "RendezvousBox", "box.sh");
            File.WriteAllText(Path.Combine(Folder, "authorized_keys"),
                $"command=\"/bin/sh {script} {DataFolder}\" " + File.ReadAllText(Path.Combine(Folder, "client_key.pub")));
            Port = TestEnvironment.FreePort();
            var config = Path.Combine(Folder, "sshd_config");
            File.WriteAllText(config, string.Join("\n",
                "Port " + Port,
                "ListenAddress 127.0.0.1",
                "HostKey " + Path.Combine(Folder, "host_key"),
                "AuthorizedKeysFile " + Path.Combine(Folder, "authorized_keys"),
                "PidFile " + Path.Combine(Folder, "sshd.pid"),
                "StrictModes no",
                "UsePAM no",
                "PermitRootLogin prohibit-password",
                "PasswordAuthentication no",
                "KbdInteractiveAuthentication no",
                "AllowTcpForwarding yes",
                "LogLevel ERROR",
                ""));
            try
            {
                // Only sshd started as root needs its privilege separation folder.
                Directory.CreateDirectory("/run/sshd");
            }
            catch (UnauthorizedAccessException)
            {
            }

            _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {config}") { UseShellExecute = false });

            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new InvalidOperationException("sshd did not start");
        }

        public string Folder { get; }

        public string DataFolder { get; }

        public int Port { get; }

        public string ClientKey { get; }

        /// <summary>
        /// A key the box does not know.
        /// </summary>
        public string OtherKey { get; }

        public string HostKeyType { get; }

        public string HostKey { get; }

        public void Answer(string command, string text)
        {
            File.WriteAllText(Path.Combine(DataFolder, command.Replace(' ', '_').Replace('/', '_')), text);
        }

        public string[] Commands()
        {
            var log = Path.Combine(DataFolder, "commands.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public Maintainer Maintainer(string key = null)
        {
            return new Maintainer { ID = 1, Name = "Tester", Loginname = Environment.UserName, PrivateKey = new SshPrivateKey { ClearKey = key ?? ClientKey } };
        }

        /// <summary>
        /// A site with one connection to this box; its host key is trusted when asked.
        /// </summary>
        public SshConnection Connection(params SshForwarding[] forwardings)
        {
            var site = new RendezvousConnection { ID = 1, Name = "Plant", CenterID = "7", Maintainer = Maintainer() };
            var connection = new SshConnection("127.0.0.1", Port);
            foreach (var forwarding in forwardings)
            {
                connection.Forwardings.Add(forwarding);
            }

            site.SshConnections.Add(connection);
            connection.HostKeyVerificationNeeded += (s, e) => e.CanTrust = true;
            return connection;
        }

        /// <summary>
        /// The forwarding's own accept check asks the main window (WPF) for the port separation
        /// setting, which Mono cannot load; the test's check stands in for it.
        /// </summary>
        public static void Accept(SshForwarding forwarding, Func<bool> accept)
        {
            forwarding.ForwardedPort.ConnectionAccepted = (s, e) => e.AcceptConnection = accept();
        }

        public static void AcceptAll(SshForwarding forwarding) => Accept(forwarding, () => true);

        public void Dispose()
        {
            try
            {
                _sshd.Kill();
            }
            catch (InvalidOperationException)
            {
            }

            Directory.Delete(Folder, true);
        }

        private void KeyGen(string name)
        {
            using (var process = Process.Start(new ProcessStartInfo("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Path.Combine(Folder, name)}") { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }

    [CollectionDefinition("box")]
    public class BoxCollection : ICollectionFixture<RendezvousBox>
    {
    }
}
