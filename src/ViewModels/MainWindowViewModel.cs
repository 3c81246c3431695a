using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Serialization;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.Plugins;
using ReSI.SSH;
using Settings = ReSI.Properties.Settings;

namespace ReSI.ViewModels
{
    /// <summary>
    /// The loaded config (sites, roles, commands, history and the key that proves the password) and
    /// the state of the main window. Members marked XmlIgnore belong to the window or the user
    /// settings, not to the saved config. The view model is also the connection list tool.
    /// </summary>
    public class MainWindowViewModel : ToolViewModel
    {
        private string _key;
        private string _clearKey;
        private bool _isDummy;
        private bool _autoSave = true;
        private bool _configIsDirty;
        private bool _configUpdateEnabled = true;
        private bool _delayMappingTask;
        private bool _showDetails;
        private bool _updatePending;
        private string _statusText;
        private object _selectedDocument;
        private RendezvousConnection _selectedRendezvousConnection;
        private List<string> _interfaces;
        private string _filter;

        /// <summary>
        /// What the search over the sites looks at.
        /// </summary>
        private static readonly string[] FilterProperties = { "Name", "CenterID", "Maintainer.Name", "Operator.Name" };

        /// <summary>
        /// Held as object, so the view model loads where no window type can (see the README).
        /// </summary>
        private object _terminals;

        public MainWindowViewModel()
        {
            Title = "Connections";
            RendezvousConnections = new ObservableCollection<RendezvousConnection>();
            Maintainers = new ObservableCollection<Maintainer>();
            Operators = new ObservableCollection<Operator>();
            Commands = new ObservableCollection<Command>();
            HistoryEntries = new ObservableCollection<HistoryEntry>();
            RendezvousConnections.CollectionChanged += UpdateListEvents<RendezvousConnection>;
            RendezvousConnections.CollectionChanged += (s, e) => SetConfigUpdateEnabled(s, e);
            RendezvousConnections.CollectionChanged += (s, e) => RaisePropertyChanged(nameof(FilteredRendezvousConnections), false);
            Maintainers.CollectionChanged += UpdateListEvents<Maintainer>;
            Operators.CollectionChanged += UpdateListEvents<Operator>;
            HistoryEntries.CollectionChanged += UpdateListEvents<HistoryEntry>;
        }

        #region saved config

        /// <summary>
        /// The config key, encrypted with the config password; only the right password decrypts it
        /// to a GUID.
        /// </summary>
        public string Key
        {
            get => _key;
            set => Set(ref _key, value);
        }

        /// <summary>
        /// The config version as saved; ConfigVersion is its value.
        /// </summary>
        [XmlElement("ConfigVersion")]
        public string ConfigVersionText
        {
            get => ConfigVersion?.ToString();
            set => ConfigVersion = string.IsNullOrEmpty(value) ? null : new Version(value);
        }

        public ObservableCollection<RendezvousConnection> RendezvousConnections { get; set; }

        public ObservableCollection<Maintainer> Maintainers { get; set; }

        public ObservableCollection<Operator> Operators { get; set; }

        public ObservableCollection<Command> Commands { get; set; }

        public ObservableCollection<HistoryEntry> HistoryEntries { get; set; }

        #endregion

        #region window state

        [XmlIgnore]
        public Version ConfigVersion { get; set; }

        /// <summary>
        /// The decrypted Key. It is decrypted with the config password and this config's version
        /// and throws when the password is wrong; setting it encrypts it into Key.
        /// </summary>
        [XmlIgnore]
        public string ClearKey
        {
            get
            {
                if (_clearKey == null && !string.IsNullOrEmpty(Key))
                    _clearKey = ConfigCrypto.Decrypt(Key, ConfigCrypto.ConfigPassword, ConfigVersion);
                return _clearKey;
            }
            set
            {
                Key = ConfigCrypto.Encrypt(value, ConfigCrypto.ConfigPassword, ConfigVersion);
                _clearKey = value;
            }
        }

        /// <summary>
        /// The id the connection list is saved under in the window layout.
        /// </summary>
        [XmlIgnore]
        public string ContentId => "RendezvousConnectionList";

