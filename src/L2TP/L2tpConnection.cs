/*
 * Manages one L2TP VPN profile as an entry in a DotRas phonebook and keeps that entry in step with
 * the profile's name, address, key and gateway setting. Start writes these settings into the entry
 * and dials asynchronously. The dialer's completion handler then sets the connection flags and the
 * start time. Stop hangs up on a background task and raises ConnectionStatusChanged with the
 * maintainer and reason that Start saved. A one-second dispatcher timer polls the system's active
 * connections to keep IsConnected and the Stopwatch current, and a change to connected starts the
 * targets' autostart commands.
 */
using log4net;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI_Resources.Properties;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using DotRas;

using RasPhonebook = DotRas.RasPhoneBook;

namespace ReSI.L2TP
{
    public class L2tpConnection : NotifyModel
    {
        private string _address;
        private int _id;
        private bool _isConnected;
        private bool _isConnecting;
        private string _name;
        private L2tpPsk _psk;
        private bool _remoteDefaultGateway;
        private string _centerid;

        public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
        public event ConnectionStatusEventHandler ConnectionStatusChanged;

        private readonly RasDialer _dialer;
        private readonly RasPhonebook _phoneBook;
        private DateTime _endTime;
        /// <summary>
        /// Phonebook entry opened or created by the Name setter; it stays null until then, so the
        /// methods that use it check for null first.
        /// </summary>
        private RasEntry _entry;
        /// <summary>
        /// Saved by Start only when a dial is actually issued, and passed to the status event that
        /// Stop raises.
        /// </summary>
        private Maintainer _maintainer;
        private string _reason;
        private DateTime _startTime;
        private System.Windows.Threading.DispatcherTimer _timer;

        public string Type => "L2TP";

        public int ID
        {
            get { return _id; }
            set { Set(ref _id, value, true, "ID"); }
        }

        public string Address
        {
            get { return _address; }
            set
            {
                Set(ref _address, value, true, "Address");
                // Until Name has opened an entry, only the field changes; after that, each new
                // address is written to the phonebook at once.
                if (_entry == null)
                    return;
                _entry.PhoneNumber = _address;
                _entry.Update();
            }
        }

        public L2tpPsk PSK
        {
            get { return _psk; }
            set
            {
                Set(ref _psk, value, true, "PSK");
                if (_psk == null)
                    return;
                // Detaching first means a reassigned instance is not subscribed twice, so each
                // change of the key is forwarded once as a change of this connection.
                _psk.ObjectChanged -= RaiseObjectChanged;
                _psk.ObjectChanged += RaiseObjectChanged;
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (value == _name)
                    return;

                // A rename keeps the existing phonebook entry under the new name; if the rename
                // fails, the field keeps its old value.
                if (_name != null && _phoneBook.Entries.Contains(_name))
                {
                    _entry = _phoneBook.Entries[_name];
                    if (!_entry.Rename(value))
                    {
                        Logging.Error(Resources.RenameFailed);
                        return;
                    }

                    Logging.Debug($"Renamed L2TP Entry {_name} -> {value}");
                }
                Set(ref _name, value, true, "Name");

                // An entry with the new name is reused if one exists. Otherwise a new L2TP-only
                // VPN entry is created on the first VPN device with whatever Address holds at that
                // moment, and nothing is created when no VPN device exists.
                if (_phoneBook.Entries.Contains(_name))
                {
                    _entry = _phoneBook.Entries[_name];
                    Logging.Debug($"Opened L2TP Entry {_name}");
                }
                else
                {
                    RasDevice device = RasDevice.GetDevices().FirstOrDefault(d => d.DeviceType == RasDeviceType.Vpn);
                    if (device == null)
                    {
                        Logging.Error(Resources.DeviceIsNull);
                        return;
                    }
                    _entry = RasEntry.CreateVpnEntry(_name, Address, RasVpnStrategy.L2tpOnly, device);
                    _phoneBook.Entries.Add(_entry);
                    Logging.Debug($"Created L2TP Entry {_name}");
                }
            }
        }

        public ObservableCollection<L2tpTarget> Targets { get; set; }

