using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// A site: the SSH connections to its rendezvous box and the role that connects. A site with an
    /// operator is a service box. The roles are saved by their IDs and resolved after loading.
    /// </summary>
    public class RendezvousConnection : NotifyModel, IDisposable
    {
        private int _id;
        private string _name;
        private string _centerId;
        private int? _maintainerId;
        private int? _operatorId;
        private Maintainer _maintainer;
        private Role _operator;

        public RendezvousConnection()
        {
            SshConnections = new ObservableCollection<SshConnection>();
            SshConnections.CollectionChanged += SshConnections_CollectionChanged;
        }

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

        /// <summary>
        /// The site's ID on the rendezvous box.
        /// </summary>
        public string CenterID
        {
            get => _centerId;
            set => Set(ref _centerId, value);
        }

        public int? MaintainerId
        {
            get => _maintainerId;
            set => Set(ref _maintainerId, value);
        }

        public int? OperatorId
        {
            get => _operatorId;
            set => Set(ref _operatorId, value);
        }

        [XmlIgnore]
        public Maintainer Maintainer
        {
            get => _maintainer;
            set
            {
                Set(ref _maintainer, value);
                MaintainerId = value?.ID;
            }
        }

        /// <summary>
        /// The operator of a service box; typed as its Role, as the config export takes whichever
        /// role the site has.
        /// </summary>
        [XmlIgnore]
        public Role Operator
        {
            get => _operator;
            set
            {
                Set(ref _operator, value);
                OperatorId = value?.ID;
                RaisePropertyChanged(nameof(IsServiceBox), false);
            }
        }

        public ObservableCollection<SshConnection> SshConnections { get; set; }

        [XmlIgnore]
        public bool IsServiceBox => OperatorId.HasValue;

        [XmlIgnore]
        public bool IsConnected => SshConnections.Any(s => s.IsConnected);

        [XmlIgnore]
        public bool IsConnecting => SshConnections.Any(s => s.IsConnecting);

        /// <summary>
        /// The role a connection of this site signs in with.
        /// </summary>
        [XmlIgnore]
        public Role Role => Operator ?? Maintainer;

        public void Dispose()
        {
            SshConnections.CollectionChanged -= SshConnections_CollectionChanged;
            foreach (var sshConnection in SshConnections)
            {
                sshConnection.PropertyChanged -= SshConnection_PropertyChanged;
                sshConnection.ObjectChanged -= RaiseObjectChanged;
            }
        }

        /// <summary>
        /// Connections added here get this site as their parent, pass their changes on and report
        /// their connection state as the site's.
        /// </summary>
        private void SshConnections_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (SshConnection sshConnection in e.OldItems ?? new SshConnection[0])
            {
                sshConnection.PropertyChanged -= SshConnection_PropertyChanged;
            }

            foreach (SshConnection sshConnection in e.NewItems ?? new SshConnection[0])
            {
                sshConnection.ParentConnection = this;
                sshConnection.PropertyChanged -= SshConnection_PropertyChanged;
                sshConnection.PropertyChanged += SshConnection_PropertyChanged;
            }

            UpdateListEvents<SshConnection>(sender, e);
        }

        private void SshConnection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SshConnection.IsConnected) || e.PropertyName == nameof(SshConnection.IsConnecting))
                RaisePropertyChanged(e.PropertyName, false);
        }
    }
}
