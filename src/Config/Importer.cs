/*
 * Reads an XML config file and merges it into the main window view model. It imports one
 * maintainer (fuser) with a decrypted SSH key, service boxes as operator connections, commands,
 * and fbz rendezvous connections with their SSH connections and port forwardings. Host keys met
 * along the way are decrypted and added to the known-hosts file. User input goes out through two
 * events: PasswordNeeded, raised the first time something must be decrypted, and AlreadyExists,
 * raised on each name clash unless an earlier answer set ApplyToAll. Import is the entry point,
 * filename and passphrase are held as state for the import, and Dispose releases the passphrase.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Renci.SshNet;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using ReSI_Resources.Properties;

namespace ReSI.Config
{
    internal class Importer : IDisposable
    {
        public delegate void PasswordNeededEventHandler(object sender, PasswordNeededEventArgs e);

        public delegate void AlreadyExistsEventHandler(object sender, AlreadyExistsEventArgs e);

        private string _filename;
        /// <summary>
        /// Cached passphrase. It stays null until the first decryption asks for it, and is then
        /// reused for every later key in the same file.
        /// </summary>
        private System.Security.SecureString _secret;

        public void Dispose() { _secret?.Dispose(); }

        public event PasswordNeededEventHandler PasswordNeeded;

        private System.Security.SecureString Secret
        {
            // Raises PasswordNeeded on the first read and caches the result. If no handler sets
            // Passphrase, the value stays null and the next read raises the event again.
            get { return _secret ?? (_secret = RaisePasswordNeeded(_filename)); }
        }

        public event AlreadyExistsEventHandler AlreadyExists;

        public void Import(string filename, MainWindowViewModel viewmodel)
        {
            try
            {
                // AutoSave is off so the view model is not saved partway through the merge. The
                // finally sets it to true afterwards, even if parsing or decryption throws and
                // whatever value it had before.
                viewmodel.AutoSave = false;
                DoImport(filename, viewmodel);
            }
            finally
            {
                viewmodel.AutoSave = true;
            }
        }

        private void DoImport(string filename, MainWindowViewModel viewmodel)
        {
            // Kept so that Secret can pass the file name on to PasswordNeeded.
            _filename = filename;
            Logging.Info("Importing Config from: '{0}'", _filename);
            XDocument xdoc = XDocument.Parse(File.ReadAllText(_filename, System.Text.Encoding.UTF8));

            Maintainer maintainer = null;
            AlreadyExistsEventArgs aexists = null;

            if (xdoc.Root == null)
            {
                Logging.Error(Resources.NoRootElement);
                return;
            }

            // A root without a version attribute counts as version 1.0. The version is passed to
            // every ConfigCrypto.Decrypt call, for user keys and host keys alike.
            System.Version configVersion = new System.Version(1, 0);

            XAttribute xattr = xdoc.Root.Attribute("version");
            if (xattr != null)
            {
                configVersion = new System.Version(xattr.Value);
            }

            Logging.Debug($"Config Version: {configVersion}");
            // Files newer than the latest supported version are rejected before anything is added
            // to the view model.
            if (configVersion > Configurators.XmlConfigurator.LatestConfigVersion)
            {
                Logging.Error(Resources.UnsupportedConfigVersion);
                return;
            }

            var fusers = xdoc.Root.Descendants("fuser");
            // Exactly one fuser is required, and zero or several give the same error. The loop
            // below therefore runs once, and maintainer is set when it ends.
            if (!fusers.Any() || fusers.Count() > 1)
            {
                Logging.Error(Resources.TooManyFuser);
                return;
            }

            foreach (XElement xelm in fusers)
            {
                XElement xname = xelm.Element("name");
                XElement xloginname = xelm.Element("loginname");
                if (xname == null || xloginname == null)
                {
                    Logging.Error(Resources.FuserNoName);
                    return;
                }

                // Gets a fresh ID here, but the maintainer is added to Maintainers only later,
                // while importing fbz entries.
                maintainer = new Maintainer {ID = viewmodel.GetFreeMaintainerId(),
                                             Name = xname.Value,
                                             Loginname = xloginname.Value};

                XElement xsshkey = xelm.Element("sshkey");
                if (xsshkey != null)
                {
                    // Reading Secret may raise PasswordNeeded here. An empty result is stored as
                    // the key unchecked, while a non-empty one must be a valid private key or the
                    // import aborts with an exception.
                    string c = ConfigCrypto.Decrypt(xsshkey.Value, Secret, configVersion);
                    if (!string.IsNullOrEmpty(c)) {
                        if (!PrivateKeyFile.PrivateKeyIsValid(c))
                        {
                            throw new System.Security.Cryptography.CryptographicException(Resources.InvalidPrivateKey);
                        }
                    }

                    maintainer.PrivateKey = new SshPrivateKey {ClearKey = c};
                }

                XElement xldap = xelm.Element("ldap");
                if (xldap != null)
                {
                    // bool.Parse accepts only "true" or "false" in any letter case; other text
                    // throws out of the import.
                    maintainer.IsLdap = bool.Parse(xldap.Value);
                }

                XElement xoidcAuthEndpoint = xelm.Element("oidcauthendpoint");
                if (xoidcAuthEndpoint != null)
                {
                    maintainer.OidcAuthEndpoint = xoidcAuthEndpoint.Value;
                }

                XElement xoidcClientId = xelm.Element("oidcclientid");
                if (xoidcClientId != null)
                {
                    maintainer.OidcClientId = xoidcClientId.Value;
                }

                // The name clashes if any existing maintainer or operator already uses it. With no
                // clash, the loop simply ends.
                if (viewmodel.Maintainers.All(m => m.Name != maintainer.Name) &&
                    viewmodel.Operators.All(o => o.Name != maintainer.Name))
                {
                    continue;
                }

                // With ApplyToAll set, the earlier answer is reused. Otherwise the listener is
                // asked again, with a free role name suggested.
                if (aexists == null || !aexists.ApplyToAll)
                {
                    aexists = RaiseAlreadyExists("Role", maintainer.Name, viewmodel.GetFreeRoleName(maintainer.Name));
                }

                // DoImport false cancels the whole import here, before anything has been added.
                // Rename swaps in a free role name.
                if (aexists.DoImport)
                {
                    if (aexists.Rename)
                    {
                        maintainer.Name = viewmodel.GetFreeRoleName(maintainer.Name);
                    }
                }
                else
                {
                    return;
                }
            }

            // Shared between the service box and fbz loops, so an ApplyToAll answer given for a
            // service box also applies to later fbz entries.
            AlreadyExistsEventArgs aconexists = null;
            Operator @operator = null;
            foreach (XElement dxconn in xdoc.Root.Descendants("servicebox"))
            {
                // One operator, copied from the maintainer, is created on the first service box
                // and reused for the rest. It refers to the same PrivateKey object as the
                // maintainer.
                if (@operator == null)
                {
                    @operator = new Operator
                    {
                        ID = viewmodel.GetFreeOperatorId(),
                        Loginname = maintainer.Loginname,
                        Name = maintainer.Name,
                        PrivateKey = maintainer.PrivateKey,
                        IsLdap = maintainer.IsLdap,
                        OidcAuthEndpoint = maintainer.OidcAuthEndpoint,
                        OidcClientId = maintainer.OidcClientId
                    };
                }

                XElement xaddr = dxconn.Element("addr");
                if (xaddr == null)
                {
                    Logging.Error(Resources.ServiceBoxNoAddr);
                    return;
                }

                int sshport = SshConnection.DefaultPort;
                XElement xsshport = dxconn.Element("sshport");
                if (xsshport != null)
                {
                    // int.Parse throws on non-numeric text, which ends the import.
                    sshport = int.Parse(xsshport.Value);
                }

                XElement xhostkey = dxconn.Element("hostkey");
                if (xhostkey != null)
                {
                    // The host key is registered under this box's address and port; non-default
                    // ports get the bracket form in AddHostKey.
                    AddHostKey(xaddr.Value, sshport, viewmodel, xhostkey.Value, configVersion);
                }

                // Each service box becomes its own rendezvous connection with a single SSH
                // connection to addr and sshport.
                var sshcon = new SshConnection(xaddr.Value, sshport);

                var rcon = new RendezvousConnection { ID = viewmodel.GetFreeRendezvousId(),
                                                      Name = dxconn.Element("name").Value,
                                                      Operator = @operator };
                rcon.SshConnections.Add(sshcon);

                // The operator is added once, matched by ID, so later boxes do not add it again.
                if (viewmodel.Operators.Any(o => @operator != null && o.ID == @operator.ID) == false)
                {
                    viewmodel.Operators.Add(@operator);
                }

                // On a name clash the box is added only if DoImport is true, and renamed when
                // Rename is set. Declining skips just this box, and the loop continues.
                if (viewmodel.RendezvousConnections.Any(r => r.Name == rcon.Name))
                {
                    if (aconexists == null || !aconexists.ApplyToAll)
                    {
                        aconexists = RaiseAlreadyExists("ServiceBox", rcon.Name, viewmodel.GetFreeRendezvousName(rcon.Name));
                    }

                    if (aconexists.DoImport)
                    {
                        if (aconexists.Rename)
                        {
                            rcon.Name = viewmodel.GetFreeRendezvousName(rcon.Name);
                        }

                        viewmodel.RendezvousConnections.Add(rcon);
                    }
                }
                else
                {
                    viewmodel.RendezvousConnections.Add(rcon);
                }
            }

            // Commands are matched to existing ones by comparing the id attribute with Name. A
            // match is updated in place; otherwise a new command with a free ID is built. Missing
            // child elements become empty strings.
            foreach (XElement dxcommands in xdoc.Root.Descendants("commands"))
            {
                if (dxcommands != null)
                {
                    foreach (XElement dxCommand in dxcommands.Descendants("command"))
                    {
                        XAttribute commandid = dxCommand.Attribute("id");
                        XElement xfilename = dxCommand.Element("filename");
                        XElement arguments = dxCommand.Element("arguments");

                        Command cmd = (commandid != null ? viewmodel.Commands.FirstOrDefault(c => c.Name == commandid.Value) : null) ??
                                      new Command(viewmodel.GetFreeCommandId());

                        cmd.Arguments = arguments == null ? "" : arguments.Value;
                        cmd.FileName = xfilename == null ? "" : xfilename.Value;
                        cmd.Name = commandid == null ? "" : commandid.Value;

                        // Only newly built commands are added, since an updated existing one is
                        // already in the list.
                        if (viewmodel.Commands.All(c => c.ID != cmd.ID))
                        {
                            viewmodel.Commands.Add(cmd);
                        }
                    }
                }
            }

            foreach (XElement dxconn in xdoc.Root.Descendants("fbz"))
            {
                XElement xconn = dxconn.Element("name");
                if (xconn == null)
                {
                    Logging.Error(Resources.FbzNoName);
                    return;
                }

                XElement xnoshellparsing = dxconn.Element("noshellparsing");

                // Each fbz becomes a rendezvous connection owned by the imported maintainer, with
                // CenterID taken from its id attribute when present.
                var rcon = new RendezvousConnection
                {
                    ID = viewmodel.GetFreeRendezvousId(),
                    Maintainer = maintainer,
                    Name = xconn.Value,
                    CenterID = dxconn.Attribute("id") != null ? dxconn.Attribute("id").Value : null
                };

                Logging.Debug("Importing RendezvousConnection: " + rcon.GetPropertiesString());
                //all connections
                foreach (XElement dxfwd in dxconn.Descendants("forwarding"))
                {
                    XAttribute fwid = dxfwd.Attribute("id");

                    XElement fwaddr = dxfwd.Element("addr");
                    XElement fwremoteaddr = dxfwd.Element("remoteaddr");
                    XElement fwcommand = dxfwd.Element("command");
                    XElement fwautostartcommand = dxfwd.Element("autostartcommand");
                    XElement fwname = dxfwd.Element("name");
                    XElement fwusername = dxfwd.Element("fusername");
                    XElement fwdescription = dxfwd.Element("fuserdesc");
                    XElement fwremoteport = dxfwd.Element("port");
                    XElement fwlocals7addr = dxfwd.Element("s7addr");
                    XElement fwlocals7port = dxfwd.Element("s7port");
                    XElement fwtargetAddr = dxfwd.Element("targetaddr");
                    XElement xHostKey;
                    XElement xsshport = dxfwd.Element("sshport");
                    
                    XElement xhostkey = dxfwd.Element("hostkey");
                    int sshport = SshConnection.DefaultPort;

                    var connectionHosts = new System.Collections.Generic.List<SshConnectionHost>();

                    // A forwarding may list several sshconnection hosts. The loop reuses fwaddr,
                    // xsshport and xhostkey, so afterwards they hold the last host's values, and
                    // any host without addr stops the import.
                    foreach (XElement dxconnectionHost in dxfwd.Descendants("sshconnection"))
                    {
                        var id = dxconnectionHost.Attribute("id");
                        fwaddr = dxconnectionHost.Element("addr");
                        xsshport = dxconnectionHost.Element("sshport");
                        xhostkey = dxconnectionHost.Element("hostkey");
                        if (fwaddr == null)
                        {
                            Logging.Error(Resources.FwNoAddr);
                            return;
                        }

                        sshport = xsshport == null ? SshConnection.DefaultPort : int.Parse(xsshport.Value);

                        connectionHosts.Add(new SshConnectionHost { CenterID = id?.Value, Address = fwaddr.Value, Port = sshport });

                        if (xhostkey != null)
                        {
                            AddHostKey(fwaddr.Value, sshport, viewmodel, xhostkey.Value, configVersion);
                        }
                    }

                    // Without nested hosts, the forwarding's own addr, sshport and hostkey
                    // describe one connection.
                    if (connectionHosts.Any() == false)
                    {
                        if (fwaddr == null)
                        {
                            Logging.Error(Resources.FwNoAddr);
                            return;
                        }

                        sshport = xsshport == null ? SshConnection.DefaultPort : int.Parse(xsshport.Value);

                        xHostKey = dxfwd.Element("hostkey");
                        if (xHostKey != null)
                        {
                            AddHostKey(fwaddr.Value, sshport, viewmodel, xHostKey.Value, configVersion);
                        }
                    }

                    uint lfwport; //local port
                    // An explicit s7port is used as given. Otherwise FreePort picks an unused
                    // loopback port, and that port is 0 when no main window view model is found.
                    if (fwlocals7port != null)
                    {
                        lfwport = uint.Parse(fwlocals7port.Value);
                    }
                    else
                    {
                        try
                        {
                            lfwport = FreePort();
                        }
                        catch (Exception ex)
                        {
                            Logging.Error(ex);
                            return;
                        }
                    }


                    // Defaults are a loopback local bind, SshConnection.DefaultRemoteBound, and
                    // the named command or else the first command, which may be null. Either
                    // s7addr or s7port marks the forwarding as S7.
                    var sshfw = new SshForwarding
                        {LocalBound = fwlocals7addr == null ? "127.0.0.1" : fwlocals7addr.Value,
                         RemoteBound = fwremoteaddr == null
                                           ? SshConnection.DefaultRemoteBound
                                           : fwremoteaddr.Value,
                         LocalPort = lfwport,
                         Command = fwcommand != null
                                       ? viewmodel.Commands.FirstOrDefault(c => c.Name == fwcommand.Value)
                                       : viewmodel.Commands.FirstOrDefault(),
                         AutostartCommand = fwautostartcommand != null && bool.Parse(fwautostartcommand.Value),
                         IsS7 = fwlocals7addr != null || fwlocals7port != null};

                    // name fills both Name and FuserName, and a non-empty fusername then replaces
                    // FuserName only.
                    if (fwname != null)
                    {
                        sshfw.Name = fwname.Value;
                        sshfw.FuserName = fwname.Value;
                    }

                    if (fwdescription != null)
                    {
                        sshfw.Description = fwdescription.Value;
                        sshfw.FuserDescription = fwdescription.Value;
                    }

                    if (fwusername != null && !string.IsNullOrEmpty(fwusername.Value))
                    {
                        sshfw.FuserName = fwusername.Value;
                    }

                    if (fwid != null)
                    {
                        sshfw.CenterID = fwid.Value;
                    }

                    // A remote port is required and must parse as uint. Either failure stops the
                    // whole import, keeping whatever was already added.
                    if (fwremoteport == null)
                    {
                        Logging.Error(Resources.FwNoPort);
                        return;
                    }

                    uint port;
                    if (!uint.TryParse(fwremoteport.Value, out port))
                    {
                        Logging.Error("CannotParsePort");
                        return;
                    }

                    sshfw.RemotePort = port;

                    SshConnection sshcon = null;

                    // Forwardings with the same host list share one SSH connection. A connection
                    // already in this rendezvous connection is reused when SequenceEqual finds its
                    // hosts equal, element by element and in order.
                    if (connectionHosts.Any())
                    {
                        sshcon = rcon.SshConnections.FirstOrDefault(s => s.SerializableSshConnectionHosts.SequenceEqual(connectionHosts));
                        if (sshcon == null)
                        {
                            sshcon = new SshConnection { NoShellParsing = xnoshellparsing != null && bool.Parse(xnoshellparsing.Value) };

                            foreach (var connectionHost in connectionHosts)
                            {
                                sshcon.SshConnectionHosts.Add(connectionHost);
                            }
                        }
                    }
                    else
                    {
                        // The single-host case matches an existing connection on address and port.
                        // NoShellParsing is applied only when a new connection is created.
                        sshcon =
                            rcon.SshConnections.FirstOrDefault(
                                s => s.Address == fwaddr.Value && s.Port == sshport)
                            ?? new SshConnection(fwaddr.Value, sshport) { NoShellParsing = xnoshellparsing != null && bool.Parse(xnoshellparsing.Value) };
                    }

                    bool hasDynamic = false;
                    // dynamic ports?
                    foreach (XElement dxdyns7port in dxfwd.Descendants("dynamic"))
                    {
                        hasDynamic = true;
                        uint dynamicPort = uint.Parse(dxdyns7port.Value);
                        if (fwtargetAddr == null || string.IsNullOrEmpty(fwtargetAddr.Value))
                        {
                            Logging.Error("TargetAddr is needed for Dynamic Forwarding");
                            return;
                        }
                        var dynSshFw = new SshForwarding
                        {
                            LocalBound = sshfw.LocalBound,
                            LocalPort = sshfw.IsS7 ? dynamicPort : FreePort(),
                            RemoteBound = sshfw.RemoteBound,
                            RemotePort = sshfw.RemotePort,
                            TargetAddr = fwtargetAddr.Value,
                            TargetPort = dynamicPort,
                            Command = sshfw.Command,
                            AutostartCommand = sshfw.AutostartCommand,
                            IsS7 = sshfw.IsS7,
                            Name = $"{sshfw.Name} - {dynamicPort}",
                            FuserName = $"{sshfw.FuserName} - {dynamicPort}",
                            Description = sshfw.Description,
                            FuserDescription = sshfw.FuserDescription,
                            CenterID = sshfw.CenterID,
                            IsSocks = true
                        };
                        if (dynSshFw.IsS7)
                        {
                            dynSshFw.LocalPort = dynamicPort;
                        }
                        sshcon.Forwardings.Add(dynSshFw);
                    }

                    // The plain forwarding is added only when the element had no dynamic entries;
                    // otherwise the SOCKS forwardings replace it.
                    if (!hasDynamic)
                    {
                        sshcon.Forwardings.Add(sshfw);
                    }

                    // A shared connection is already in the site.
                    if (!rcon.SshConnections.Contains(sshcon))
                    {
                        // A reused connection is already in the list; the Contains check keeps it
                        // from being added twice.
                        rcon.SshConnections.Add(sshcon);
                    }
                }

                // The maintainer is added once, matched by ID, so a file with no fbz entries never
                // adds it to Maintainers.
                if (viewmodel.Maintainers.Any(m => maintainer != null && m.ID == maintainer.ID) == false)
                {
                    viewmodel.Maintainers.Add(maintainer);
                }

                // Same clash handling as for service boxes, using the shared aconexists answer.
                if (viewmodel.RendezvousConnections.Any(r => r.Name == rcon.Name))
                {
                    if (aconexists == null || !aconexists.ApplyToAll)
                    {
                        aconexists = RaiseAlreadyExists("RendezvousConnection", rcon.Name, viewmodel.GetFreeRendezvousName(rcon.Name));
                    }

                    if (aconexists.DoImport)
                    {
                        if (aconexists.Rename)
                        {
                            rcon.Name = viewmodel.GetFreeRendezvousName(rcon.Name);
                        }

                        viewmodel.RendezvousConnections.Add(rcon);
                    }
                }
                else
                {
                    viewmodel.RendezvousConnections.Add(rcon);
                }
            }
        }

        private void AddHostKey(string hostname, int sshport, MainWindowViewModel viewmodel, string hostkey, Version configVersion)
        {
            // Non-default ports use the known_hosts bracket form; for example, host on port 2222
            // becomes "[host]:2222". Lookups below use this same string.
            if (sshport != SshConnection.DefaultPort)
            {
                hostname = string.Format("[{0}]:{1}", hostname, sshport);
            }

            string hostKey = ConfigCrypto.Decrypt(hostkey, Secret, configVersion);

            // The decrypted text must be non-empty and free of control characters, or the import
            // throws. It is then split on spaces: the first field is the key type, the second the
            // key.
            if (string.IsNullOrEmpty(hostKey) || hostKey.Any(Char.IsControl) )
            {
                throw new System.Security.Cryptography.CryptographicException(Resources.InvalidHostKey + ": " + hostKey);
            }

            var newEntry = new SshKnownHostsFileEntry();
            string[] hostkeyparts = hostKey.Split(' ');
            newEntry.Hostnames = new[] { hostname };
            newEntry.KeyType = hostkeyparts[0];
            newEntry.Key = hostkeyparts[1];

            // An existing entry for the same host name wins. A differing key is only logged, never
            // replaced.
            var knownHost =
                viewmodel.KnownHostsFile.KnownHostsEntries.FirstOrDefault(
                    k => k.Hostnames.Any(h => h == hostname));

            if (knownHost != null)
            {
                if (knownHost.KeyType != newEntry.KeyType
                    || knownHost.Key != newEntry.Key)
                    Logging.Info("Skipped hostkey import because a different entry for that host already exists: {0} {1}", hostname, hostKey);
            }
            else
            {
                // After adding, ParseKnownHostsFile is called on the same known-hosts file.
                viewmodel.KnownHostsFile.AddNewKnownHostsEntry(newEntry);
                viewmodel.KnownHostsFile.ParseKnownHostsFile();
            }
        }

        /// <summary>
        /// Returns null when no handler is attached or the handler leaves Passphrase unset.
        /// </summary>
        private System.Security.SecureString RaisePasswordNeeded(string filename)
        {
            var args = new PasswordNeededEventArgs {Filename = filename};

            if (PasswordNeeded != null)
            {
                PasswordNeeded(this, args);
            }

            return args.Passphrase;
        }

        /// <summary>
        /// With no handler attached, the defaults come back, so the item is imported under its
        /// original name.
        /// </summary>
        private AlreadyExistsEventArgs RaiseAlreadyExists(string what, string who, string towho)
        {
            var args = new AlreadyExistsEventArgs(what, who, towho);

            if (AlreadyExists != null)
            {
                AlreadyExists(this, args);
            }

            return args;
        }

        /// <summary>
        /// Fetches the main window view model synchronously on the UI thread and returns 0 if there
        /// is none. A listener bound to loopback port 0 lets the OS choose a port; it is stopped at
        /// once, and the draw repeats while PortIsUsed reports that port taken.
        /// </summary>
        public static uint FreePort()
        {
            MainWindowViewModel vm = null;
            Application.Current.Dispatcher.Invoke(new Action(() => 
            {
                if (Application.Current != null && Application.Current.MainWindow != null)
                    vm = Application.Current.MainWindow.DataContext as MainWindowViewModel;
            }),DispatcherPriority.Normal);

            if (vm == null)
            {
                Logging.Debug("MainWindowViewModel is null");
                return 0;
            }

            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            uint port = (uint)((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            while (PortIsUsed(vm, port))
            {
                listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                port = (uint)((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }

            return port;
        }

        /// <summary>
        /// Checks every forwarding of every SSH connection of every rendezvous connection already
        /// in the view model for the given local port.
        /// </summary>
        private static bool PortIsUsed(MainWindowViewModel viewmodel, uint port)
        {
            return
                viewmodel.RendezvousConnections.Any(
                    rendezvousConnection => rendezvousConnection.SshConnections.Any(
                        sshConnection => sshConnection.Forwardings.Any(
                            f => f.LocalPort == port)));
        }
    }
}
