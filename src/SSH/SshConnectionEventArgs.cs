using System;
using ReSI.Models;

namespace ReSI.SSH
{
    /// <summary>
    /// Reports a finished connection for the history: who connected, why, and from when to when.
    /// </summary>
    public class ConnectionStatusEventArgs : EventArgs
    {
        public Role Role { get; set; }
        public string Reason { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    public class SshWaitForSmartcardEventArgs : EventArgs
    {
        /// <summary>
        /// True while the card is used to sign in, false while it is only searched for.
        /// </summary>
        public bool IsAuth { get; }

        public SshWaitForSmartcardEventArgs(bool isAuth)
        {
            IsAuth = isAuth;
        }
    }

    public class SshWaitForOidcEventArgs : EventArgs
    {
        /// <summary>
        /// The state of the OIDC login that is waited for.
        /// </summary>
        public string ID { get; }

        public SshWaitForOidcEventArgs(string id)
        {
            ID = id;
        }
    }
}
