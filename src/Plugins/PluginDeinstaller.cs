/*
 * Removes an installed plugin on a background thread that hands all its work to the WPF
 * dispatcher. The removal deletes the plugin's folder, resets the active theme if this plugin
 * supplied it, drops the plugin from the main view model's list and rescans. A caller constructs
 * it with a Plugin, subscribes to DeinstallDone and ErrorOccured, then calls Start. Setting Done
 * to true is what raises DeinstallDone, so both success and failure end with that event.
 */
using System;
using System.Threading;
using Renci.SshNet.Common;
using ReSI.Models;
using ReSI.ViewModels;
using System.Windows;
using ReSI.Properties;
using ReSI_Resources.Properties;
using System.IO;

namespace ReSI.Plugins
{
    public class PluginDeinstaller : NotifyModel
    {
        #region Private Member

        private bool _done;
        private string _name;
        private readonly Plugin _plugin;
        private Thread _workerThread;

        #endregion

        public delegate void DeinstallDoneHandler(object sender, EventArgs e);

        public delegate void ErrorOccuredHandler(object sender, ExceptionEventArgs e);

        public event DeinstallDoneHandler DeinstallDone;
        public event ErrorOccuredHandler ErrorOccured;

        public bool Done
        {
            get { return _done; }
            set
            {
                Set(ref _done, value);
                if (_done) // nur dann soll der Event ausgelößt werden, nicht beim initialisieren
                    RaiseDeinstallDone(new EventArgs());
            }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public PluginDeinstaller(Plugin plugin)
        {
            _plugin = plugin;
            Done = false;
            Name = string.Format("{0} {1}", plugin.Name, plugin.Version);
        }

        public void Start()
        {
            // Each call starts a fresh thread, and the field keeps only the latest one.
            _workerThread = new Thread(DoDeinstall) {Name = "Plugin Deinstaller thread"};
            _workerThread.Start();
        }

        /// <summary>
        /// Entfernt ein Plugin und alle seine Dateien ohne Rückfrage
        /// </summary>
        private void DoDeinstall()
        {
            // Everything runs inside Dispatcher.Invoke, so the folder deletion and view-model
            // changes happen on the UI thread while the worker thread waits for them.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var main = Application.Current.MainWindow.DataContext as MainWindowViewModel;

                    // Without a MainWindowViewModel nothing is removed and Done stays false, so
                    // neither event is raised.
                    if (main == null)
                        return;

                    if (Directory.Exists(_plugin.Folder))
                    {
                        Logging.Debug("Removing Plugin-Folder: {0}", _plugin.Folder);

                        Directory.Delete(_plugin.Folder, true); //Gesamten zugehörigen Ordner des Plugins löschen                        
                    }

                    // If the removed theme is the one currently selected, fall back to the Theme
                    // setting's default value so the window does not keep a theme whose folder was
                    // just deleted.
                    if (_plugin.PluginType == PluginType.Theme && 
                        main.Theme == _plugin.Name)
                        main.Theme = Settings.Default.Properties["Theme"].DefaultValue.ToString();

                    main.Plugins.Remove(_plugin);
                    PluginFolder.ScanAndImport(main);

                    // DeinstallDone fires here, before the info log and before IsInstalled is
                    // cleared, so handlers see the plugin still marked installed.
                    Done = true;
                    Logging.Info(Resources.DeinstalledPlugin, _plugin.Name);
                    _plugin.IsInstalled = false;

                }
                catch (Exception ex)
                {
                    // On failure DeinstallDone fires first and ErrorOccured second, so a
                    // DeinstallDone handler cannot yet tell success from failure.
                    Done = true;
                    RaiseErrorOccured(ex);
                    Logging.Error(ex, true);
                }
            }
                );
        }

        private void RaiseDeinstallDone(EventArgs args)
        {
            DeinstallDone?.Invoke(this, args);
        }

        private void RaiseErrorOccured(Exception exception)
        {
            ErrorOccured?.Invoke(this, new ExceptionEventArgs(exception));
        }

    }
}
