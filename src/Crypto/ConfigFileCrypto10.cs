using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ReSI.Crypto
{
    /// <summary>
    /// Config version 1.0: AES-256-CBC with key and IV derived from the password by PBKDF2 (SHA-1,
    /// 1000 rounds). A wrong password is only noticed when the padding does not fit.
    /// </summary>
    public class ConfigFileCrypto10 : IConfigFileCrypto
    {
        private const int Iterations = 1000;

        public byte[] Encrypt(string plainText, byte[] salt, SecureString passPhrase)
        {
            using (var aes = CreateAes(salt, passPhrase))
            using (var encryptor = aes.CreateEncryptor())
            {
                var plain = Encoding.UTF8.GetBytes(plainText);
                return encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
        }

        public string Decrypt(byte[] encryptedBytes, byte[] salt, SecureString passPhrase)
        {
            using (var aes = CreateAes(salt, passPhrase))
            using (var decryptor = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length));
            }
        }

        private static Aes CreateAes(byte[] salt, SecureString passPhrase)
        {
            using (var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(passPhrase.ToInsecureString()), salt, Iterations))
            {
                var aes = Aes.Create();
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
                return aes;
            }
        }
    }
}
