using System.Windows;

namespace ReSI.Views
{
    /// <summary>
    /// Asks why a connection is made (for the history) and the options the connection offers.
    /// </summary>
    public partial class AskReasonWindow
    {
        public AskReasonWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => ReasonTextBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
