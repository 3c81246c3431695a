namespace ReSI.Views
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ReSI.Extensions;
    using ReSI.ViewModels;

    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsView"/> class.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Select the first setting once the view finished loading.
        /// </summary>
        /// <param name="sender">The <see cref="object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void SettingsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var view = this.DataContext as SettingsViewModel;
            if (view == null)
            {
                return;
            }

            // A setting is picked only when none is selected yet, so a selection made before
            // loading is kept. An empty list leaves the selection null.
            if (view.SelectedSetting == null && view.ReSISettings.Any())
            {
                view.SelectedSetting = view.ReSISettings.FirstOrDefault();
            }
        }

        /// <summary>
        /// Handler for the close button
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Handler for the search command
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Excutedroutedeventargs</param>
        private void Search_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // "SearchTextbox" must match the text box's name in the XAML. If no child is found,
            // the search command does nothing.
            var tb = UIHelper.FindChild<TextBox>(this, "SearchTextbox");

            // Set focus on the search textbox
            if (tb != null)
            {
                tb.Focus();
            }
        }
    }
}
