using System.Collections.ObjectModel;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// A site as a service box lists it to its operator, with its forwardings.
    /// </summary>
    public class FBZ : NotifyModel
    {
        private string _id;
        private string _name;

        public string ID
        {
            get => _id;
            set => Set(ref _id, value);
        }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public ObservableCollection<SshForwarding> Forwardings { get; } = new ObservableCollection<SshForwarding>();
    }

    /// <summary>
    /// What a service box reports to its operator: the sites behind it.
    /// </summary>
    public class ServiceBox : NotifyModel
    {
        public ObservableCollection<FBZ> Fbzs { get; } = new ObservableCollection<FBZ>();
    }
}
