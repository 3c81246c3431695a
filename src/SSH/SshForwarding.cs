using log4net;
using ReSI.Config;
using ReSI.Models;
using ReSI.Properties;
using ReSI_Resources.Properties;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Xml.Linq;

using Microsoft.Win32;

namespace ReSI.SSH
{
    /// <summary>
    /// Config element for ssh port forwardings from remote hosts.
    /// </summary>
    public class SshForwarding : NotifyModel
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SshForwarding()
        {
            Name = string.Empty;
            Description = string.Empty;
            FuserName = string.Empty;
            FuserDescription = string.Empty;
            AccessControl = new ObservableCollection<Fuser>();
        }

        //xml attributes
        string _localBound;
        /// <summary>
        /// Local interface on which to forward.
        /// </summary>
        public string LocalBound
        {
            get { return _localBound; }
            set
            {
                if (value == _localBound) return;

                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("LocalBound is mandatory.");

                _localBound = value;
                RaisePropertyChanged("LocalBound", true);
            }
        }


        uint _localPort;
        /// <summary>
        /// Local port on which to forward.
        /// </summary>
        public uint LocalPort
        {
            get { return _localPort; }
            set
            {
                if (value == _localPort)
                    return;

                if (value > 65535)
                    throw new ArgumentException("Port must be between 0 - 65535.");

                _localPort = value;
                // Not validated (the second argument) while a dynamic local port is in effect,
                // because the configured port is not used then.
                RaisePropertyChanged("LocalPort", !EffectiveDynamicLocalPort, null, null, true);
            }
        }

        string _remoteBound;
        /// <summary>
        /// Remote interface on which the sshd may listen for connections.
        /// </summary>
        public string RemoteBound
        {
            get { return _remoteBound; }
            set { Set(ref _remoteBound, value); }
        }

        uint _remotePort;
        /// <summary>
        /// Remote port on which the sshd may listen for connections.
        /// </summary>
        public uint RemotePort
        {
            get { return _remotePort; }
            set { Set(ref _remotePort, value); }
        }


        int? _commandId;
        /// <summary>
        /// ID of the command to execute if a connection is established via this forwarding.
        /// </summary>
        public int? CommandId
        {
            get { return _commandId; }
            set { Set(ref _commandId, value); }
        }


        Command _command;
        /// <summary>
        /// Reference to the command with the command id.
        /// </summary>
        [XmlIgnore]
        public Command Command
        {
            get { return _command; }
            set
            {
                // The command replaced no longer counts as part of this forwarding.
                if (_command != null) _command.ObjectChanged -= RaiseObjectChanged;
                Set(ref _command, value);
                // Plugin commands are identified by name and non-plugin commands by ID. Only one
                // of PluginName and CommandId is set at any time.
                if (_command != null && _command.IsPlugin)
                {
                    Logging.Debug("Setting PluginName to {0}", new object[]{_command.Name});

                    // don't need a command-id in that case
                    PluginName = _command.Name;
                    CommandId = null;
                }
                else
                {
                    PluginName = null;

                    if (_command != null)
                    {
                        // store non-plugin id in forwarding to avoid double-mapping
                        // done here because we directly set by _command
                        CommandId = _command.ID;

                        // remove possible old event handler, so we
                        // don't leak
                        _command.ObjectChanged -= RaiseObjectChanged;
                        _command.ObjectChanged += RaiseObjectChanged;
                    }
                    else
                        CommandId = null;
                }
            }
        }

        string _pluginName = null;
        /// <summary>
        /// Name of the plugin (if it is a plugin-command).
        /// </summary>
        public string PluginName
        {
            get { return _pluginName; }
            set { Set(ref _pluginName, value); }
        }

