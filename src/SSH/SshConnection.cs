using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Renci.SshNet;
using Renci.SshNet.Common;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.Utilities;
using ReSI_Resources.Properties;

namespace ReSI.SSH
{
    /// <summary>
    /// An SSH connection to a rendezvous box: its address (or the hosts of a cluster, tried in
    /// order) and the forwardings opened through it. Once connected it follows the site XML the box
    /// reports and applies it through SshMaintainerShell.
    /// </summary>
    public class SshConnection : NotifyModel
    {
        public const int DefaultPort = 22;
        public const string DefaultRemoteBound = "127.0.0.1";
        public const string DefaultVncOperatorBound = "127.0.0.2";

        /// <summary>
        /// The command the box answers with the site XML.
        /// </summary>
        private const string XmlCommand = "list xml";

        private static readonly TimeSpan FollowInterval = TimeSpan.FromSeconds(10);

        public delegate void CredentialsEventHandler(object sender, SshCredentialsEventArgs e);

        public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);

        public delegate void ChangedEventHandler(object sender, Dictionary<object, SshChangeAction> changes);

        public delegate void WaitForSmartCardEventHandler(object sender, SshWaitForSmartcardEventArgs e);

        public delegate void WaitForOidcEventHandler(object sender, SshWaitForOidcEventArgs e);

        private string _address;
        private int _port = DefaultPort;
        private bool _noShellParsing;
        private bool _isConnected;
        private bool _isConnecting;
        private string _requestAccessStatus;
        private ServiceBox _serviceBox;
        private Role _role;
        private string _reason;
        private DateTime? _startTime;
        private string _fetchedXml;
        private string _appliedXml;
        private CancellationTokenSource _following;
        private volatile bool _smartCardSearchCancelled;
        private IDisposable _smartCard;
        private readonly object _clientLock = new object();

        public SshConnection()
        {
            SshConnectionHosts = new ObservableCollection<SshConnectionHost>();
            Forwardings = new ObservableCollection<SshForwarding>();
            Forwardings.CollectionChanged += UpdateListEvents<SshForwarding>;
        }

        public SshConnection(string address, int port) : this()
        {
            Address = address;
            Port = port;
        }

        public event EventHandler<HostKeyEventArgs> HostKeyVerificationNeeded;
        public event CredentialsEventHandler LoginPassphraseNeeded;
        public event CredentialsEventHandler PrivateKeyPassphraseNeeded;
        public event CredentialsEventHandler SmartCardPinNeeded;
        public event ConnectionStatusEventHandler ConnectionStatusChanged;
        public event ChangedEventHandler Changed;
        public event WaitForSmartCardEventHandler WaitForSmartCard;
        public event WaitForSmartCardEventHandler WaitForSmartCardDone;
        public event WaitForOidcEventHandler WaitForOidc;
        public event WaitForOidcEventHandler WaitForOidcDone;

        /// <summary>
        /// The known hosts every connection checks host keys against; the main view model hands in
        /// its own, otherwise the user's file is read.
        /// </summary>
        internal static SshKnownHostsFile KnownHostsFile { get; set; }

        #region saved config

        /// <summary>
        /// The box's address; a cluster without one of its own reads as its first host.
        /// </summary>
        public string Address
        {
            get => _address ?? SshConnectionHosts.FirstOrDefault()?.Address;
            set => Set(ref _address, value);
        }

        public int Port
        {
            get => _address == null && IsCluster ? SshConnectionHosts[0].Port : _port;
            set => Set(ref _port, value);
        }

        public bool NoShellParsing
        {
            get => _noShellParsing;
            set => Set(ref _noShellParsing, value);
        }

        public ObservableCollection<SshForwarding> Forwardings { get; set; }

        /// <summary>
        /// The hosts of a cluster as they are saved; SshConnectionHosts is the same list.
        /// </summary>
        public SshConnectionHost[] SerializableSshConnectionHosts
        {
            get => SshConnectionHosts.ToArray();
            set
            {
                SshConnectionHosts.Clear();
                foreach (var host in value ?? new SshConnectionHost[0])
                {
                    SshConnectionHosts.Add(host);
                }
            }
        }

        #endregion

        [XmlIgnore]
        public ObservableCollection<SshConnectionHost> SshConnectionHosts { get; }

        [XmlIgnore]
        public bool IsCluster => SshConnectionHosts.Count > 0;

        [XmlIgnore]
        public RendezvousConnection ParentConnection { get; set; }

