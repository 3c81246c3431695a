using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ReSI.Models;

namespace ReSI.ViewModels
{
    /// <summary>
    /// The document of one site: its SSH connections and the one selected for the terminal.
    /// </summary>
    public class RendezvousConnectionViewModel : NotifyModel
    {
        private object _selectedConnection;

        public RendezvousConnectionViewModel(RendezvousConnection rendezvousConnection)
        {
            RendezvousConnection = rendezvousConnection;
            SelectedConnection = rendezvousConnection.SshConnections.FirstOrDefault();
            rendezvousConnection.PropertyChanged += RendezvousConnection_PropertyChanged;
        }

        public RendezvousConnection RendezvousConnection { get; }

        public object SelectedConnection
        {
            get => _selectedConnection;
            set => Set(ref _selectedConnection, value, root: true);
        }

        public string Title => RendezvousConnection.Name;

        /// <summary>
        /// The id the document is saved under in the window layout: the site's ID.
        /// </summary>
        public string ContentId => RendezvousConnection.ID.ToString(CultureInfo.InvariantCulture);

        private void RendezvousConnection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RendezvousConnection.Name))
                RaisePropertyChanged(nameof(Title), false);
        }
    }
}
