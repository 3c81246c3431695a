/*
 * Contract for turning config text into encrypted bytes and back, using a salt and a passphrase.
 */
using System.Security;

namespace ReSI.Crypto
{
  public interface IConfigFileCrypto
  {
    byte[] Encrypt( string plainText, byte[] salt, SecureString passPhrase );
    string Decrypt( byte[] encryptedBytes, byte[] salt, SecureString passPhrase );
  }
}
