using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    /// <summary>
    /// Backs the waiting dialog. Exactly one of SshConnection and SmartCardSettingsViewModel is
    /// set, depending on the constructor used.
    /// </summary>
    class SshWaitForSmartCardViewModel : NotifyModel
    {
        public readonly SshConnection SshConnection;
        public readonly SmartCardSettingsViewModel SmartCardSettingsViewModel;

        private bool _isAuth;
        public bool IsAuth
        {
            get => _isAuth;
            set => Set(ref _isAuth, value, root: true);
        }

        public SshWaitForSmartCardViewModel(SshConnection sshcon, bool isauth)
        {
            SshConnection = sshcon;
            IsAuth = isauth;
        }

        public SshWaitForSmartCardViewModel(SmartCardSettingsViewModel scsvm, bool isauth)
        {
            SmartCardSettingsViewModel = scsvm;
            IsAuth = isauth;
        }
        
        /// <summary>
        /// Needs SshConnection, so this is only usable on an instance built with the connection
        /// constructor.
        /// </summary>
        public void CancelSearch() => SshConnection.CancelSmartCardSearch();
    }
}
