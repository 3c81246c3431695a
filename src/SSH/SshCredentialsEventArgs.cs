/*
 * Carries one credentials request for an SSH connection to the handler of the event. The
 * passphrase, username, prompt and Cancel flag can all be set by that handler, while the
 * connection stays fixed.
 */
using System;
using System.Security;

namespace ReSI.SSH
{
    public class SshCredentialsEventArgs : EventArgs
    {
        public SecureString Passphrase { get; set; }

        public SshConnection SshConnection { get; private set; }

        public bool Cancel { get; set; }

        public string Username { get; set; }

        public string Prompt { get; set; }

        public SshCredentialsEventArgs(SshConnection sshConnection, string username)
        {
            // The passphrase starts as an empty SecureString, so a handler can append characters
            // to it without creating one.
            Passphrase = new SecureString();
            SshConnection = sshConnection;
            Username = username;
        }

        public SshCredentialsEventArgs(SshConnection sshConnection, string username, string prompt) : this(sshConnection, username)
        {
            Prompt = prompt;
        }
    }
}
