using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.SSH;
using ReSI.SSH.Pkcs11;
using ReSI_Resources.Properties;

namespace ReSI.ViewModels
{
    /// <summary>
    /// Lists the RSA public keys and the certificates that have a matching private key on the first
    /// initialized token, for display in the settings view.
    /// </summary>
    public class SmartCardSettingsViewModel : NotifyModel
    {
        public delegate void WaitForSmartCardHandler(object sender, SshWaitForSmartcardEventArgs e);

        private string _keyname;
        private MainWindowViewModel _mainWindowViewModel;

        private Task _refreshTask;

        private string _slotInfo;

        public SmartCardSettingsViewModel(MainWindowViewModel mainWindowViewModel)
        {
            MainWindowViewModel = mainWindowViewModel;
            Keys = new ObservableCollection<SmartCardKey>();
        }

        public MainWindowViewModel MainWindowViewModel
        {
            get => _mainWindowViewModel;
            set => Set(ref _mainWindowViewModel, value, root: true);
        }

        public ObservableCollection<SmartCardKey> Keys { get; set; }

        public string KeyName
        {
            get => _keyname;
            set => Set(ref _keyname, value, root: true);
        }

        public string SlotInfo
        {
            get => _slotInfo;
            set => Set(ref _slotInfo, value, root: true);
        }

        public event SshConnection.CredentialsEventHandler SmartCardPinNeeded;
        public event WaitForSmartCardHandler WaitForSmartCard;
        public event WaitForSmartCardHandler WaitForSmartCardDone;

