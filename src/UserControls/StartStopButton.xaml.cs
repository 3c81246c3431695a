/*
 * A button that re-raises clicks through its own Click event, which hides the inherited one.
 */
using System.Windows;
using System.Windows.Controls;

namespace ReSI.UserControls
{
    /// <summary>
    /// Interaction logic for StartStopButton.xaml
    /// </summary>
    public partial class StartStopButton : Button
    {

        public StartStopButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only code referring to this type subscribes here; a Button reference still reaches the
        /// inherited event.
        /// </summary>
        public new event RoutedEventHandler Click;

        private void HandleClick(object sender, RoutedEventArgs e)
        {
            // Does nothing without subscribers.
            Click?.Invoke(sender, e);
        }
    }
}