        /// <summary>
        /// A stand-in shown until a config is loaded; nothing of it is saved.
        /// </summary>
        [XmlIgnore]
        public bool IsDummy
        {
            get => _isDummy;
            set => Set(ref _isDummy, value);
        }

        [XmlIgnore]
        public bool AutoSave
        {
            get => _autoSave;
            set => Set(ref _autoSave, value);
        }

        [XmlIgnore]
        public bool ConfigIsDirty
        {
            get => _configIsDirty;
            set => Set(ref _configIsDirty, value);
        }

        [XmlIgnore]
        public bool ConfigUpdateEnabled
        {
            get => _configUpdateEnabled;
            set => Set(ref _configUpdateEnabled, value);
        }

        /// <summary>
        /// Set when the user declined the mapping interface; it is not asked for again this run.
        /// </summary>
        [XmlIgnore]
        public bool DelayMappingTask
        {
            get => _delayMappingTask;
            set => Set(ref _delayMappingTask, value);
        }

        [XmlIgnore]
        public bool ShowDetails
        {
            get => _showDetails;
            set => Set(ref _showDetails, value);
        }

        /// <summary>
        /// The layout of the connection list, as the IconSet setting names it.
        /// </summary>
        [XmlIgnore]
        public LayoutStyle LayoutStyle
        {
            get => Enum.TryParse(Settings.Default.IconSet, out LayoutStyle layout) ? layout : LayoutStyle.List;
            set
            {
                SetSetting(nameof(Settings.IconSet), value.ToString());
                RaisePropertyChanged(nameof(LayoutStyle), false);
            }
        }

        /// <summary>
        /// The search over the sites (see FilterHelper); empty shows them all.
        /// </summary>
        [XmlIgnore]
        public string Filter
        {
            get => _filter;
            set
            {
                Set(ref _filter, value);
                RaisePropertyChanged(nameof(FilteredRendezvousConnections), false);
            }
        }

        [XmlIgnore]
        public List<RendezvousConnection> FilteredRendezvousConnections => RendezvousConnections.Where(r => FilterHelper.Filter(r, FilterProperties, Filter)).ToList();

        /// <summary>
        /// An update was installed; it takes effect with the next start.
        /// </summary>
        [XmlIgnore]
        public bool UpdatePending
        {
            get => _updatePending;
            set => Set(ref _updatePending, value);
        }

        [XmlIgnore]
        public string StatusText
        {
            get => _statusText;
            set => Set(ref _statusText, value);
        }

        [XmlIgnore]
        public ObservableCollection<RendezvousConnectionViewModel> Documents { get; } = new ObservableCollection<RendezvousConnectionViewModel>();

        [XmlIgnore]
        public ObservableCollection<ToolViewModel> Tools { get; } = new ObservableCollection<ToolViewModel>();

        /// <summary>
        /// The active document or tool.
        /// </summary>
        [XmlIgnore]
        public object SelectedDocument
        {
            get => _selectedDocument;
            set => Set(ref _selectedDocument, value);
        }

        [XmlIgnore]
        public RendezvousConnection SelectedRendezvousConnection
        {
            get => _selectedRendezvousConnection;
            set => Set(ref _selectedRendezvousConnection, value);
        }

        /// <summary>
        /// The open terminal windows, one per SSH connection. The setter keeps Mono's XML serializer
        /// from reading the (window) type of a property it skips.
        /// </summary>
        [XmlIgnore]
        public List<Window> Terminals
        {
            get => (List<Window>)(_terminals ?? (_terminals = new List<Window>()));
            set => _terminals = value;
        }

        [XmlIgnore]
        public SshKnownHostsFile KnownHostsFile
        {
            get => SshConnection.KnownHostsFile;
            set => SshConnection.KnownHostsFile = value;
        }

        [XmlIgnore]
        public ObservableCollection<Plugin> Plugins { get; } = new ObservableCollection<Plugin>();