        /// <summary>
        /// Runs on a worker task. A second call while a refresh is still running is ignored, so two
        /// refreshes never fill Keys at once.
        /// </summary>
        public void Refresh()
        {
            if (_refreshTask != null && !_refreshTask.IsCompleted) return;

            _refreshTask = Task.Factory.StartNew(() =>
            {
                // Keys is bound to the UI, so every change to it goes through the dispatcher. The
                // list is cleared before the token is opened, so it stays empty when no card is
                // found.
                Application.Current.Dispatcher.Invoke(() => { Keys.Clear(); });
                using (var pkcs11 = new Pkcs11(MainWindowViewModel.Pkcs11ApiDll, true))
                {
                    // Only the first slot with an initialized token is used; other cards are
                    // ignored.
                    var slot = pkcs11.GetSlots(true)
                        .FirstOrDefault(s => s.GetTokenInfo().TokenFlags.TokenInitialized);
                    if (slot == null)
                    {
                        Logging.Error(Resources.NoSmartCard);
                        return;
                    }

                    var slotInfo = slot.GetSlotInfo();
                    var tokenInfo = slot.GetTokenInfo();

                    // These setters run on the worker thread, not through the dispatcher.
                    KeyName = tokenInfo.Label;
                    SlotInfo = slotInfo.Description;

                    using (var session = slot.CreateSession(true))
                    {
                        if (tokenInfo.TokenFlags.LoginRequired)
                        {
                            // With a protected authentication path the PIN is entered on the
                            // reader itself, so a null PIN is passed and the UI is only told to
                            // show a waiting state.
                            if (tokenInfo.TokenFlags.ProtectedAuthenticationPath)
                            {
                                RaiseWaitForSmartCard(true);
                                try
                                {
                                    session.Login(Cku.User, null);
                                }
                                finally
                                {
                                    // A failed login on the reader ends the wait all the same.
                                    RaiseWaitForSmartCardDone();
                                }
                            }
                            else
                            {
                                var e = RaiseSmartCardPinNeeded();
                                // A cancelled PIN prompt ends the refresh with whatever keys were
                                // already listed, which at this point is none.
                                if (e.Cancel) return;
                                session.Login(Cku.User, e.Passphrase.ToInsecureString());
                            }
                        }

                        /* List Public Keys */

                        var pubKeyTemplate = new List<Pkcs11ObjectAttribute>
                        {
                            new Pkcs11ObjectAttribute(Cka.Class, Cko.PublicKey)
                        };

                        foreach (var pubKey in session.FindAllObjects(pubKeyTemplate))
                        {
                            var pubKeyAttributes = session.GetAttributeValue(
                                pubKey,
                                new List<Cka>
                                {
                                    Cka.Id,
                                    Cka.PublicExponent,
                                    Cka.Modulus
                                }
                            );
                            // The attribute list comes back in the order requested: Id,
                            // PublicExponent, Modulus.
                            var id = ByteArrayToHexString((pubKeyAttributes[0].GetValueAsByteArray()));
                            var exponent = (pubKeyAttributes[1].GetValueAsByteArray());
                            var modulus = (pubKeyAttributes[2].GetValueAsByteArray());
                            var rsaParameters = new RSAParameters
                            {
                                Exponent = exponent,
                                Modulus = modulus
                            };
                            var provider = new RSACryptoServiceProvider();
                            provider.ImportParameters(rsaParameters);
                            Logging.Debug("Found PubKey with ID {0}", id);

                            // KeySize is taken from the imported modulus, so a 256-byte modulus
                            // shows as "2048 Bit RSA Public Key".
                            var keyname = string.Format("{0} Bit RSA Public Key", provider.KeySize);
                            Application.Current.Dispatcher.Invoke(() => { Keys.Add(new SmartCardKey(keyname, id, provider, false)); });
                        }

                        /* List Certificates */

                        var certTemplate = new List<Pkcs11ObjectAttribute>
                        {
                            new Pkcs11ObjectAttribute(Cka.Class, Cko.Certificate)
                        };

                        // Attribute order here is Id, Value, Label; Value holds the DER
                        // certificate bytes.
                        foreach (var cert in session.FindAllObjects(certTemplate))
                        {
                            var certAttributes = session.GetAttributeValue(
                                cert,
                                new List<Cka>
                                {
                                    Cka.Id,
                                    Cka.Value,
                                    Cka.Label
                                }
                            );
                            var id = (certAttributes[0].GetValueAsByteArray());
                            var value = certAttributes[1].GetValueAsByteArray();
                            var label = certAttributes[2].GetValueAsString();
                            var certificate = new X509Certificate2(value);

                            /* Make sure there is a private key with the same id */

                            var privKeyTemplate = new List<Pkcs11ObjectAttribute>
                            {
                                new Pkcs11ObjectAttribute(Cka.Id, id),
                                new Pkcs11ObjectAttribute(Cka.Class, Cko.PrivateKey)
                            };
                            var privkey = session.FindAllObjects(privKeyTemplate).FirstOrDefault();
                            if (privkey == null)
                            {
                                Logging.Debug("No Private Key found to certificate");
                                continue;
                            }

                            Logging.Debug("Found Certificate with ID {0}",
                                ByteArrayToHexString(id));

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                Keys.Add(new SmartCardKey(label, ByteArrayToHexString(id),
                                    certificate.PublicKey.Key));
                            });
                        }
                    }
                }
            });
            // A failed refresh (a wrong PIN, the library or the card) is shown, not lost in the
            // task.
            _refreshTask.ContinueWith(t => Logging.Error(t.Exception.GetBaseException(), true), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// The handler fills in Passphrase or sets Cancel on the shared args. With no subscriber,
        /// the args come back with Cancel unset.
        /// </summary>
        private SshCredentialsEventArgs RaiseSmartCardPinNeeded()
        {
            Logging.Debug("RaiseSmartCardPinNeeded");
            var ea = new SshCredentialsEventArgs(null, null);
            var evnt = SmartCardPinNeeded;
            if (null != evnt) evnt(this, ea);
            return ea;
        }

        private void RaiseWaitForSmartCard(bool auth)
        {
            Logging.Debug("RaiseWaitForSmartCard: Auth => {0}", auth);
            var evnt = WaitForSmartCard;
            if (null != evnt) evnt(this, new SshWaitForSmartcardEventArgs(auth));
        }

        private void RaiseWaitForSmartCardDone()
        {
            Logging.Debug("RaiseWaitForSmartCardDone");
            var evnt = WaitForSmartCardDone;
            // The sender passed here is the boxed value true, not this view model.
            if (null != evnt) evnt(true, new SshWaitForSmartcardEventArgs(false));
        }

        /// <summary>
        /// Produces uppercase hex with two digits per byte, e.g. {0x0A, 0xFF} gives "0AFF". An
        /// empty array gives "".
        /// </summary>
        private string ByteArrayToHexString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString().ToUpper();
        }
    }
}
