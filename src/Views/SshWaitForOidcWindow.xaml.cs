/*
 * Dims the main window's docking manager to half opacity while an SSH connection waits for an
 * OpenID login, and restores it on close. Once the DataContext is a SshWaitForOidcViewModel, the
 * window subscribes to its connection's WaitForOidcDone event and closes itself on the dispatcher
 * when that event fires. A DataContext of any other type closes the window at once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ReSI.Extensions;
using ReSI.SSH;
using ReSI.ViewModels;

namespace ReSI.Views
{
    public partial class SshWaitForOidcWindow : OwnWindow
    {
        public SshWaitForOidcWindow()
        {
            this.InitializeComponent();
            var dockingManager = UIHelper.FindChild<AvalonDock.DockingManager>(Application.Current.MainWindow, "DockingManager");
            if (dockingManager != null)
            {
                dockingManager.Opacity = 0.5;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as SshWaitForOidcViewModel;
            // Cancel does not close the window itself; it passes the view model's ID to
            // SshOpenIdAuth.CancelCallback.
            if (vm != null) SshOpenIdAuth.CancelCallback(vm.ID);
        }

        private void SshWaitForOidcWindow_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = this.DataContext as SshWaitForOidcViewModel;
            if (vm == null)
            {
                this.Close();
                return;
            }

            vm.SshConnection.WaitForOidcDone += SshConnection_WaitForOidcDone;
        }

        private void SshConnection_WaitForOidcDone(object sender, SshWaitForOidcEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(this.Close);
        }

        private void SshWaitForOidcWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // A closed window no longer waits for the connection's later logins.
            if (DataContext is SshWaitForOidcViewModel vm)
            {
                vm.SshConnection.WaitForOidcDone -= SshConnection_WaitForOidcDone;
            }

            // The docking manager is looked up again by name rather than kept from the
            // constructor; if it is not found, opacity is left alone.
            var dockingManager = UIHelper.FindChild<AvalonDock.DockingManager>(Application.Current.MainWindow, "DockingManager");
            if (dockingManager != null)
            {
                dockingManager.Opacity = 1.0;
            }
        }
    }
}