        [XmlIgnore]
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                // The poll assigns this property every second, so Set's result gates the loop:
                // autostart commands run only when the value actually changes to true, not on
                // every tick.
                if (!Set(ref _isConnected, value, true, "IsConnected"))
                    return;
                if (!_isConnected)
                    return;
                foreach (L2tpTarget l2TpTarget in Targets.Where(l2TpTarget => l2TpTarget.Command != null && l2TpTarget.AutostartCommand))
                {
                    l2TpTarget.Command.Start(l2TpTarget);
                }
            }
        }

        [XmlIgnore]
        public bool IsConnecting
        {
            get { return _isConnecting; }
            set { Set(ref _isConnecting, value, true, "IsConnecting"); }
        }

        public bool RemoteDefaultGateway
        {
            get { return _remoteDefaultGateway; }
            set { Set(ref _remoteDefaultGateway, value, true, "RemoteDefaultGateway"); }
        }

        public string CenterID
        {
            get { return _centerid; }
            set { Set(ref _centerid, value, true, "CenterID"); }
        }

        [XmlIgnore]
        public Stopwatch Stopwatch { get; private set; }

        public L2tpConnection()
        {
            Targets = new ObservableCollection<L2tpTarget>();
            Targets.CollectionChanged += UpdateListEvents<L2tpTarget>;

            PSK = new L2tpPsk();
            _dialer = new RasDialer();
            _phoneBook = new RasPhonebook();

            // The phonebook file lives in the app folder, or in the temp folder when the
            // environment is read-only; L2tpPhonebookViewModel opens the same path.
            string appdata = MainWindowViewModel.ReSIFolder();
            if (AppEnvironment.IsReadOnly())
                appdata = Path.GetTempPath();

            string pbk = Path.Combine(appdata, "ReSI-Phonebook");
            _phoneBook.Open(pbk);

            // Dial results arrive only through these handlers, because Start just begins an
            // asynchronous dial.
            _dialer.DialCompleted += _dialer_DialCompleted;
            _dialer.Error += _dialer_Error;
            _dialer.StateChanged += _dialer_StateChanged;

            RemoteDefaultGateway = true;

            Stopwatch = new Stopwatch();

            // A DispatcherTimer raises Tick on the dispatcher of the thread that created it; only
            // RemovePhonebookEntry stops it.
            _timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += _timer_Tick;
            _timer.Start();
        }

        public void Start(Maintainer maintainer, string reason)
        {
            // These failures are logged rather than reported to the caller.
            if (_entry == null)
            {
                Logging.Error(Resources.EntryIsNull);
                return;
            }
            if (maintainer == null)
            {
                Logging.Error(Resources.MaintainerIsNull);
                return;
            }

            try
            {
                // Key, address, gateway and device are written into the entry before the busy and
                // connected checks, so the entry is updated even when no dial follows.
                _entry.Options.UsePreSharedKey = true;
                _entry.UpdateCredentials(RasPreSharedKey.Client, PSK.ClearPassphrase);

                _entry.PhoneNumber = Address;
                _entry.Options.RemoteDefaultGateway = RemoteDefaultGateway;

                // An entry without a device gets the first VPN device, the same choice the Name
                // setter makes when it creates an entry.
                if (_entry.Device == null)
                {
                    RasDevice device = RasDevice.GetDevices().FirstOrDefault(d => d.DeviceType == RasDeviceType.Vpn);
                    if (device == null)
                    {
                        Logging.Error(Resources.DeviceIsNull);
                        return;
                    }
                    _entry.Device = device;
                }
                Logging.Debug(_entry.PhoneNumber + " - " + _entry.Device + " - " + _entry.FramingProtocol);
                _entry.Update();

                _dialer.EntryName = Name;
                _dialer.PhoneBookPath = _entry.Owner.Path;
                // The maintainer's login and decrypted L2TP passphrase serve as dial credentials,
                // while the PSK goes into the entry itself.
                _dialer.Credentials = new NetworkCredential(maintainer.Loginname, maintainer.L2tpPassphrase.ClearPassphrase);

                Logging.Info(string.Format(Resources.ConnectingTo, Address, "L2TP"));
                if (_dialer.IsBusy)
                {
                    Logging.Info(Resources.DialerIsBusy);
                    return;
                }

                if (IsConnected)
                {
                    Logging.Info(Resources.AlreadyConnected);
                    return;
                }

                // These are stored only after both guards pass, so a skipped dial leaves the
                // previous maintainer and reason in place for Stop's event.
                _maintainer = maintainer;
                _reason = reason;

                // IsConnecting stays true until _dialer_DialCompleted clears it.
                IsConnecting = true;
                _dialer.DialAsync();
            }
            catch (Exception ex)
            {
                Logging.Error(ex);
                IsConnected = false;
                IsConnecting = false;
            }
        }

        public void Stop()
        {
            if (_entry == null)
            {
                Logging.Error(Resources.EntryIsNull);
                return;
            }

            // Stop does nothing unless the poll or a completed dial has marked the connection as
            // up.
            if (!IsConnected)
                return;

            // The lookup and hang-up run on a pool thread, so Stop returns before the line is
            // down.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                ReadOnlyCollection<RasConnection> activeConnections = RasConnection.GetActiveConnections();
                // If no active connection carries this entry's name, nothing is hung up and no
                // event is raised.
                if (activeConnections.All(c => c.EntryName != Name))
                    return;

                IsConnecting = true;
                activeConnections.First(c => c.EntryName == Name).HangUp();

                IsConnected = false;
                IsConnecting = false;
                _endTime = DateTime.Now;
                Logging.Info(string.Format(Resources.DisconnectedWith, Address, "L2TP"));
                // The event carries the start time recorded by the last successful dial; a
                // connection seen only by the poll reports whatever start time was recorded
                // before.
                ConnectionStatusChanged?.Invoke(this, new ConnectionStatusEventArgs(_maintainer, _reason, _startTime,
                    _endTime));
            });
        }

        public void RemovePhonebookEntry()
        {
            // A removed profile polls no more.
            _timer.Stop();
            // The timer is stopped before this check, so it stops even when there is no entry to
            // remove.
            if (_entry == null || _phoneBook == null)
                return;

            _phoneBook.Entries.Remove(_entry);
            Logging.Debug("Removing PhonebookEntry");
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            if (_entry == null)
                return;

            ReadOnlyCollection<RasConnection> activeConnections = RasConnection.GetActiveConnections();
            // The profile counts as connected whenever any active system connection has this
            // entry's name, including one dialed outside this class.
            IsConnected = activeConnections.Any(c => c.EntryName == Name);

            // The Stopwatch measures the current session. It is reset and started on the first
            // tick that sees a connection and stopped on the first tick that does not, so after 5
            // connected ticks it shows about 5 seconds.
            if (!IsConnected && Stopwatch.IsRunning)
            {
                Stopwatch.Stop();
            }
            else if (IsConnected && !Stopwatch.IsRunning)
            {
                Stopwatch.Reset();
                Stopwatch.Start();
            }

            // Notifying every second while it runs lets bound views refresh the elapsed time; a
            // stopped Stopwatch keeps its last value without further notifications.
            if (Stopwatch.IsRunning)
                RaisePropertyChanged("Stopwatch");
        }

        private void _dialer_StateChanged(object sender, StateChangedEventArgs e)
        {
            Logging.Debug("dialer_StateChanged: " + e.State + " ");
        }

        private void _dialer_Error(object sender, ErrorEventArgs e)
        {
            Logging.Error(e.GetException());
        }

        private void _dialer_DialCompleted(object sender, DialCompletedEventArgs e)
        {
            Logging.Debug($@"Cancelled '{e.Cancelled}', Connected '{e.Connected}', TimedOut '{e.TimedOut}', Userstate '{e.UserState}'");
            // The flags are updated from e.Connected whether or not an error is present.
            if (e.Error != null)
                Logging.Error(e.Error);
            IsConnected = e.Connected;
            IsConnecting = false;

            if (!IsConnected)
                return;
            // The start time is recorded only for a successful dial, and Stop later reports it.
            _startTime = DateTime.Now;
            Logging.Info(string.Format(Resources.ConnectedTo, Address, "L2TP"));
        }
    }
}
