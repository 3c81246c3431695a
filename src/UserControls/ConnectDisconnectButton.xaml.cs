using System.Windows;
using System.Windows.Controls;
using ReSI.Models;

namespace ReSI.UserControls
{
    /// <summary>
    /// Interaction logic for ConnectDisconnectButton.xaml
    /// </summary>
    public partial class ConnectDisconnectButton : Button
    {

        /// <summary>
        /// Hides Button.Click. Subscribers get the base click re-raised through HandleClick, which
        /// is wired in XAML.
        /// </summary>
        public new event RoutedEventHandler Click;

        private void HandleClick(object sender, RoutedEventArgs e)
        {
            if (Click != null) Click(sender, e);
        }

        public ConnectDisconnectButton()
        {
            InitializeComponent();
        }
    }
}
