using System.Windows;
using ReSI.Plugins;
using ReSI.ViewModels;
using ReSI.Views;

namespace ReSI.UserControls.Settings
{
    public partial class PluginList
    {
        public PluginList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The selected plugin is removed in the installer window, which stays until it is done.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is PluginsViewModel viewModel) || viewModel.SelectedPlugin == null)
                return;

            new PluginInstallerDeinstallerWindow
            {
                Owner = Window.GetWindow(this),
                DataContext = new PluginInstallerDeinstallerViewModel(new PluginDeinstaller(viewModel.SelectedPlugin))
            }.ShowDialog();
        }
    }
}
