/*
 * Holds one user's connection state, role and access data as bindable properties, each setter
 * going through Set for change notification. IsConnected starts as null, a third state until
 * something sets true or false.
 */
namespace ReSI.Models
{
    public class Fuser : NotifyModel
    {
        private bool? _isConnected = null;
        private Maintainer _maintainer;
        private string _access;
        private string _centerid;

        public bool? IsConnected
        {
            set => Set(ref _isConnected, value);
            get => _isConnected;
        }

        public Maintainer Maintainer
        {
            get => _maintainer;
            set => Set(ref _maintainer, value);
        }

        public string Access
        {
            get => _access;
            set => Set(ref _access, value);
        }

        public string CenterID
        {
            get => _centerid;
            set => Set(ref _centerid, value);
        }
    }
}
