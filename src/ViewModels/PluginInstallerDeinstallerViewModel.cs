using ReSI.Models;
using ReSI.Plugins;

namespace ReSI.ViewModels
{
    /// <summary>
    /// Runs a plugin removal and shows how it went. A removal cannot be cancelled once started.
    /// </summary>
    public class PluginInstallerDeinstallerViewModel : NotifyModel
    {
        private bool _isDone;
        private string _text;

        public PluginInstallerDeinstallerViewModel(PluginDeinstaller deinstaller)
        {
            Title = deinstaller.Name;
            Text = ReSI_Resources.Properties.Resources.Working;
            deinstaller.DeinstallDone += (s, e) => IsDone = true;
            deinstaller.ErrorOccured += (s, e) => Text = e.Exception.Message;
            deinstaller.Start();
        }

        public string Title { get; }

        public string Text
        {
            get => _text;
            set => Set(ref _text, value, root: true);
        }

        public bool CanCancel => false;

        public bool IsDone
        {
            get => _isDone;
            set
            {
                Set(ref _isDone, value, root: true);
                if (value && Text == ReSI_Resources.Properties.Resources.Working)
                    Text = string.Empty;
            }
        }

        /// <summary>
        /// Nothing is left to cancel once the removal ran.
        /// </summary>
        public void Cancel()
        {
        }
    }
}
