using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ReSI.Models;
using ReSI_Resources.Properties;

namespace ReSI.ViewModels
{
    public class UpdaterViewModel : NotifyModel
    {
        private bool _updateAvailable;

        private int _progress;
        private bool _isIndeterminate;
        private string _text;
        private string _title;
        private bool _isDone;
        private bool _success;
        private Task _updateTask;
        private MainWindowViewModel _mainWindowViewModel;

        /// <summary>
        /// Checks for updates during construction, with a blocking download. Read-only and test
        /// environments, and a pending update, skip the check.
        /// </summary>
        public UpdaterViewModel()
        {
            Title = Resources.UpdateTitle;
            IsIndeterminate = true;
            Success = false;
            _mainWindowViewModel = Application.Current.MainWindow.DataContext as MainWindowViewModel;
            if (AppEnvironment.IsReadOnly() || AppEnvironment.IsTest() || _mainWindowViewModel.UpdatePending)
            {
                UpdateAvailable = false;
                return;
            }
            try {
                Logging.Info("Update Server: {0}", GenuaSupportServer());
                using var wc = new WebClient();
                var response = wc.DownloadString($"{GenuaSupportServer()}/genubox/resi/resi_version.txt");
                // The version file must contain a plain version string such as "1.2.3". Anything
                // else throws and is logged as no update.
                RemoteVersion = new Version(response);
                var localVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Logging.Info("Checking for Update: Local '{0}' -> Remote '{1}'", localVersion, RemoteVersion);
                UpdateAvailable = RemoteVersion > localVersion;
            } catch(Exception e) {
                Logging.Info("Unable to Check for Updates: {0}", e.Message);
                UpdateAvailable = false;
            }
        }

        public bool UpdateAvailable
        {
            get => _updateAvailable;
            set => Set(ref _updateAvailable, value, root: true);
        }

        public int Progress
        {
            get => _progress;
            set => Set(ref _progress, value, root: true);
        }

        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set => Set(ref _isIndeterminate, value, root: true);
        }

        public string Text
        {
            get => _text;
            set => Set(ref _text, value, root: true);
        }

        public string Title
        {
            get => _title;
            set => Set(ref _title, value, root: true);
        }

        public bool IsDone
        {
            get => _isDone;
            set => Set(ref _isDone, value, root: true);
        }

        public bool Success
        {
            get => _success;
            set => Set(ref _success, value, root: true);
        }

        public delegate void DoneEventHandler(object sender, EventArgs e);

        public event DoneEventHandler Done;

        public Version RemoteVersion { get; private set; }

        /// <summary>
        /// Runs at most one update at a time. Done is raised whether it succeeds or fails; Success
        /// tells the two apart.
        /// </summary>
        public void Update()
        {
            if (_updateTask != null && !_updateTask.IsCompleted)
            {
                Logging.Info("Update is already Running");
                return;
            }

            _updateTask = Task.Factory.StartNew(() =>
            {
                string temp = null;
                try
                {
                    using var wc = new WebClient();
                    temp = Path.GetTempFileName();
                    var uri = new Uri($"{GenuaSupportServer()}/genubox/resi/{RemoteVersion}/ReSI.exe");
                    Text = string.Format(Resources.Downloading, uri);
                    wc.DownloadFile(uri, temp);
                    uri = new Uri($"{GenuaSupportServer()}/genubox/resi/{RemoteVersion}/CHECKSUM");
                    var remoteHash = wc.DownloadString(uri).Trim();
                    var localHash = string.Empty;
                    using (var algo = SHA256.Create())
                    {
                        using (var stream = File.OpenRead(temp))
                        {
                            var result = algo.ComputeHash(stream).Aggregate("", (current, hash) => current + hash.ToString("x2"));
                            // The CHECKSUM file is compared as a whole line in this BSD-style
                            // format, so the remote file must match "SHA256 (ReSI.exe) = <hex>"
                            // exactly.
                            localHash = $"SHA256 (ReSI.exe) = {result}";
                        }
                    }

                    if (string.IsNullOrEmpty(localHash) || string.IsNullOrEmpty(remoteHash) || localHash != remoteHash)
                    {
                        throw new Exception(string.Format(Resources.ChecksumMismatch, remoteHash, localHash));
                    }

                    // The downloaded file is checked for both checksum and Authenticode signature
                    // before it replaces the running executable.
                    if (!AuthentiCode.IsTrusted(temp))
                    {
                        throw new Exception(string.Format(Resources.AuthenticodeNotTrusted, temp));
                    }

                    var current = Assembly.GetExecutingAssembly().Location;
                    Text = string.Format(Resources.Replacing, current);

                    // A running executable can be renamed but not overwritten. It is moved aside
                    // first and the new file is put in its place; the change takes effect on
                    // restart.
                    var old = Path.Combine(Path.GetTempPath(), "ReSI_old.exe");
                    if (File.Exists(old)) File.Delete(old);

                    File.Move(current, old);
                    File.Move(temp, current);

                    Success = true;
                    _mainWindowViewModel.UpdatePending = true;
                }
                catch (Exception e)
                {
                    Logging.Error(e);
                    // A download that failed or did not pass its checks is not kept, unless it is
                    // all there is left after the running executable was moved aside.
                    if (temp != null && File.Exists(temp) && File.Exists(Assembly.GetExecutingAssembly().Location)) File.Delete(temp);
                }
                finally
                {
                    IsIndeterminate = false;
                    Progress = 100;
                    IsDone = true;
                    RaiseDone(EventArgs.Empty);
                }
            });
        }

        private void RaiseDone(EventArgs args)
        {
            var evnt = Done;
            evnt?.Invoke(this, args);
        }

        /// <summary>
        /// The server URL can be overridden in HKLM. If the key is missing, the server of the
        /// UpdateServerUrl setting is used.
        /// </summary>
        private string GenuaSupportServer()
        {
            using var baseKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\genua\ReSI\");
            if (baseKey == null)
            {
                return Properties.Settings.Default.UpdateServerUrl;
            }
            return baseKey.GetValue("update_server_url", Properties.Settings.Default.UpdateServerUrl) as string;
        }
    }
}
