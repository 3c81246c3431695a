using System;
using System.Threading.Tasks;
using System.Windows;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;

namespace ReSI.Views
{
    /// <summary>
    /// The document of a site: its SSH connections, each connected or disconnected by its button,
    /// and their forwardings, each opened with its command or, while recorded, the live view.
    /// </summary>
    public partial class RendezvousConnectionView
    {
        public RendezvousConnectionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With history on, the reason for the connection is asked first; the connection is then
        /// made off the UI thread with the site's role.
        /// </summary>
        private void StartStopButton_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is SshConnection connection) || !(DataContext is RendezvousConnectionViewModel document))
                return;

            if (connection.IsConnected || connection.IsConnecting)
            {
                Task.Run(() => connection.Stop());
                return;
            }

            var rendezvousConnection = document.RendezvousConnection;
            var reason = string.Empty;
            if (Window.GetWindow(this)?.DataContext is MainWindowViewModel main && main.ActivateHistory)
            {
                var ask = new AskReasonViewModel { Title = rendezvousConnection.Name, AskReason = true };
                if (new AskReasonWindow { Owner = Window.GetWindow(this), DataContext = ask }.ShowDialog() != true)
                    return;
                reason = ask.Reason;
            }

            connection.Start(rendezvousConnection.Role, rendezvousConnection, reason);
        }

        /// <summary>
        /// A recorded forwarding opens the live view, after the recording is approved; any other
        /// starts its command.
        /// </summary>
        private void ConnectDisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is SshForwarding forwarding) || !(DataContext is RendezvousConnectionViewModel document))
                return;

            if (forwarding.Recording == true)
            {
                var connection = ConnectionOf(document, forwarding);
                var isOperator = document.RendezvousConnection.IsServiceBox;
                Task.Run(() => forwarding.StartVncWindow(isOperator, connection));
                return;
            }

            forwarding.Command?.Start(forwarding);
        }

        private static SshConnection ConnectionOf(RendezvousConnectionViewModel document, SshForwarding forwarding)
        {
            foreach (var connection in document.RendezvousConnection.SshConnections)
            {
                if (connection.Forwardings.Contains(forwarding))
                    return connection;
            }

            throw new InvalidOperationException("Forwarding without connection");
        }
    }
}
