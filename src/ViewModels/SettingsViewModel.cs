using ReSI.Models;
using ReSI.UserControls.Settings;
using ReSI_Resources.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ReSI.ViewModels
{
    /// <summary>
    /// Builds the fixed list of settings pages and can open on the one named by a tag.
    /// </summary>
    internal class SettingsViewModel : NotifyModel
    {
        private AppSetting _selectedSetting;

        public MainWindowViewModel MainWindowViewModel { get; set; }

        public ObservableCollection<AppSetting> ReSISettings { get; set; }

        private string _filter;
        /// <summary>
        /// The search over the page names; empty lists every page.
        /// </summary>
        public string Filter
        {
            get => _filter;
            set
            {
                Set(ref _filter, value, root: true);
                RaisePropertyChanged(nameof(FilteredSettings), false);
            }
        }

        public IEnumerable<AppSetting> FilteredSettings => ReSISettings.Where(s => string.IsNullOrEmpty(Filter) || s.Name.IndexOf(Filter, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();

        public AppSetting SelectedSetting
        {
            get => _selectedSetting;
            set
            {
                Set(ref _selectedSetting, value);
                // Title is rebuilt after every assignment, so it tracks the page shown, e.g.
                // "Settings: SSH"; a null selection drops the suffix.
                Title = _selectedSetting != null ? string.Format("{0}: {1}", Resources.Settings, _selectedSetting.Name) : Resources.Settings;
            }
        }

        private string _title;
        public string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        public SettingsViewModel(MainWindowViewModel mainWindowViewModel, string tag)
        {
            ReSISettings = new ObservableCollection<AppSetting>();
            MainWindowViewModel = mainWindowViewModel;
            // Every page view and its view model is built up front, whichever page is opened
            // first. An icon key that is not found makes FindResource throw, and a resource that
            // is not a BitmapImage leaves Image null.
            AppSetting appSettingsSetting = new AppSetting()
            {
                Content = new AppSettingsView() { DataContext = MainWindowViewModel },
                Name = Resources.AppSettings,
                Image = Application.Current.FindResource("SettingsIcon") as BitmapImage
            };
            // The SSH name is a literal, so it is the same in every language while the other names
            // come from resources.
            AppSetting sshSetting = new AppSetting()
            {
                Content = new SshSettingsView() { DataContext = new SshSettingsViewModel(MainWindowViewModel) },
                Name = "SSH",
                Image = Application.Current.FindResource("SshIcon") as BitmapImage
            };
            AppSetting pluginSetting = new AppSetting()
            {
                Content = new PluginList() { DataContext = new PluginsViewModel(MainWindowViewModel.Plugins) },
                Name = Resources.Plugins,
                Image = Application.Current.FindResource("PluginIcon") as BitmapImage
            };
            AppSetting smartCardSetting = new AppSetting()
            {
                Content = new SmartCardSettingsView() { DataContext = new SmartCardSettingsViewModel(MainWindowViewModel) },
                Name = Resources.SmartCard,
                Image = Application.Current.FindResource("SmartCardIcon") as BitmapImage
            };
            AppSetting commandsSetting = new AppSetting()
            {
                Content = new CommandList() { DataContext = MainWindowViewModel },
                Name = Resources.Commands,
                Image = Application.Current.FindResource("CommandIcon") as BitmapImage
            };
            AppSetting rolesSetting = new AppSetting()
            {
                Content = new RolesList() { DataContext = MainWindowViewModel },
                Name = Resources.Roles,
                Image = Application.Current.FindResource("UsersIcon") as BitmapImage
            };
            AppSetting aboutSetting = new AppSetting()
            {
                Content = new AboutApp() { DataContext = new AboutViewModel() { Version = MainWindowViewModel.Version, Build = MainWindowViewModel.Build } },
                Name = Resources.About,
                Image = Application.Current.FindResource("AboutIcon") as BitmapImage
            };
            // The order added here is the order the pages are listed in.
            ReSISettings.Add(appSettingsSetting);
            ReSISettings.Add(sshSetting);
            ReSISettings.Add(pluginSetting);
            ReSISettings.Add(smartCardSetting);
            ReSISettings.Add(commandsSetting);
            ReSISettings.Add(rolesSetting);
            ReSISettings.Add(aboutSetting);

            // With no tag, SelectedSetting is never assigned, so Title stays null until a page is
            // picked; an unknown tag instead goes through the setter with null and gives the plain
            // settings title.
            if (tag != null)
            {
                Logging.Debug("Settings Tag: {0}", tag.ToLower());
                // Matching is case-insensitive because the tag is lowered first; "SmartCard" and
                // "smartcard" both select the smart card page. There is no case for the
                // application options page, so a tag for it falls to the default.
                switch (tag.ToLower())
                {
                    case "ssh":
                        SelectedSetting = sshSetting;
                        break;
                    case "plugins":
                        SelectedSetting = pluginSetting;
                        break;
                    case "commands":
                        SelectedSetting = commandsSetting;
                        break;
                    case "smartcard":
                        SelectedSetting = smartCardSetting;
                        break;
                    case "roles":
                        SelectedSetting = rolesSetting;
                        break;
                    case "about":
                        SelectedSetting = aboutSetting;
                        break;
                    default:
                        SelectedSetting = null;
                        break;
                }
            }
        }
    }
}