        ForwardedPort _forwardedPort;
        /// <summary>
        /// ForwardedPort instance that is used to connect.
        /// </summary>
        [XmlIgnore]
        public ForwardedPort ForwardedPort
        {
            get { return _forwardedPort; }
            set
            {
                if (value == _forwardedPort)
                    return;

                // Handlers move from the old port to the new one, so a replaced port no longer
                // sends events to this forwarding.
                if (_forwardedPort != null)
                {
                    _forwardedPort.Exception -= _forwardedPort_Exception;
                    _forwardedPort.RequestReceived -= _forwardedPort_RequestReceived;
                    _forwardedPort.ConnectionAccepted -= _forwardedPort_ConnectionAccepted;
                }

                if (value != null)
                {
                    value.Exception += _forwardedPort_Exception;
                    value.RequestReceived += _forwardedPort_RequestReceived;
                    value.ConnectionAccepted += _forwardedPort_ConnectionAccepted;
                }

                _forwardedPort = value;
                RaisePropertyChanged("ForwardedPort");
            }
        }

        bool _isConnected;
        /// <summary>
        /// Flag whether the forwarding is established.
        /// </summary>
        [XmlIgnore]
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (!Set(ref _isConnected, value))
                    return;

                // Autostart needs all of these at once: connected, autostart enabled, a command
                // set, and a remote status of true. RemoteStatus applies the same checks, so the
                // command runs on whichever of the two changes last.
                if (!_isConnected || !AutostartCommand || Command == null)
                    return;

                if (!RemoteStatus.HasValue || !RemoteStatus.Value)
                    return;

