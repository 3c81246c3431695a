using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Security;
using Renci.SshNet.Security.Cryptography;
using ReSI.Crypto;
using ReSI.Models;

namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// A key found on the smart card, as the settings list it: its name, its ID on the token and
    /// its public key, also in the form an authorized_keys file takes.
    /// </summary>
    public class SmartCardKey
    {
        public SmartCardKey(string name, string id, AsymmetricAlgorithm key, bool isCertificate = true)
        {
            Name = name;
            Id = id;
            Key = key;
            IsCertificate = isCertificate;
        }

        public string Name { get; }

        public string Id { get; }

        public AsymmetricAlgorithm Key { get; }

        public bool IsCertificate { get; }

        public string PublicKey => Key is RSA rsa ? "ssh-rsa " + Convert.ToBase64String(SshRsaBlob(rsa.ExportParameters(false))) + " " + Name : string.Empty;

        internal static byte[] SshRsaBlob(RSAParameters parameters)
        {
            using (var stream = new MemoryStream())
            {
                void Write(byte[] data)
                {
                    stream.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
                    stream.Write(data, 0, data.Length);
                }

                Write(System.Text.Encoding.ASCII.GetBytes("ssh-rsa"));
                Write(new byte[] { 0 }.Concat(parameters.Exponent).ToArray());
                Write(new byte[] { 0 }.Concat(parameters.Modulus).ToArray());
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// The RSA key on the first smart card present, for SSH.NET to sign the login with. The card
    /// keeps the private key; each signature is made by the token. While it is open, the card is
    /// watched and its removal reported.
    /// </summary>
    internal class SmartCardKeySource : IPrivateKeySource, IDisposable
    {
        private readonly Pkcs11 _p11;
        private readonly Pkcs11Session _session;
        private readonly CancellationTokenSource _watch = new CancellationTokenSource();

        private SmartCardKeySource(Pkcs11 p11, Pkcs11Session session, Pkcs11ObjectHandle privateKey, RSAParameters publicKey)
        {
            _p11 = p11;
            _session = session;
            var key = new RsaKey(new SshKeyData("ssh-rsa", new[] { ToBigInteger(publicKey.Exponent), ToBigInteger(publicKey.Modulus) }));
            HostKeyAlgorithms = new List<HostAlgorithm>
            {
                new KeyHostAlgorithm("rsa-sha2-512", key, new TokenSignature(session, privateKey, HashAlgorithmName.SHA512)),
                new KeyHostAlgorithm("rsa-sha2-256", key, new TokenSignature(session, privateKey, HashAlgorithmName.SHA256)),
                new KeyHostAlgorithm("ssh-rsa", key, new TokenSignature(session, privateKey, HashAlgorithmName.SHA1))
            };
        }

        public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }

        /// <summary>
        /// Null while no card is present. A PIN prompt that is cancelled throws
        /// OperationCanceledException.
        /// </summary>
        public static SmartCardKeySource Open(string module, Func<SshCredentialsEventArgs> pinNeeded, Action waitForReader, Action readerDone, Action cardRemoved)
        {
            var p11 = new Pkcs11(module, true);
            try
            {
                var slot = p11.GetSlots(true).FirstOrDefault(s => s.GetTokenInfo().TokenFlags.TokenInitialized);
                if (slot == null)
                {
                    p11.Dispose();
                    return null;
                }

                var token = slot.GetTokenInfo();
                var session = slot.CreateSession(true);
                if (token.TokenFlags.LoginRequired)
                {
                    if (token.TokenFlags.ProtectedAuthenticationPath)
                    {
                        waitForReader();
                        try
                        {
                            session.Login(Cku.User, null);
                        }
                        finally
                        {
                            readerDone();
                        }
                    }
                    else
                    {
                        var e = pinNeeded();
                        if (e.Cancel)
                            throw new OperationCanceledException("PIN entry cancelled");
                        session.Login(Cku.User, e.Passphrase.ToInsecureString());
                    }
                }

                foreach (var privateKey in session.FindAllObjects(new List<Pkcs11ObjectAttribute> { new Pkcs11ObjectAttribute(Cka.Class, Cko.PrivateKey) }))
                {
                    var id = session.GetAttributeValue(privateKey, new List<Cka> { Cka.Id })[0].GetValueAsByteArray();
                    var publicKey = PublicKey(session, id);
                    if (publicKey == null)
                        continue;

                    Logging.Debug("Using smart card key {0} of {1}", BitConverter.ToString(id), token.Label);
                    var source = new SmartCardKeySource(p11, session, privateKey, publicKey.Value);
                    source.WatchCard(slot.Id, cardRemoved);
                    return source;
                }

                throw new Pkcs11Exception("FindObjects", Ckr.KeyNeeded);
            }
            catch
            {
                p11.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            _watch.Cancel();
            try
            {
                _session.Close();
            }
            finally
            {
                _p11.Dispose();
            }
        }

        /// <summary>
        /// The public half of the key with this ID, from its public key object or its certificate.
        /// </summary>
        private static RSAParameters? PublicKey(Pkcs11Session session, byte[] id)
        {
            var template = new List<Pkcs11ObjectAttribute> { new Pkcs11ObjectAttribute(Cka.Class, Cko.PublicKey), new Pkcs11ObjectAttribute(Cka.Id, id) };
            var publicKey = session.FindAllObjects(template).FirstOrDefault();
            if (publicKey != null)
            {
                var values = session.GetAttributeValue(publicKey, new List<Cka> { Cka.PublicExponent, Cka.Modulus });
                return new RSAParameters { Exponent = values[0].GetValueAsByteArray(), Modulus = values[1].GetValueAsByteArray() };
            }

            template[0] = new Pkcs11ObjectAttribute(Cka.Class, Cko.Certificate);
            var certificate = session.FindAllObjects(template).FirstOrDefault();
            if (certificate == null)
                return null;

            var value = session.GetAttributeValue(certificate, new List<Cka> { Cka.Value })[0].GetValueAsByteArray();
            return (new X509Certificate2(value).PublicKey.Key as RSA)?.ExportParameters(false);
        }

        private void WatchCard(uint slotId, Action cardRemoved)
        {
            new Thread(() =>
            {
                while (!_watch.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(2)))
                {
                    try
                    {
                        if (_p11.GetSlots(true).Any(s => s.Id == slotId))
                            continue;
                    }
                    catch (Exception ex)
                    {
                        Logging.Debug("Smart card check failed", ex);
                    }

                    cardRemoved();
                    return;
                }
            }) { IsBackground = true, Name = "Smart card watch" }.Start();
        }

        private static BigInteger ToBigInteger(byte[] bigEndian) => new BigInteger(Enumerable.Reverse(bigEndian).Concat(new byte[] { 0 }).ToArray());

        /// <summary>
        /// RSA PKCS#1 v1.5 signatures made by the token: the DigestInfo of the hash is signed with
        /// CKM_RSA_PKCS.
        /// </summary>
        private class TokenSignature : DigitalSignature
        {
            private static readonly Dictionary<string, byte[]> DigestInfoPrefix = new Dictionary<string, byte[]>
            {
                { "SHA1", new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 } },
                { "SHA256", new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 } },
                { "SHA512", new byte[] { 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 } }
            };

            private readonly Pkcs11Session _session;
            private readonly Pkcs11ObjectHandle _key;
            private readonly HashAlgorithmName _hash;

            public TokenSignature(Pkcs11Session session, Pkcs11ObjectHandle key, HashAlgorithmName hash)
            {
                _session = session;
                _key = key;
                _hash = hash;
            }

            public override byte[] Sign(byte[] input)
            {
                using (var hash = HashAlgorithm.Create(_hash.Name))
                {
                    return _session.Sign(_key, Ckm.RsaPkcs, DigestInfoPrefix[_hash.Name].Concat(hash.ComputeHash(input)).ToArray());
                }
            }

            public override bool Verify(byte[] input, byte[] signature) => throw new NotSupportedException();
        }
    }
}
