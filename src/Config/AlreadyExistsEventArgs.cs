/*
 * Event argument types that carry questions from the importer to its listener: a name clash,
 * answered by setting the flags, and a passphrase request for an encrypted config file.
 */
using System;

namespace ReSI.Config
{
    public class AlreadyExistsEventArgs : EventArgs
    {
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public string What { get; set; }

        /// <summary>
        /// With these defaults, a clash that no handler answers is imported under its original
        /// name. ApplyToAll starts false.
        /// </summary>
        public AlreadyExistsEventArgs(string what, string who, string towho)
        {
            ToWho = towho;
            Rename = false;
            DoImport = true;
            What = what;
            Who = who;
        }

        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public string Who { get; set; }

        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public string ToWho { get; set; }

        public bool Rename { get; set; }

        public bool DoImport { get; set; }

        public bool ApplyToAll { get; set; }
    }

    public class PasswordNeededEventArgs : EventArgs
    {
        public string Filename { get; set; }

        public bool Cancel { get; set; }

        public System.Security.SecureString Passphrase { get; set; }
    }
}
