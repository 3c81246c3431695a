/*
 * Bindable view state for a list of maintainers connected to one FBZ, made up of the FBZ itself, a
 * filter string and a title.
 */
using System.Windows;
using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    internal class ConnectedMaintainersViewModel : NotifyModel
    {
        private FBZ _fbz;
        private string _title;
        private string _filter;

        public ConnectedMaintainersViewModel(FBZ fbz)
        {
            Fbz = fbz;
            // The title comes from a localized format string, with the FBZ name as argument {0}.
            Title = string.Format(ReSI_Resources.Properties.Resources.ConnectedMaintainersTitle, fbz.Name);
        }

        public FBZ Fbz
        {
            get { return _fbz; }
            set { Set(ref _fbz, value); }
        }

        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }

        public string Filter
        {
            get { return _filter; }
            set { Set(ref _filter, value); }
        }
    }
}
