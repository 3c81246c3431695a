using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    class SshConnectionViewModel : NotifyModel
    {
        private SshConnection _sshConnection;
        public SshConnection SshConnection
        {
            get => _sshConnection;
            set => Set(ref _sshConnection, value, root: true);
        }

        private string _filter;
        public string Filter
        {
            get => _filter;
            set => Set(ref _filter, value, root: true);
        }

        /// <summary>
        /// The machine-wide DynamicPortAssignment registry value is copied onto every forwarding of
        /// this connection when the view model is built.
        /// </summary>
        public SshConnectionViewModel(SshConnection sshConnection)
        {
            SshConnection = sshConnection;
            var dynamicPortAssignment = RegistryHelper.GetBool(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\genua\\ReSI\\", "DynamicPortAssignment");
            foreach(var forwarding in sshConnection.Forwardings)
            {
                forwarding.RegistryDynamicLocalPort = dynamicPortAssignment;
            }
        }
    }
}