        /// <summary>
        /// The network adapters a mapping interface can be chosen from.
        /// </summary>
        [XmlIgnore]
        public List<string> Interfaces
        {
            get => _interfaces ?? (_interfaces = SshMappingInterface.GetNetworkInterfacesDescription());
            set => Set(ref _interfaces, value);
        }

        [XmlIgnore]
        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        [XmlIgnore]
        public string Build => File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm");

        #endregion

        #region user settings

        [XmlIgnore]
        public bool ActivateHistory
        {
            get => Settings.Default.ActivateHistory;
            set => SetSetting(nameof(Settings.ActivateHistory), value);
        }

        [XmlIgnore]
        public LoggingSeverity LogLevel
        {
            get => Enum.TryParse(Settings.Default.LogLevel, true, out LoggingSeverity level) ? level : LoggingSeverity.Info;
            set
            {
                SetSetting(nameof(Settings.LogLevel), value.ToString());
                Logging.SetLogLevel(value.ToString());
            }
        }

        [XmlIgnore]
        public bool MultiuserPortSeparation
        {
            get => Settings.Default.MultiuserPortSeparation;
            set => SetSetting(nameof(Settings.MultiuserPortSeparation), value);
        }

        /// <summary>
        /// The description of the adapter that S7 forwardings bind their addresses to.
        /// </summary>
        [XmlIgnore]
        public string MappingInterface
        {
            get => Settings.Default.MappingInterface;
            set => SetSetting(nameof(Settings.MappingInterface), value ?? string.Empty);
        }

        [XmlIgnore]
        public string Theme
        {
            get => Settings.Default.Theme;
            set => SetSetting(nameof(Settings.Theme), value);
        }

        /// <summary>
        /// The live view opens in the built-in viewer instead of the live-view command.
        /// </summary>
        [XmlIgnore]
        public bool UseOwnVnc
        {
            get => Settings.Default.UseOwnVnc;
            set => SetSetting(nameof(Settings.UseOwnVnc), value);
        }

        [XmlIgnore]
        public bool AutoCheckForUpdates
        {
            get => Settings.Default.AutoCheckForUpdates;
            set => SetSetting(nameof(Settings.AutoCheckForUpdates), value);
        }

        /// <summary>
        /// The PKCS#11 module of the smart card reader.
        /// </summary>
        [XmlIgnore]
        public string Pkcs11ApiDll
        {
            get => Settings.Default.Pkcs11ApiDll;
            set => SetSetting(nameof(Settings.Pkcs11ApiDll), value ?? string.Empty);
        }

        /// <summary>
        /// The command the live view starts when the built-in viewer is not used: a plugin command
        /// is kept by its name, any other by its ID.
        /// </summary>
        [XmlIgnore]
        public Command LiveViewCommand
        {
            get => string.IsNullOrEmpty(Settings.Default.LiveViewCommandPluginName)
                ? Commands.FirstOrDefault(c => !c.IsPlugin && c.ID == Settings.Default.LiveViewCommandId)
                : Commands.FirstOrDefault(c => c.IsPlugin && c.Name == Settings.Default.LiveViewCommandPluginName);
            set
            {
                Settings.Default.LiveViewCommandPluginName = value != null && value.IsPlugin ? value.Name : string.Empty;
                Settings.Default.LiveViewCommandId = value != null && !value.IsPlugin ? value.ID : -1;
                Settings.Default.Save();
                RaisePropertyChanged(nameof(LiveViewCommand), false);
            }
        }

        #endregion

        /// <summary>
        /// The folder of the config, the layout and the plugins: beside the program in USB mode,
        /// otherwise "ReSI" (or "ReSI-Test" in test mode) under the user's application data. It is
        /// created when missing.
        /// </summary>
        public static string ReSIFolder()
        {
            var folder = AppEnvironment.IsUsb()
                ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppEnvironment.IsTest() ? "ReSI-Test" : "ReSI");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return folder;
        }

        /// <summary>
        /// The password is asked unless one is stored in the settings, or the program runs from a
        /// read-only USB stick, where a session starts without a config of its own.
        /// </summary>
        public static bool AskPassword()
        {
            return string.IsNullOrEmpty(Settings.Default.ConfigPassword) && !(AppEnvironment.IsUsb() && AppEnvironment.IsReadOnly());
        }