                // When the remote side is recording, the recording disclaimer is shown through the
                // VNC window instead of starting the command directly.
                if (Recording.HasValue && Recording.Value == true)
                {
                    StartVncWindow(false);
                }
                else
                {
                    Command.Start(this);
                }
            }
        }

        bool? _remoteStatus;
        /// <summary>
        /// Flag whether the forwarding is available (so an ssh connection is present).
        /// </summary>
        [XmlIgnore]
        public bool? RemoteStatus
        {
            get { return _remoteStatus; }
            set
            {
                if (!Set(ref _remoteStatus, value))
                    return;

                if (!_isConnected || !AutostartCommand || Command == null)
                    return;

                if (!RemoteStatus.HasValue || !RemoteStatus.Value)
                    return;

                if (Recording.HasValue && Recording.Value == true)
                {
                    StartVncWindow(false);
                }
                else
                {
                    Command.Start(this);
                }
            }
        }

        bool? _liveview;
        /// <summary>
        /// Flag whether VNC server is available on the forwarding port.
        /// </summary>
        [XmlIgnore]
        public bool? LiveView
        {
            get { return _liveview; }
            set { Set(ref _liveview, value); }
        }

        bool? _recording;
        /// <summary>
        /// Flag whether the given port is recording.
        /// </summary>
        [XmlIgnore]
        public bool? Recording
        {
            get { return _recording; }
            set { Set(ref _recording, value); }
        }

        bool? _shared;
        /// <summary>
        /// Flag whether the forwarding is shared.
        /// </summary>
        [XmlIgnore]
        public bool? Shared
        {
            get { return _shared; }
            set { Set(ref _shared, value); }
        }

        string _share;
        /// <summary>
        /// Share information of the forwarding.
        /// </summary>
        [XmlIgnore]
        public string Share
        {
            get { return _share; }
            set { Set(ref _share, value); }
        }

        /// <summary>
        /// Flag whether a remote status check and/or connect is in progress.
        /// </summary>
        [XmlIgnore]
        public bool IsConnecting { get { return false; } }

        bool _autostartCommand;
        /// <summary>
        /// Flag whether to start the associated command upon forwarding establishment.
        /// </summary>
        public bool AutostartCommand
        {
            get { return _autostartCommand; }
            set { Set(ref _autostartCommand, value); }
        }

        bool _dynamicLocalPort;
        /// <summary>
        /// Flag whether a new local port gets allocated for this forwarding
        /// when the connection is established (instead of the specified one).
        /// </summary>
        public bool DynamicLocalPort
        {
            get { return _dynamicLocalPort; }
            set
            {
                if (value == _dynamicLocalPort) return;

                _dynamicLocalPort = value;

                // Turning dynamic allocation off raises LocalPort's change again, as its setter
                // does, so the configured port is validated again.
                if (!_dynamicLocalPort) RaisePropertyChanged("LocalPort", !EffectiveDynamicLocalPort, null, null, true);

                RaisePropertyChanged("DynamicLocalPort", true);
                RaisePropertyChanged("EffectiveDynamicLocalPort");
            }
        }

        bool? _registryDynamicLocalPort;
        /// <summary>
        /// Flag whether a new local port gets allocated for this forwarding
        /// when the connection is established (instead of the specified one),
        /// supplied by the Windows Registry.
        /// </summary>
        [XmlIgnore]
        public bool? RegistryDynamicLocalPort
        {
            get
            {
                return _registryDynamicLocalPort;
            }

            set
            {
                Set(ref _registryDynamicLocalPort, value);
                RaisePropertyChanged("EffectiveDynamicLocalPort");
            }
        }

        /// <summary>
        /// Gets or sets whether a new local port gets allocated for this forwarding
        /// when the connection is established (instead of the specified one).
        /// This value will be supplied by the Windows Registry, if present.
        /// </summary>
        [XmlIgnore]
        public bool EffectiveDynamicLocalPort
        {
            get
            {
                // A value from the registry overrides the XML or user setting. While it is
                // present, the setter below ignores writes.
                if (!RegistryDynamicLocalPort.HasValue)
                    return DynamicLocalPort;

                return RegistryDynamicLocalPort.Value;
            }
            set
            {
                if (!RegistryDynamicLocalPort.HasValue)
                    DynamicLocalPort = value;
            }
        }

        string _name;
        /// <summary>
        /// Name of the forwarding.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        string _desc;
        /// <summary>
        /// Description of the forwarding.
        /// </summary>
        public string Description
        {
            get { return _desc; }
            set { Set(ref _desc, value); }
        }

        string _fusername;
        /// <summary>
        /// Fuser name of the forwarding.
        /// </summary>
        public string FuserName
        {
            get { return _fusername; }
            set { Set(ref _fusername, value); }
        }

        string _fuserdesc;
        /// <summary>
        /// Fuser description of the forwarding.
        /// </summary>
        public string FuserDescription
        {
            get { return _fuserdesc; }
            set { Set(ref _fuserdesc, value); }
        }

        Exception _startException = null;
        /// <summary>
        /// Exception that has occured during the creation of this forwarding.
        /// </summary>
        [XmlIgnore]
        public Exception StartException
        {
            get { return _startException; }
            set { Set(ref _startException, value); }
        }

        uint? _vncPort;
        /// <summary>
        /// VNC Port to use remotely (if any).
        /// </summary>
        [XmlIgnore]
        public uint? VncPort
        {
            get { return _vncPort; }
            set
            {
                if (Set(ref _vncPort, value))
                    LiveView = _vncPort.HasValue;
            }
        }

        string _centerid;
        /// <summary>
        /// Assigned center ID of the remote resource.
        /// </summary>
        public string CenterID
        {
            get { return _centerid; }
            set { Set(ref _centerid, value); }
        }

        bool _iss7;
        /// <summary>
        /// Flag whether this is an S7 Forwarding or not.
        /// </summary>
        public bool IsS7
        {
            get { return _iss7; }
            set { Set(ref _iss7, value); }
        }

        bool _isSocks = false;
        /// <summary>
        /// Flag whether this is a SOCKS forwarding or not.
        /// </summary>
        public bool IsSocks
        {
            get { return _isSocks; }
            set { Set(ref _isSocks, value); }
        }

        string _targetAddr;
        /// <summary>
        /// Target address to use for SOCKS
        /// </summary>
        public string TargetAddr
        {
            get { return _targetAddr; }
            set { Set(ref _targetAddr, value); }
        }

        uint _targetPort;
        /// <summary>
        /// Target port to use for SOCKS
        /// </summary>
        public uint TargetPort
        {
            get { return _targetPort; }
            set { Set(ref _targetPort, value); }
        }

        bool _accessControlAvailable;
        /// <summary>
        /// Flag whether access control entries are available.
        /// </summary>
        [XmlIgnore]
        public bool AccessControlAvailable
        {
            get { return _accessControlAvailable; }
            set { Set(ref _accessControlAvailable, value); }
        }

        /// <summary>
        /// Contains the access control entries after the changes to the
        /// forwarding. If AddForwarding (or RemoveForwarding) is set on
        /// a SshForwardingEventArgs, you may assign a new ObservableCollection
        /// and show the possible choices there.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<Fuser> AccessControl { get; set; }

        /// <summary>
        /// Start this forwarding on this ssh connection.
        /// </summary>
        public void Start(SshClient sshClient)
        {
            // A non-loopback local address is added to the mapping interface before binding, but
            // only when a mapping interface is configured. IPAddress.Parse throws if LocalBound is
            // a host name rather than an IP address.
            if (!string.IsNullOrEmpty(Settings.Default.MappingInterface) && !IPAddress.IsLoopback(IPAddress.Parse(LocalBound)))
                SshMappingInterface.SetUnicastAddress(LocalBound);

            if (IsSocks)
            {
                Logging.Debug("Creating ForwardedPortLocalToSocks: {0}:{1} -> {2}:{3} ({4}:{5})", new object[] { LocalBound, LocalPort, RemoteBound, RemotePort, TargetAddr, TargetPort });
                ForwardedPort = new ForwardedPortLocalToSocks(LocalBound, LocalPort, RemoteBound, RemotePort, TargetAddr, TargetPort);
            }
            else
            {
                Logging.Debug("Creating ForwardedPortLocal: {0}:{1} -> {2}:{3}", new object[] { LocalBound, LocalPort, RemoteBound, RemotePort });
                ForwardedPort = new ForwardedPortLocalAccepting(LocalBound, LocalPort, RemoteBound, RemotePort);
            }

            // The port must be added to the client before Start, because SSH.NET requires a
            // forwarded port to belong to a session before it starts.
            sshClient.AddForwardedPort(ForwardedPort);
            ForwardedPort.Start();
        }

        /// <summary>
        /// Stop this forwarding.
        /// </summary>
        public void Stop()
        {
            // A zero timeout stops the port without waiting for open channels to finish.
            if (ForwardedPort != null)
                ForwardedPort.Stop(TimeSpan.Zero);
        }

        /// <summary>
        /// Starts a dedicated VNC window for this forwarding
        /// </summary>
        public void StartVncWindow(bool isOperator, SshConnection sshConnection = null)
        {
            App.Current.Dispatcher.Invoke((Action)(() =>
                {
                    var vm = App.Current.MainWindow.DataContext as ViewModels.MainWindowViewModel;
                    if (vm == null)
                        return;

                    if (sshConnection == null)
                        sshConnection = vm.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.SshConnections).FirstOrDefault(s => s.Forwardings.Any(h => h == this));

                    // Operators on API version 5.4 or higher connect to the VNC operator bound,
                    // everyone else to the default remote bound. This overwrites RemoteBound on
                    // this instance.
                    RemoteBound = (isOperator && sshConnection.ApiVersion >= ApiVersion.Version54 ? SshConnection.DefaultVncOperatorBound : SshConnection.DefaultRemoteBound);

                    if (!AskRecordingApproval(isOperator, sshConnection))
                    {
                        Logging.Info("Recording was not approved!");
                        return;
                    }

                    if (!vm.UseOwnVnc && vm.LiveViewCommand != null)
                    {
                        // The operator view uses a separate temporary forwarding to the VNC port
                        // on a free local port. It is stopped when the viewer process exits, so
                        // this forwarding stays unchanged.
                        if (isOperator && VncPort != null)
                        {
                            var fw = new SshForwarding()
                            {
                                LocalBound = LocalBound,
                                LocalPort = ReSI.Config.Importer.FreePort(),
                                RemoteBound = RemoteBound,
                                RemotePort = (uint)VncPort
                            };

                            sshConnection.StartForwarding(fw, true);

                            if (fw.IsConnected)
                            {
                                var process = vm.LiveViewCommand.Start(fw);

                                // If no process was started there is no Exited event, and the
                                // temporary forwarding is left running.
                                if (process == null)
                                    return;

                                process.Exited += (a, b) =>
                                {
                                    Logging.Debug("Process Exited");
                                    sshConnection.StopForwarding(fw, false);
                                };
                            }
                        }
                        else
                        {
                            vm.LiveViewCommand.Start(this);
                        }

                        return;
                    }

                    // The built-in viewer gets its own STA thread with its own dispatcher, so it
                    // does not block the main UI. Dispatcher.Run keeps the thread alive until the
                    // window closes.
                    var thread = new System.Threading.Thread(() =>
                    {
                        System.Threading.SynchronizationContext.SetSynchronizationContext(
                            new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));

                        Views.VncWindow form;

                        if (isOperator)
                        {
                            form = new Views.VncWindow()
                            {
                                DataContext = new ViewModels.VncViewModel()
                                {
                                    SshConnection = sshConnection,
                                    SshForwarding = this,
                                    ViewOnly = true
                                }
                            };
                        }
                        else
                        {
                            form = new Views.VncWindow()
                            {
                                DataContext = new ViewModels.VncViewModel()
                                {
                                    SshForwarding = this
                                }
                            };
                        }

                        form.Closed += (s, e) =>
                        {
                            // Closing the window shuts down this thread's dispatcher. That ends
                            // Dispatcher.Run and lets the thread finish.
                            Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                        };
                        form.Show();

                        Dispatcher.Run();
                    });
                    thread.SetApartmentState(System.Threading.ApartmentState.STA);
                    // A background thread, so an open viewer does not keep the process alive on
                    // exit.
                    thread.IsBackground = true;
                    thread.Start();
                }), DispatcherPriority.Normal);
        }

        #region message handler

        void _forwardedPort_RequestReceived(object sender, PortForwardEventArgs e)
        {
            var text = "";
            if (sender is ForwardedPortLocal)
            {
                var fw = sender as ForwardedPortLocal;
                text = string.Format(Resources.ForwardingRequestReceived, e.OriginatorHost, e.OriginatorPort, fw.BoundHost, fw.BoundPort);
            }
            else if (sender is ForwardedPortLocalToSocks)
            {
                var fw = sender as ForwardedPortLocalToSocks;
                text = string.Format(Resources.ForwardingSocksRequestReceived, e.OriginatorHost, e.OriginatorPort, fw.BoundHost, fw.BoundPort, fw.TargetHost, fw.TargetPort);
            }
            Logging.Info(text);
        }

        void _forwardedPort_Exception(object sender, ExceptionEventArgs e)
        {
            var text = "";
            if (sender is ForwardedPortLocal)
            {
                var fw = sender as ForwardedPortLocal;
                text = string.Format(Resources.Forwarding_Exception, fw.BoundHost, fw.BoundPort);
            }
            else if (sender is ForwardedPortLocalToSocks)
            {
                var fw = sender as ForwardedPortLocalToSocks;
                text = string.Format(Resources.Forwarding_Exception, fw.BoundHost, fw.BoundPort);
            }

            Logging.Error(text, e.Exception);
        }

        bool PreventConnectionsFromOtherSessions()
        {
            // A machine-wide registry value takes precedence over the user setting. The view model
            // is read only when the registry value is absent.
            var value = RegistryHelper.GetBool(Registry.LocalMachine, "SOFTWARE\\genua\\ReSI\\", "MultiuserPortSeparation");

            if (value != null)
                return (bool)value;

            ViewModels.MainWindowViewModel vm = null;
            // MainWindow and its DataContext belong to the UI thread, while this handler runs on a
            // forwarding thread. Invoke blocks until the view model has been read.
            App.Current.Dispatcher.Invoke((Action)(() =>
            {
                vm = (ViewModels.MainWindowViewModel)App.Current.MainWindow.DataContext;
            }));

            return vm.MultiuserPortSeparation;
        }

        /// <summary>
        /// Runs for each incoming connection on the local forwarded port. When session separation
        /// is on, a connection is accepted only if its owning process is found and runs in the same
        /// Windows session as this client. Any lookup failure rejects it.
        /// </summary>
        void _forwardedPort_ConnectionAccepted(object sender, ConnectionAcceptedEventArgs e)
        {
            if (!PreventConnectionsFromOtherSessions()) {
                // explicitly accept every connection
                e.AcceptConnection = true;
                return;
            }

            // always explicitly deny connection
            e.AcceptConnection = false;

            // get pid
            var pidNullable = TcpHelper.GetConnectionOwningPid(e.RemoteEndpoint, e.LocalEndpoint);
            if (pidNullable == null)
            {
                Logging.Debug("Rejecting connection to forwarding: unable to determine connection pid");
                return;
            }

            // get session of owning pid
            int pidSession = 0;
            try
            {
                // The owning process may have exited since the connection was made, and then this
                // lookup throws. That case is treated as a rejection, not as an error.
                pidSession = Process.GetProcessById((int)pidNullable).SessionId;
            }
            catch (Exception ex)
            {
                Logging.Debug($"Rejecting connection to forwarding: unable to determine connection session id: {ex}");
                return;
            }

            // now check if pid is part of our session
            int mySession = Process.GetCurrentProcess().SessionId;
            if (pidSession != mySession)
            {   
                Logging.Debug("Rejecting connection to forwarding: connection not from our session");
                return;
            }

            // finally: accept connection if all previous checks succeeded
            e.AcceptConnection = true;
        }

        #endregion

        /// <summary>
        /// Retrieve a list of forwardings inside from the xml tag 'forwarding'.
        /// </summary>
        public static List<SshForwarding> FromXml(XElement forwarding)
        {
            var centerid = forwarding.Attribute("ID");

            var forwardings = new List<SshForwarding>();

            var remote_port = forwarding.Element("PORT");
            var name = forwarding.Element("NAME");
            var fusername = forwarding.Element("FUSERNAME");
            var fuserdesc = forwarding.Element("FUSERDESC");
            var s7addr = forwarding.Element("S7ADDR");
            var s7port = forwarding.Element("S7PORT");
            var addr = forwarding.Element("ADDR");
            var open = forwarding.Element("OPEN");

            var fw = new SshForwarding()
            {
                RemotePort = uint.Parse(remote_port.Value),
                RemoteBound = SshConnection.DefaultRemoteBound,
                CenterID = centerid.Value
            };

            if (name != null)
            {
                fw.Name = name.Value;
                fw.FuserName = name.Value;
            }

            if (fuserdesc != null)
            {
                fw.Description = fuserdesc.Value;
                fw.FuserDescription = fuserdesc.Value;
            }

            // Handled after NAME, so an explicit FUSERNAME overrides the name copied into
            // FuserName.
            if (fusername != null)
            {
                fw.FuserName = fusername.Value;
            }

            // Either S7 element marks an S7 forwarding. Otherwise the forwarding binds to loopback
            // on a free local port.
            fw.IsS7 = (s7addr != null || s7port != null);
            fw.LocalBound = (s7addr != null ? s7addr.Value : "127.0.0.1");
            fw.LocalPort = (s7port != null ? uint.Parse(s7port.Value) : Importer.FreePort());

            if (open != null)
                fw.RemoteStatus = bool.Parse(open.Value);

            var dynamic_fws = false;
            foreach (var dynamicfw in forwarding.Descendants("DYNAMIC"))
            {
                dynamic_fws = true;
                var port = uint.Parse(dynamicfw.Value);

                var clone = new SshForwarding()
                {
                    LocalBound = fw.LocalBound,
                    LocalPort = (fw.IsS7 ? port : Importer.FreePort()),

                    RemoteBound = fw.RemoteBound,
                    RemotePort = fw.RemotePort,
                    TargetAddr = addr.Value,
                    TargetPort = port,
                    Command = fw.Command,
                    AutostartCommand = fw.AutostartCommand,
                    IsS7 = fw.IsS7,
                    Name = string.Format("{0} - {1}", fw.Name, port),
                    FuserName = string.Format("{0} - {1}", fw.FuserName, port),
                    Description = fw.Description,
                    FuserDescription = fw.FuserDescription,
                    CenterID = fw.CenterID,
                    IsSocks = true,
                };
                Logging.Debug("Creating SOCKS-Forwarding for {0}:{1}", new object[] { clone.TargetAddr, clone.TargetPort });

                forwardings.Add(clone);
            }

            // The base forwarding is returned only when there are no DYNAMIC entries.
            if (!dynamic_fws)
                forwardings.Add(fw);

            return forwardings;
        }

        /// <summary>
        /// Returns whether the user allows recording for this forwarding, asking only when there is
        /// no valid remembered approval. With API version 7.3 or higher it makes three blocking
        /// downloads first, so it must not run where blocking is a problem.
        /// </summary>
        public bool AskRecordingApproval(bool isOperator, SshConnection sshConnection)
        {
            var rememberedRecordingsFbz = isOperator ? sshConnection.ParentConnection.Operator.RememberedRecordingFbzList : sshConnection.ParentConnection.Maintainer.RememberedRecordingFbzList;

            var vm = new ViewModels.RecordingWarningViewModel(sshConnection)
            {
                Title = Resources.RecordingWarning,
                Instruction = Resources.RecordingWarningLong
            };

            var customDataSha = string.Empty;
            if (sshConnection.ApiVersion >= ApiVersion.Version73)
            {
                var rconId = sshConnection.ParentConnection.CenterID;

                // Operators key the disclaimer by the ID of the Fbz that contains this forwarding,
                // not by the parent connection's CenterID.
                if (isOperator)
                    rconId = sshConnection.ServiceBox.Fbzs.FirstOrDefault(fbz => fbz.Forwardings.Contains(this)).ID.ToString();

                var combinedId = $"{rconId} {CenterID}";
                vm.CustomInstruction = new SshDownloader(sshConnection, $"disclaimer text {combinedId}").DownloadBlocking();
                vm.CustomData = new SshDownloader(sshConnection, $"disclaimer data {combinedId}").DownloadBlocking();
                // Trimmed so that a trailing newline from the download does not change the MIME
                // type or the checksum.
                vm.CustomDataMime = new SshDownloader(sshConnection, $"disclaimer mime {combinedId}").DownloadBlocking().Trim();
                // The checksum covers the disclaimer text, data and MIME type together. Before API
                // version 7.3 it stays empty, so a remembered approval there is stored with an
                // empty checksum.
                customDataSha = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(vm.CustomInstruction + vm.CustomData + vm.CustomDataMime))).Replace("-", string.Empty).ToLower();
            }

            var remembered = rememberedRecordingsFbz.FirstOrDefault(r => r.RconId == sshConnection.ParentConnection.ID && r.ForwardingId == CenterID);

            // A remembered approval holds only while the server's disclaimer content is unchanged.
            // Any change in the checksum discards it, and the user is asked again.
            if (remembered != null && remembered.Checksum != customDataSha)
            {
                rememberedRecordingsFbz.Remove(remembered);
                remembered = null;
            }

            // Without a valid remembered entry the dialog is shown on the UI thread. Invoke blocks
            // this thread until the user closes it, so remembered is set before it is read below.
            if (remembered == null)
            {
                App.Current.Dispatcher.Invoke((Action)(() =>
                {
                    vm.ShowCustomData = !string.IsNullOrEmpty(vm.CustomData);
                    vm.ShowCustomInstruction = !string.IsNullOrEmpty(vm.CustomInstruction);
                    var view = new Views.RecordingWarning() { DataContext = vm };
                    var result = view.ShowDialog();
                    // Closing the dialog without a true result counts as a refusal.
                    remembered = new RememberedFbz() { RconId = sshConnection.ParentConnection.ID, ForwardingId = CenterID, AllowRecording = result.HasValue && result.Value == true, Checksum = customDataSha };
                    // Only approvals are remembered. A refusal is asked again the next time.
                    if (vm.Remember && remembered.AllowRecording)
                        rememberedRecordingsFbz.Add(remembered);
                }), DispatcherPriority.Normal);
            }

            return remembered.AllowRecording;
        }
    }

    public class SshForwardingEventArgs : EventArgs
    {
        public SshForwarding SshForwarding { get; set; }

        public bool AddForwarding { get; set; }
        public bool RemoveForwarding { get; set; }
    }

}
