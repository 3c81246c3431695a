/*
 * Dims the main window's docking manager while waiting for a smart card, and restores it on close.
 * The source to wait on comes from the DataContext: the view model's SmartCardSettingsViewModel
 * when it is set, otherwise its SshConnection. The window subscribes to that source's
 * WaitForSmartCardDone event and closes on the dispatcher when it fires. A DataContext that is not
 * a SshWaitForSmartCardViewModel closes the window at once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ReSI.ViewModels;
using ReSI.SSH;
using ReSI.Extensions;
using ReSI.Models;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for SshWaitForSmartCardWindow.xaml
    /// </summary>
    public partial class SshWaitForSmartCardWindow : OwnWindow
    {
        public SshWaitForSmartCardWindow()
        {
            InitializeComponent();
            var dockingManager = UIHelper.FindChild<AvalonDock.DockingManager>(Application.Current.MainWindow, "DockingManager");
            if (dockingManager != null)
            {
                dockingManager.Opacity = 0.5;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only calls CancelSearch on the view model; closing the window is left to the
            // done event.
            if (DataContext is SshWaitForSmartCardViewModel vm) vm.CancelSearch();
        }

        private void SshWaitForSmartCardWindow_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = this.DataContext as SshWaitForSmartCardViewModel;
            if (vm == null)
            {
                this.Close();
                return;
            }

            // The same choice is made on closing, so the handler is removed from the source it was
            // added to, as long as SmartCardSettingsViewModel has not changed in between.
            if (vm.SmartCardSettingsViewModel != null)
            {
                Logging.Debug("SshWaitForSmartCardWindow -> SmartCardSettingsViewModel");
                vm.SmartCardSettingsViewModel.WaitForSmartCardDone += WaitForSmartCardDone;
            }
            else
            {
                Logging.Debug("SshWaitForSmartCardWindow -> SshConnection");
                vm.SshConnection.WaitForSmartCardDone += WaitForSmartCardDone;
            }
        }

        private void WaitForSmartCardDone(object sender, SshWaitForSmartcardEventArgs e)
        {
            Logging.Debug("WaitForSmartCard Done");
            // Close runs through the dispatcher, so it happens on the UI thread whichever thread
            // raises the event.
            Application.Current.Dispatcher.Invoke(this.Close);
        }

        private void SshWaitForSmartCardWindow_OnClosing(object sender, CancelEventArgs e)
        {
            Logging.Debug("SshWaitForSmartCardWindow Closing...");
            // A closed window no longer waits for the later done events of its source.
            if (DataContext is SshWaitForSmartCardViewModel vm)
            {
                if (vm.SmartCardSettingsViewModel != null)
                {
                    vm.SmartCardSettingsViewModel.WaitForSmartCardDone -= WaitForSmartCardDone;
                }
                else
                {
                    vm.SshConnection.WaitForSmartCardDone -= WaitForSmartCardDone;
                }
            }

            var dockingManager = UIHelper.FindChild<AvalonDock.DockingManager>(Application.Current.MainWindow, "DockingManager");
            if (dockingManager != null)
            {
                dockingManager.Opacity = 1.0;
            }
        }
    }
}
