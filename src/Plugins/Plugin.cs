using ReSI.Models;

namespace ReSI.Plugins
{
    /// <summary>
    /// A plugin found in the plugin folder: commands to start on forwardings, or a theme.
    /// </summary>
    public class Plugin : NotifyModel
    {
        private string _name;
        private string _version;
        private PluginType _pluginType;
        private string _folder;
        private bool _isInstalled;

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public string Version
        {
            get => _version;
            set => Set(ref _version, value);
        }

        public PluginType PluginType
        {
            get => _pluginType;
            set => Set(ref _pluginType, value);
        }

        public string Folder
        {
            get => _folder;
            set => Set(ref _folder, value);
        }

        public bool IsInstalled
        {
            get => _isInstalled;
            set => Set(ref _isInstalled, value);
        }
    }
}
