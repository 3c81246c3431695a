/*
 * Shows a window listing pending SSH-related changes and, when it closes, applies them to the main
 * window's view model. The configuration lock is taken in the constructor. If the lock can't be
 * taken, the view model reference is cleared and the window closes, and the closed handler then
 * does nothing. On close, the changes are imported with AutoSave off. A finally block then turns
 * AutoSave back on, saves the configuration and releases the lock, even if the import throws.
 * Entries that match no handled case are written to the debug log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ReSI.Configurators;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;

namespace ReSI.Views
{
    /// <summary>
    ///     Interaction logic for ChangesWindow.xaml
    /// </summary>
    public partial class ChangesWindow
    {
        /// <summary>
        /// Each key is either a RendezvousConnection or an object[] path that starts with one, such
        /// as {rcon, sshconn} or {rcon, sshconn, forwarding]. Each value is the action to apply.
        /// </summary>
        private readonly Dictionary<object, SshChangeAction> _changes;
        private readonly MainWindowViewModel _viewmodel;

        public ChangesWindow(Dictionary<object, SshChangeAction> changes)
        {
            // Null when the main window's DataContext is not a MainWindowViewModel.
            _viewmodel = Application.Current.MainWindow.DataContext as MainWindowViewModel;

            if (!XmlConfigurator.GetLock(_viewmodel))
            {
                // Clearing the view model makes ChangesWindow_OnClosed return early, so it saves
                // nothing and releases no lock.
                _viewmodel = null;
                Close();
                return;
            }

            _changes = changes;
            // Stored before InitializeComponent so that markup looking up the "Changes" resource
            // during loading finds it.
            Resources["Changes"] = changes;
            InitializeComponent();
        }

        private void ChangesWindow_OnClosed(object sender, EventArgs e)
        {
            if (_viewmodel == null)
            {
                return;
            }
            try
            {
                // AutoSave is off while the collections are edited. A single SaveConfig runs
                // afterwards in the finally block.
                _viewmodel.AutoSave = false;
                ImportChanges();
            }
            finally
            {
                _viewmodel.AutoSave = true;
                XmlConfigurator.SaveConfig(_viewmodel);
                XmlConfigurator.ReleaseLock(_viewmodel);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ImportChanges()
        {
            // A copy of the changes is iterated while entries are removed from it as they are
            // applied. Whatever is left in the copy at the end was not applied.
            var unhandled = new Dictionary<object, SshChangeAction>(_changes);
            foreach (var change in _changes)
            {
                if (change.Key is RendezvousConnection)
                {
                    var rcon = (RendezvousConnection)change.Key;
                    switch (change.Value)
                    {
                        case SshChangeAction.Add:
                            _viewmodel.RendezvousConnections.Add(rcon);
                            unhandled.Remove(change.Key);
                            break;
                        case SshChangeAction.Remove:
                            // Removing a rendezvous connection stops its live SSH connections,
                            // closes its document, drops it from the list and disposes it.
                            foreach (var conn in rcon.SshConnections)
                            {
                                if (conn.IsConnected)
                                {
                                    conn.Stop();
                                }
                            }
                            var rdVM = _viewmodel.Documents.FirstOrDefault(d => d.RendezvousConnection.ID == rcon.ID);
                            if (rdVM != null && _viewmodel.Documents.Contains(rdVM))
                            {
                                _viewmodel.Documents.Remove(rdVM);
                            }
                            _viewmodel.RendezvousConnections.Remove(rcon);
                            rcon.Dispose();
                            unhandled.Remove(change.Key);
                            break;
                    }
                    continue;
                }

                if (change.Key is object[])
                {
                    var path = (object[])change.Key;
                    var count = path.Count();
                    // Paths whose first element is not a RendezvousConnection stay unhandled.
                    if (path[0] is RendezvousConnection)
                    {
                        var rcon = (RendezvousConnection)path[0];
                        // Only Remove is handled for maintainer pairs; any other action stays in
                        // unhandled and is logged.
                        if (path[1] is Maintainer)
                        {
                            var maintainer = (Maintainer)path[1];
                            if (change.Value == SshChangeAction.Remove)
                            {
                                _viewmodel.Maintainers.Remove(maintainer);
                                // Removing a maintainer also removes and disposes the rendezvous
                                // connection at path[0].
                                _viewmodel.RendezvousConnections.Remove(rcon);
                                rcon.Dispose();
                                unhandled.Remove(change.Key);
                            }
                        }
                        if (path[1] is SshConnection)
                        {
                            var sshconn = (SshConnection)path[1];
                            // A two-element path targets the SSH connection itself. The continue
                            // skips the forwarding checks.
                            if (count == 2)
                            {
                                switch (change.Value)
                                {
                                    case SshChangeAction.Add:
                                        rcon.SshConnections.Add(sshconn);
                                        unhandled.Remove(change.Key);
                                        break;
                                    case SshChangeAction.Remove:
                                        if (sshconn.IsConnected)
                                        {
                                            sshconn.Stop();
                                        }
                                        rcon.SshConnections.Remove(sshconn);
                                        unhandled.Remove(change.Key);
                                        break;
                                }

                                continue;
                            }

                            // A three-element path ending in an SshForwarding targets that
                            // forwarding. Other lengths or element types stay unhandled.
                            if (count == 3 && path[2] is SshForwarding)
                            {
                                var forwarding = (SshForwarding)path[2];
                                switch (change.Value)
                                {
                                    case SshChangeAction.Add:
                                        sshconn.Forwardings.Add(forwarding);
                                        unhandled.Remove(change.Key);
                                        break;
                                    case SshChangeAction.Remove:
                                        // A live forwarding is stopped through its connection
                                        // before it is removed from the Forwardings list.
                                        if (forwarding.IsConnected)
                                        {
                                            sshconn.StopForwarding(forwarding, true);
                                        }
                                        sshconn.Forwardings.Remove(forwarding);
                                        unhandled.Remove(change.Key);
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            // Only leftover path keys are logged, one line per element. For example, an unhandled
            // {rcon, sshconn, x} logs indexes 0, 1 and 2 with count 3. Leftover single-object keys
            // are not logged.
            foreach (var change in unhandled)
            {
                if (change.Key is object[])
                {
                    var path = (object[])change.Key;
                    var count = path.Count();
                    for (var i = 0; i < count; i++)
                    {
                        Logging.Debug("Unknown CHANGE: {0} {1} {2} ({3})", i, path[i], change.Value, count);
                    }
                }
            }
        }
    }
}