        public int GetFreeCommandId() => Commands.Select(c => c.ID).DefaultIfEmpty(0).Max() + 1;

        public int GetFreeMaintainerId() => Maintainers.Select(m => m.ID).DefaultIfEmpty(0).Max() + 1;

        public int GetFreeOperatorId() => Operators.Select(o => o.ID).DefaultIfEmpty(0).Max() + 1;

        /// <summary>
        /// Sites not yet added to the config, such as those collected in one config update, can be
        /// passed so their IDs are not given out twice.
        /// </summary>
        public int GetFreeRendezvousId(IEnumerable<RendezvousConnection> pending = null)
        {
            return RendezvousConnections.Concat(pending ?? Enumerable.Empty<RendezvousConnection>()).Select(r => r.ID).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>
        /// The name with the first free number appended, e.g. "Plant (2)".
        /// </summary>
        public string GetFreeRendezvousName(string name) => FreeName(name, RendezvousConnections.Select(r => r.Name));

        public string GetFreeRoleName(string name) => FreeName(name, Maintainers.Select(m => m.Name).Concat(Operators.Select(o => o.Name)));

        /// <summary>
        /// After loading or importing: every site gets its roles back from their IDs, and every
        /// forwarding its command, a plugin command by name and any other by ID.
        /// </summary>
        public void ResolveIds()
        {
            foreach (var rcon in RendezvousConnections)
            {
                if (rcon.MaintainerId.HasValue)
                    rcon.Maintainer = Maintainers.FirstOrDefault(m => m.ID == rcon.MaintainerId);
                if (rcon.OperatorId.HasValue)
                    rcon.Operator = Operators.FirstOrDefault(o => o.ID == rcon.OperatorId);

                foreach (var forwarding in rcon.SshConnections.SelectMany(s => s.Forwardings))
                {
                    forwarding.Command = forwarding.PluginName != null
                        ? Commands.FirstOrDefault(c => c.IsPlugin && c.Name == forwarding.PluginName)
                        : Commands.FirstOrDefault(c => !c.IsPlugin && c.ID == forwarding.CommandId);
                }
            }

            SetConfigUpdateEnabled(null, null);
        }

        /// <summary>
        /// Changes of the commands, and commands added or removed, count as changes of the config.
        /// A forwarding whose command is removed falls back to the first command.
        /// </summary>
        public void AttachToCommandsChanges()
        {
            foreach (var command in Commands)
            {
                command.ObjectChanged -= RaiseObjectChanged;
                command.ObjectChanged += RaiseObjectChanged;
            }

            Commands.CollectionChanged -= Commands_CollectionChanged;
            Commands.CollectionChanged += Commands_CollectionChanged;
        }

        /// <summary>
        /// The config update is offered while the config can be saved and there is an idle site to
        /// update.
        /// </summary>
        public void SetConfigUpdateEnabled(object sender, EventArgs args)
        {
            ConfigUpdateEnabled = !AppEnvironment.IsReadOnly() && RendezvousConnections.Any(r => !r.IsServiceBox && !r.IsConnected && !r.IsConnecting && r.SshConnections.Any());
        }

        private void Commands_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var forwarding in RendezvousConnections.SelectMany(r => r.SshConnections).SelectMany(s => s.Forwardings).Where(f => e.OldItems.Contains(f.Command)))
                {
                    forwarding.Command = Commands.FirstOrDefault();
                }
            }

            UpdateListEvents<Command>(sender, e);
        }

        private void SetSetting<T>(string name, T value)
        {
            if (Equals(Settings.Default[name], value))
                return;

            Settings.Default[name] = value;
            Settings.Default.Save();
            RaisePropertyChanged(name, false);
        }

        private static string FreeName(string name, IEnumerable<string> taken)
        {
            var names = new HashSet<string>(taken);
            var number = 2;
            while (names.Contains($"{name} ({number})"))
            {
                number++;
            }

            return $"{name} ({number})";
        }
    }
}
