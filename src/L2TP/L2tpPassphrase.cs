/*
 * Keeps a secret in encrypted form for serialization and exposes the clear text through
 * ClearPassphrase, encrypting or decrypting with the configuration password on each access.
 */
using System.Xml.Serialization;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.Views;
using ReSI_Resources.Properties;

namespace ReSI.L2TP
{
    public class L2tpPassphrase : NotifyModel
    {
        private string _passphrase;

        public string Passphrase
        {
            get { return _passphrase; }
            set { Set(ref _passphrase, value, true, "Passphrase"); }
        }

        [XmlIgnore]
        public string ClearPassphrase
        {
            get
            {
                // A failed decryption is logged and yields an empty string instead of throwing.
                try
                {
                    return ConfigCrypto.Decrypt(_passphrase, MainWindow.ConfigPassword, true);
                }
                catch (System.Exception ex)
                {
                    Logging.Error(Resources.ErrorWhileDecryptingSshKey, ex);
                    return "";
                }
            }
            set
            {
                // Equal clear text skips re-encryption; if encryption fails, the stored value
                // stays unchanged and no change is announced.
                if (value == ClearPassphrase)
                    return;
                try
                {
                    Passphrase = ConfigCrypto.Encrypt(value, MainWindow.ConfigPassword);
                }
                catch (System.Exception ex)
                {
                    Logging.Error(Resources.ErrorWhileEncryptingSshKey, ex);
                    return;
                }
                RaisePropertyChanged("ClearPassphrase");
            }
        }

        public override string ToString()
        {
            return ClearPassphrase;
        }
    }
}
