using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    /// <summary>
    /// Holds the connection and the ID shown while an OIDC login is awaited.
    /// </summary>
    class SshWaitForOidcViewModel : NotifyModel
    {
        public readonly SshConnection SshConnection;
        public readonly string ID;

        public SshWaitForOidcViewModel(SshConnection sshcon, string id)
        {
            this.SshConnection = sshcon;
            this.ID = id;
        }
    }
}