        [XmlIgnore]
        public string Username { get; private set; }

        /// <summary>
        /// The API the box reports in its site XML; boxes that report none speak the first one.
        /// </summary>
        [XmlIgnore]
        public ApiVersion ApiVersion { get; private set; }

        [XmlIgnore]
        public SshClient SshClient { get; private set; }

        [XmlIgnore]
        public bool IsConnected
        {
            get => _isConnected;
            private set => Set(ref _isConnected, value);
        }

        [XmlIgnore]
        public bool IsConnecting
        {
            get => _isConnecting;
            private set => Set(ref _isConnecting, value);
        }

        /// <summary>
        /// The box asks for the security health check of this computer.
        /// </summary>
        [XmlIgnore]
        public bool HealthCheck { get; set; }

        [XmlIgnore]
        public string RequestAccessStatus
        {
            get => _requestAccessStatus;
            set => Set(ref _requestAccessStatus, value);
        }

        /// <summary>
        /// What a service box reports to its operator; null for other connections.
        /// </summary>
        [XmlIgnore]
        public ServiceBox ServiceBox
        {
            get => _serviceBox;
            private set => Set(ref _serviceBox, value);
        }

        public override string ToString() => IsCluster ? string.Join(", ", SshConnectionHosts.Select(h => $"{h.Address}:{h.Port}")) : $"{Address}:{Port}";

        /// <summary>
        /// Connects on a worker thread; an error goes to the log and the error dialog.
        /// </summary>
        public Task Start(Role role, RendezvousConnection rendezvousConnection, string reason)
        {
            return Task.Run(() =>
            {
                try
                {
                    StartBlocking(role, rendezvousConnection, reason, false);
                }
                catch (Exception ex)
                {
                    Logging.Error(ex, true);
                }
            });
        }

        /// <summary>
        /// Connects with the role's login, applies the site XML and, unless only the config is
        /// updated, opens the forwardings and follows the box while connected. Throws when the
        /// connection fails; nothing stays connected then, nor when the first XML cannot be read
        /// (Parse reports that and stops the connection).
        /// </summary>
        public void StartBlocking(Role role, RendezvousConnection rendezvousConnection, string reason, bool update)
        {
            if (IsConnected || IsConnecting)
                return;

            IsConnecting = true;
            try
            {
                ParentConnection = ParentConnection ?? rendezvousConnection;
                _role = role;
                _reason = reason;
                Username = role.Loginname;
                _smartCardSearchCancelled = false;
                _fetchedXml = null;
                _appliedXml = null;

                Connect();
                _startTime = DateTime.Now;
                IsConnected = true;
                Logging.Info("Connected to {0} as {1}", this, Username);

                if (ParentConnection != null && ParentConnection.IsServiceBox)
                    ServiceBox = ReadServiceBox(GetXml(false));
                else if (!NoShellParsing)
                    SshMaintainerShell.Parse(this, true);

                if (update || !IsConnected)
                    return;

                foreach (var forwarding in Forwardings.ToList())
                {
                    StartForwarding(forwarding, true);
                }

                Follow();
            }
            catch (Exception)
            {
                StopBlocking();
                throw;
            }
            finally
            {
                IsConnecting = false;
            }
        }

