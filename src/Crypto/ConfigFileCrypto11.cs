using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ReSI.Crypto
{
    /// <summary>
    /// Config version 1.1: PBKDF2 (SHA-256, 10000 rounds) gives an AES-256 key and an HMAC key;
    /// the value is a random IV, the AES-CBC ciphertext and an HMAC-SHA256 over both, so a wrong
    /// password or changed data always fails.
    /// </summary>
    public class ConfigFileCrypto11 : IConfigFileCrypto
    {
        private const int Iterations = 10000;
        private const int IvSize = 16;
        private const int MacSize = 32;

        public byte[] Encrypt(string plainText, byte[] salt, SecureString passPhrase)
        {
            DeriveKeys(salt, passPhrase, out var key, out var macKey);
            using (var aes = CreateAes(key))
            {
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(plainText);
                    var data = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                    using (var hmac = new HMACSHA256(macKey))
                    {
                        return data.Concat(hmac.ComputeHash(data)).ToArray();
                    }
                }
            }
        }

        public string Decrypt(byte[] encryptedBytes, byte[] salt, SecureString passPhrase)
        {
            if (encryptedBytes.Length < IvSize + MacSize)
                throw new CryptographicException("Encrypted value too short");

            DeriveKeys(salt, passPhrase, out var key, out var macKey);
            var data = encryptedBytes.Take(encryptedBytes.Length - MacSize).ToArray();
            var mac = encryptedBytes.Skip(data.Length).ToArray();
            using (var hmac = new HMACSHA256(macKey))
            {
                var expected = hmac.ComputeHash(data);
                // Every byte is compared, so the time taken does not tell where they differ.
                var difference = expected.Zip(mac, (a, b) => a ^ b).Aggregate(0, (a, b) => a | b);
                if (difference != 0)
                    throw new CryptographicException("Wrong password or damaged data");
            }

            using (var aes = CreateAes(key))
            {
                aes.IV = data.Take(IvSize).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, IvSize, data.Length - IvSize));
                }
            }
        }

        private static void DeriveKeys(byte[] salt, SecureString passPhrase, out byte[] key, out byte[] macKey)
        {
            using (var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(passPhrase.ToInsecureString()), salt, Iterations, HashAlgorithmName.SHA256))
            {
                key = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
            }
        }

        private static Aes CreateAes(byte[] key)
        {
            var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            return aes;
        }
    }
}
