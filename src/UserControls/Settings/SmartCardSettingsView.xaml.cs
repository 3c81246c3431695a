using System;
using System.Windows;
using ReSI.SSH;
using ReSI.ViewModels;
using ReSI.Views;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// The keys on the smart card. Its PIN and waiting prompts are the dialogs the main window uses
    /// for a connection.
    /// </summary>
    public partial class SmartCardSettingsView
    {
        public SmartCardSettingsView()
        {
            InitializeComponent();
        }

        private void SmartCardSettingsView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is SmartCardSettingsViewModel old)
            {
                old.SmartCardPinNeeded -= ViewModel_SmartCardPinNeeded;
                old.WaitForSmartCard -= ViewModel_WaitForSmartCard;
            }

            if (e.NewValue is SmartCardSettingsViewModel viewModel)
            {
                viewModel.SmartCardPinNeeded += ViewModel_SmartCardPinNeeded;
                viewModel.WaitForSmartCard += ViewModel_WaitForSmartCard;
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SmartCardSettingsViewModel)?.Refresh();
        }

        private void ViewModel_SmartCardPinNeeded(object sender, SshCredentialsEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                var viewModel = new AskCredentialsViewModel { Text = string.Format(ReSI_Resources.Properties.Resources.SmartCardPin, Environment.UserName, (DataContext as SmartCardSettingsViewModel)?.KeyName), EnableCancel = true };
                var result = new AskCredentialView { Owner = Window.GetWindow(this), DataContext = viewModel }.ShowDialog();
                if (result != null && !result.Value)
                {
                    e.Cancel = true;
                    return;
                }

                e.Passphrase = viewModel.Password;
            });
        }

        private void ViewModel_WaitForSmartCard(object sender, SshWaitForSmartcardEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                new SshWaitForSmartCardWindow
                {
                    Owner = Window.GetWindow(this),
                    DataContext = new SshWaitForSmartCardViewModel((SmartCardSettingsViewModel)DataContext, e.IsAuth)
                }.ShowDialog();
            }));
        }
    }
}