        /// <summary>
        /// Closes the forwardings and the connection and reports the finished connection.
        /// </summary>
        public void StopBlocking()
        {
            _following?.Cancel();
            _following = null;

            foreach (var forwarding in Forwardings.Where(f => f.IsConnected).ToList())
            {
                StopForwarding(forwarding, false);
            }

            SshClient client;
            lock (_clientLock)
            {
                client = SshClient;
                SshClient = null;
            }

            if (client != null)
            {
                try
                {
                    client.Disconnect();
                }
                catch (Exception ex)
                {
                    Logging.Debug("Disconnect failed", ex);
                }

                client.Dispose();
            }

            _smartCard?.Dispose();
            _smartCard = null;

            foreach (var forwarding in Forwardings)
            {
                forwarding.RemoteStatus = null;
            }

            if (!IsConnected)
                return;

            IsConnected = false;
            Logging.Info("Disconnected from {0}", this);
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusEventArgs { Role = _role, Reason = _reason, StartTime = _startTime, EndTime = DateTime.Now });
        }

        /// <summary>
        /// Safe from any thread, the connection's own included; errors are only logged.
        /// </summary>
        public void Stop()
        {
            try
            {
                StopBlocking();
            }
            catch (Exception ex)
            {
                Logging.Error(ex, false);
            }
        }

        /// <summary>
        /// Opens the forwarding (on a new local port when it asks for one). A failure is kept in
        /// StartException and shown at once only with showError.
        /// </summary>
        public void StartForwarding(SshForwarding forwarding, bool showError)
        {
            try
            {
                if (forwarding.EffectiveDynamicLocalPort)
                    forwarding.LocalPort = Config.Importer.FreePort();

                forwarding.Start(SshClient);
                forwarding.StartException = null;
                forwarding.IsConnected = true;
            }
            catch (Exception ex)
            {
                forwarding.StartException = ex;
                forwarding.IsConnected = false;
                if (forwarding.ForwardedPort != null)
                {
                    SshClient?.RemoveForwardedPort(forwarding.ForwardedPort);
                    forwarding.ForwardedPort = null;
                }

                Logging.Error(string.Format(Resources.Forwarding_Exception, forwarding.LocalBound, forwarding.LocalPort), ex, showError);
            }
        }

        public void StopForwarding(SshForwarding forwarding, bool showError)
        {
            try
            {
                forwarding.Stop();
                if (forwarding.ForwardedPort != null)
                    SshClient?.RemoveForwardedPort(forwarding.ForwardedPort);
            }
            catch (Exception ex)
            {
                Logging.Error(string.Format(Resources.Forwarding_Exception, forwarding.LocalBound, forwarding.LocalPort), ex, showError);
            }
            finally
            {
                forwarding.ForwardedPort = null;
                forwarding.IsConnected = false;
            }
        }

        /// <summary>
        /// Fetches the site XML and tells whether it differs from the one applied last.
        /// </summary>
        public bool XmlChanged()
        {
            _fetchedXml = Download(XmlCommand);
            return _fetchedXml != _appliedXml;
        }

        /// <summary>
        /// The site XML, the one XmlChanged fetched when fetched is set, otherwise a fresh one. Null
        /// when the box sent none or nothing readable.
        /// </summary>
        public XDocument GetXml(bool fetched)
        {
            var text = fetched && _fetchedXml != null ? _fetchedXml : Download(XmlCommand);
            _appliedXml = text;
            if (string.IsNullOrWhiteSpace(text))
                return null;

            try
            {
                var xml = XDocument.Parse(text);
                var api = xml.Root?.Attribute("API")?.Value;
                ApiVersion = api != null && Enum.TryParse("Version" + api.Replace(".", string.Empty), out ApiVersion version) ? version : ApiVersion.Version10;
                return xml;
            }
            catch (XmlException ex)
            {
                Logging.Error(ex, false);
                return null;
            }
        }

        /// <summary>
        /// The Windows security center reports every provider healthy.
        /// </summary>
        public bool WscHealthOk() => WscApiHelper.IsHealthy();

        public void RaiseChanged(Dictionary<object, SshChangeAction> changes)
        {
            Changed?.Invoke(this, changes);
        }

        public void CancelSmartCardSearch()
        {
            _smartCardSearchCancelled = true;
        }

        #region connecting

        /// <summary>
        /// Tries the hosts in order and keeps the first connection that succeeds.
        /// </summary>
        private void Connect()
        {
            var hosts = IsCluster ? SshConnectionHosts.ToList() : new List<SshConnectionHost> { new SshConnectionHost { Address = Address, Port = Port } };
            Exception last = null;
            foreach (var host in hosts)
            {
                var client = new SshClient(CreateConnectionInfo(host.Address, host.Port));
                client.HostKeyReceived += (s, e) => CheckHostKey(host.Address, host.Port, e);
                client.KeepAliveInterval = TimeSpan.FromSeconds(30);
                client.ErrorOccurred += (s, e) =>
                {
                    Logging.Debug("SSH connection to {0} failed: {1}", host.Address, e.Exception.Message);
                    Task.Run(() => Stop());
                };
                try
                {
                    client.Connect();
                    lock (_clientLock)
                    {
                        SshClient = client;
                    }

                    return;
                }
                catch (Exception ex)
                {
                    Logging.Debug("Connecting to " + host.Address + " failed", ex);
                    client.Dispose();
                    last = ex;
                }
            }

            throw last ?? new SshConnectionException("No host to connect to");
        }

        private ConnectionInfo CreateConnectionInfo(string host, int port)
        {
            var methods = new List<AuthenticationMethod>();

            if (_role.UseSmartCard)
                methods.Add(new PrivateKeyAuthenticationMethod(Username, SmartCardKeySource()));

            var privateKey = _role.PrivateKey?.ClearKey;
            if (!string.IsNullOrEmpty(privateKey))
                methods.Add(new PrivateKeyAuthenticationMethod(Username, LoadPrivateKey(privateKey)));

            if (_role.IsOidc)
                methods.Add(new PasswordAuthenticationMethod(Username, OidcToken()));

            var keyboard = new KeyboardInteractiveAuthenticationMethod(Username);
            keyboard.AuthenticationPrompt += Keyboard_AuthenticationPrompt;
            methods.Add(keyboard);

            var info = new ConnectionInfo(host, port, Username, methods.ToArray()) { Timeout = TimeSpan.FromSeconds(20) };
            PreferKnownHostKeyAlgorithms(info, KnownHostName(host, port));
            return info;
        }

        private PrivateKeyFile LoadPrivateKey(string privateKey)
        {
            try
            {
                return new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(privateKey)));
            }
            catch (SshPassPhraseNullOrEmptyException)
            {
                var e = new SshCredentialsEventArgs(this, Username);
                PrivateKeyPassphraseNeeded?.Invoke(this, e);
                return new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(privateKey)), e.Passphrase.ToInsecureString());
            }
        }

        /// <summary>
        /// Every prompt of the box (password, second factor) is put to LoginPassphraseNeeded.
        /// </summary>
        private void Keyboard_AuthenticationPrompt(object sender, AuthenticationPromptEventArgs e)
        {
            foreach (var prompt in e.Prompts)
            {
                var args = new SshCredentialsEventArgs(this, Username, prompt.Request);
                LoginPassphraseNeeded?.Invoke(this, args);
                prompt.Response = args.Cancel ? string.Empty : args.Passphrase.ToInsecureString();
            }
        }

        /// <summary>
        /// The password of an OIDC role is the token its provider hands out after the login in the
        /// browser.
        /// </summary>
        private string OidcToken()
        {
            var id = Guid.NewGuid().ToString("N");
            WaitForOidc?.Invoke(this, new SshWaitForOidcEventArgs(id));
            try
            {
                return SshOpenIdAuth.StartAuth(id, _role) ?? string.Empty;
            }
            finally
            {
                WaitForOidcDone?.Invoke(this, new SshWaitForOidcEventArgs(id));
            }
        }

        private static string KnownHostName(string host, int port) => port == DefaultPort ? host : $"[{host}]:{port}";

        private static SshKnownHostsFile KnownHosts()
        {
            if (KnownHostsFile == null)
            {
                KnownHostsFile = new SshKnownHostsFile();
                KnownHostsFile.ParseKnownHostsFile();
            }

            return KnownHostsFile;
        }

        /// <summary>
        /// For a host with known keys the algorithms of those keys are offered first, so the box
        /// shows the key that is known.
        /// </summary>
        private static void PreferKnownHostKeyAlgorithms(ConnectionInfo info, string knownHostName)
        {
            var types = KnownHosts().KnownHostsEntries.Where(k => k.Hostnames.Contains(knownHostName)).Select(k => k.KeyType).ToList();
            if (!types.Any())
                return;

            var preferred = info.HostKeyAlgorithms.Where(a => types.Contains(a.Key) || (types.Contains("ssh-rsa") && a.Key.StartsWith("rsa-sha2"))).ToList();
            foreach (var algorithm in preferred.Concat(info.HostKeyAlgorithms.Except(preferred).ToList()).ToList())
            {
                info.HostKeyAlgorithms.Remove(algorithm.Key);
                info.HostKeyAlgorithms.Add(algorithm.Key, algorithm.Value);
            }
        }

        /// <summary>
        /// A known key passes and a different one is refused. An unknown key is put to
        /// HostKeyVerificationNeeded and written to the known hosts when it is trusted.
        /// </summary>
        private void CheckHostKey(string host, int port, HostKeyEventArgs e)
        {
            var name = KnownHostName(host, port);
            var key = Convert.ToBase64String(e.HostKey);
            var knownHosts = KnownHosts();
            var known = knownHosts.KnownHostsEntries.Where(k => k.Hostnames.Contains(name)).ToList();
            if (known.Any())
            {
                e.CanTrust = known.Any(k => k.Key == key);
                if (!e.CanTrust)
                    Logging.Error($"{Resources.InvalidHostKey}: {name}", true);
                return;
            }

            e.CanTrust = false;
            HostKeyVerificationNeeded?.Invoke(this, e);
            if (!e.CanTrust)
                return;

            // The key blob starts with its type name, e.g. "ssh-ed25519".
            var typeLength = e.HostKey[0] << 24 | e.HostKey[1] << 16 | e.HostKey[2] << 8 | e.HostKey[3];
            knownHosts.AddNewKnownHostsEntry(new SshKnownHostsFileEntry
            {
                Hostnames = new[] { name },
                KeyType = Encoding.ASCII.GetString(e.HostKey, 4, typeLength),
                Key = key
            });
            knownHosts.ParseKnownHostsFile();
        }

        #endregion

        #region following the box

        /// <summary>
        /// While connected the site XML is fetched and applied again and again; a connection that
        /// broke is stopped.
        /// </summary>
        private void Follow()
        {
            var following = new CancellationTokenSource();
            _following = following;
            Task.Run(async () =>
            {
                while (!following.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(FollowInterval, following.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }

                    var client = SshClient;
                    if (client == null || !client.IsConnected)
                    {
                        Stop();
                        return;
                    }

                    if (ParentConnection != null && ParentConnection.IsServiceBox)
                        ServiceBox = ReadServiceBox(GetXml(false)) ?? ServiceBox;
                    else if (!NoShellParsing)
                        SshMaintainerShell.Parse(this, false);
                }
            });
        }

        /// <summary>
        /// The sites a service box lists, with their forwardings.
        /// </summary>
        private ServiceBox ReadServiceBox(XDocument xml)
        {
            if (xml?.Root == null)
                return null;

            var box = new ServiceBox();
            foreach (var element in xml.Root.Descendants("FBZ"))
            {
                var fbz = new FBZ { ID = element.Attribute("ID")?.Value, Name = element.Element("NAME")?.Value };
                foreach (var forwarding in element.Descendants("FORWARDING").SelectMany(SshForwarding.FromXml))
                {
                    fbz.Forwardings.Add(forwarding);
                }

                box.Fbzs.Add(fbz);
            }

            return box;
        }

        /// <summary>
        /// Runs a command on the box and returns what it printed, empty on a failure.
        /// </summary>
        private string Download(string command)
        {
            if (SshClient == null || !SshClient.IsConnected)
                return string.Empty;

            return new SshDownloader(this, command) { ShowError = false }.DownloadBlocking();
        }

        #endregion

        #region smart card

        /// <summary>
        /// The key on the smart card, waited for until a card is present or the wait is cancelled.
        /// The wait is reported only when the first look finds no card, so a card that is there
        /// opens no wait window.
        /// </summary>
        private IPrivateKeySource SmartCardKeySource()
        {
            var waiting = false;
            try
            {
                while (true)
                {
                    var source = Pkcs11.SmartCardKeySource.Open(Properties.Settings.Default.Pkcs11ApiDll, RaiseSmartCardPinNeeded, () => RaiseWaitForSmartCard(true), RaiseWaitForSmartCardDone, CardRemoved);
                    if (source != null)
                    {
                        _smartCard?.Dispose();
                        _smartCard = source;
                        return source;
                    }

                    if (_smartCardSearchCancelled)
                        throw new OperationCanceledException(Resources.NoSmartCard);

                    if (!waiting)
                    {
                        waiting = true;
                        WaitForSmartCard?.Invoke(this, new SshWaitForSmartcardEventArgs(false));
                    }

                    Thread.Sleep(500);
                }
            }
            finally
            {
                if (waiting)
                    WaitForSmartCardDone?.Invoke(this, new SshWaitForSmartcardEventArgs(false));
            }
        }

        private SshCredentialsEventArgs RaiseSmartCardPinNeeded()
        {
            var e = new SshCredentialsEventArgs(this, Username);
            SmartCardPinNeeded?.Invoke(this, e);
            return e;
        }

        private void RaiseWaitForSmartCard(bool isAuth) => WaitForSmartCard?.Invoke(this, new SshWaitForSmartcardEventArgs(isAuth));

        private void RaiseWaitForSmartCardDone() => WaitForSmartCardDone?.Invoke(this, new SshWaitForSmartcardEventArgs(false));

        /// <summary>
        /// A role that asks for it is disconnected when its card is taken out.
        /// </summary>
        private void CardRemoved()
        {
            if (_role != null && _role.StopOnSmartcardRemove)
            {
                Logging.Info("Smart card removed, disconnecting {0}", this);
                Stop();
            }
        }

        #endregion
    }
}
