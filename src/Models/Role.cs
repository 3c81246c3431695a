using System.Collections.ObjectModel;
using System.Xml.Serialization;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// A login on the rendezvous boxes: a maintainer reaches sites, an operator a service box. The
    /// key, the sign-in options and the remembered recording approvals belong to both.
    /// </summary>
    [XmlInclude(typeof(Maintainer))]
    [XmlInclude(typeof(Operator))]
    public class Role : NotifyModel
    {
        private int _id;
        private string _name;
        private string _loginname;
        private SshPrivateKey _privateKey;
        private bool _isLdap;
        private bool _useSmartCard;
        private bool _stopOnSmartcardRemove;
        private string _oidcAuthEndpoint;
        private string _oidcClientId;

        public Role()
        {
            PrivateKey = new SshPrivateKey();
            RememberedRecordingFbzList = new ObservableCollection<RememberedFbz>();
            RememberedRecordingFbzList.CollectionChanged += UpdateListEvents<RememberedFbz>;
        }

        public string Type { get; set; }

        public int ID
        {
            get => _id;
            set => Set(ref _id, value);
        }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public string Loginname
        {
            get => _loginname;
            set => Set(ref _loginname, value);
        }

        /// <summary>
        /// Never null, so the password change can re-encrypt every role's key.
        /// </summary>
        public SshPrivateKey PrivateKey
        {
            get => _privateKey;
            set
            {
                if (_privateKey != null)
                    _privateKey.ObjectChanged -= RaiseObjectChanged;
                Set(ref _privateKey, value ?? new SshPrivateKey());
                _privateKey.ObjectChanged += RaiseObjectChanged;
            }
        }

        public bool IsLdap
        {
            get => _isLdap;
            set => Set(ref _isLdap, value);
        }

        /// <summary>
        /// The login is signed with the key on a smart card instead of PrivateKey.
        /// </summary>
        public bool UseSmartCard
        {
            get => _useSmartCard;
            set => Set(ref _useSmartCard, value);
        }

        public bool StopOnSmartcardRemove
        {
            get => _stopOnSmartcardRemove;
            set => Set(ref _stopOnSmartcardRemove, value);
        }

        public string OidcAuthEndpoint
        {
            get => _oidcAuthEndpoint;
            set
            {
                Set(ref _oidcAuthEndpoint, value);
                RaisePropertyChanged(nameof(IsOidc), false);
            }
        }

        public string OidcClientId
        {
            get => _oidcClientId;
            set => Set(ref _oidcClientId, value);
        }

        /// <summary>
        /// The password of an OIDC role is the token its provider hands out.
        /// </summary>
        [XmlIgnore]
        public bool IsOidc => !string.IsNullOrEmpty(OidcAuthEndpoint);

        /// <summary>
        /// Recording approvals the user asked to remember, per site and forwarding.
        /// </summary>
        public ObservableCollection<RememberedFbz> RememberedRecordingFbzList { get; set; }
    }
}
