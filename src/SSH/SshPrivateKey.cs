using System;
using System.Xml.Serialization;
using ReSI.Crypto;
using ReSI.Models;
using ReSI_Resources.Properties;

namespace ReSI.SSH
{
    /// <summary>
    /// A role's private key: Key is saved, encrypted with the config password; ClearKey is the key
    /// text, decrypted once and kept in memory.
    /// </summary>
    public class SshPrivateKey : NotifyModel
    {
        private string _key;
        private string _clearKey;

        public string Key
        {
            get => _key;
            set => Set(ref _key, value);
        }

        [XmlIgnore]
        public string ClearKey
        {
            get
            {
                if (_clearKey == null && !string.IsNullOrEmpty(_key))
                {
                    try
                    {
                        _clearKey = ConfigCrypto.Decrypt(_key, ConfigCrypto.ConfigPassword, ConfigCrypto.ConfigVersion);
                    }
                    catch (Exception ex)
                    {
                        // A key that does not decrypt reads as empty instead of throwing.
                        Logging.Error(Resources.ErrorWhileDecryptingSshKey, ex);
                        return string.Empty;
                    }
                }

                return _clearKey ?? string.Empty;
            }
            set
            {
                // The same text is not encrypted again, so it raises no change.
                if (value == ClearKey)
                    return;
                try
                {
                    Key = ConfigCrypto.Encrypt(value, ConfigCrypto.ConfigPassword, ConfigCrypto.ConfigVersion);
                }
                catch (Exception ex)
                {
                    Logging.Error(Resources.ErrorWhileEncryptingSshKey, ex);
                    return;
                }

                _clearKey = value;
                RaisePropertyChanged(nameof(ClearKey), false);
            }
        }
    }
}
