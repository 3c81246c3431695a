using System.Collections.ObjectModel;
using ReSI.Models;
using ReSI.Plugins;

namespace ReSI.ViewModels
{
    /// <summary>
    /// The plugins page of the settings.
    /// </summary>
    public class PluginsViewModel : NotifyModel
    {
        private Plugin _selectedPlugin;

        public PluginsViewModel(ObservableCollection<Plugin> plugins)
        {
            Plugins = plugins;
        }

        public ObservableCollection<Plugin> Plugins { get; }

        public Plugin SelectedPlugin
        {
            get => _selectedPlugin;
            set => Set(ref _selectedPlugin, value, root: true);
        }
    }
}
