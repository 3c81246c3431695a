namespace ReSI.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using ReSI.Extensions;
    using ReSI.ViewModels;

    /// <summary>
    /// Interaction logic for PluginInstallerDeinstallerWindow.xaml
    /// </summary>
    public partial class PluginInstallerDeinstallerWindow
    {
        public PluginInstallerDeinstallerWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Event handler for the window closing event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event argument(passed by reference)</param>
        private void PluginInstallerDeinstallerWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Get the current PluginInstallerDeinstallerViewModel
            var viewModel = this.DataContext as PluginInstallerDeinstallerViewModel;
            // Without the expected view model the window closes without cancelling anything.
            if (viewModel == null)
            {
                return;
            }

            // If its no cancel able and it is not done
            if (!viewModel.CanCancel && !viewModel.IsDone)
            {
                Models.Logging.Error(ReSI_Resources.Properties.Resources.CannotCancel, true);
                // A running job that cannot be cancelled keeps the window open, and returning here
                // skips viewModel.Cancel(). Once the job is done or cancellable, the window
                // closes.
                e.Cancel = true;
                return;
            }

            // Cancel the Installer/Deinstaller
            viewModel.Cancel();
        }

        /// <summary>
        /// Event handler for closing the window
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event argument(passed by reference)</param>
        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
