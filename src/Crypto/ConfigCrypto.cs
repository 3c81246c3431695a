using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using ReSI.Configurators;

namespace ReSI.Crypto
{
    /// <summary>
    /// Encrypts the secrets of a config (its key, the private keys, the host keys of an exported
    /// file) with a password, in the scheme of the config's version. A value is stored as Base64 of
    /// a random salt followed by what the version's IConfigFileCrypto made of it.
    /// </summary>
    internal static class ConfigCrypto
    {
        private const int SaltSize = 16;

        /// <summary>
        /// The password of the loaded config, which MainWindow.ConfigPassword stands for. The
        /// model's clear keys are decrypted and encrypted with it.
        /// </summary>
        public static SecureString ConfigPassword { get; set; }

        /// <summary>
        /// The version of the loaded config, which MainWindow.ConfigVersion stands for.
        /// </summary>
        public static Version ConfigVersion { get; set; } = XmlConfigurator.LatestConfigVersion;

        /// <summary>
        /// An empty text stays empty, so a missing secret is never written as a ciphertext.
        /// </summary>
        public static string Encrypt(string plainText, SecureString password, Version configVersion)
        {
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            var encrypted = CryptoFor(configVersion).Encrypt(plainText, salt, password);
            return Convert.ToBase64String(salt.Concat(encrypted).ToArray());
        }

        /// <summary>
        /// Throws a CryptographicException when the value was not encrypted with this password.
        /// </summary>
        public static string Decrypt(string encryptedText, SecureString password, Version configVersion)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return string.Empty;

            byte[] data;
            try
            {
                data = Convert.FromBase64String(encryptedText);
            }
            catch (FormatException ex)
            {
                throw new CryptographicException(ex.Message, ex);
            }

            if (data.Length <= SaltSize)
                throw new CryptographicException("Encrypted value too short");

            return CryptoFor(configVersion).Decrypt(data.Skip(SaltSize).ToArray(), data.Take(SaltSize).ToArray(), password);
        }

        /// <summary>
        /// DPAPI: only the same Windows user (or machine, by scope) can unprotect the data again.
        /// </summary>
        public static byte[] EncryptInProtectedData(byte[] data, DataProtectionScope scope)
        {
            return ProtectedData.Protect(data, null, scope);
        }

        public static byte[] DecryptInProtectedData(byte[] data, DataProtectionScope scope)
        {
            return ProtectedData.Unprotect(data, null, scope);
        }

        public static SecureString ToSecureString(string value)
        {
            var secure = new SecureString();
            foreach (var c in value ?? string.Empty)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// A null SecureString reads as an empty string.
        /// </summary>
        public static string ToInsecureString(this SecureString value)
        {
            if (value == null)
                return string.Empty;

            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer) ?? string.Empty;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        private static IConfigFileCrypto CryptoFor(Version configVersion)
        {
            if (!XmlConfigurator.ConfigVersions.TryGetValue(configVersion ?? XmlConfigurator.LatestConfigVersion, out var crypto))
                throw new NotSupportedException("Unsupported config version: " + configVersion);

            return crypto;
        }
    }
}
