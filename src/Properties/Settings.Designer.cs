//------------------------------------------------------------------------------
// The program's user settings, as described in Settings.settings.
//------------------------------------------------------------------------------

namespace ReSI.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default => defaultInstance;

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ActivateHistory
        {
            get => ((bool)(this["ActivateHistory"]));
            set => this["ActivateHistory"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AssociateFileExtension
        {
            get => ((bool)(this["AssociateFileExtension"]));
            set => this["AssociateFileExtension"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutoCheckForUpdates
        {
            get => ((bool)(this["AutoCheckForUpdates"]));
            set => this["AutoCheckForUpdates"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ConfigPassword
        {
            get => ((string)(this["ConfigPassword"]));
            set => this["ConfigPassword"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int GuiMaxLogEntries
        {
            get => ((int)(this["GuiMaxLogEntries"]));
            set => this["GuiMaxLogEntries"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("700")]
        public double Height
        {
            get => ((double)(this["Height"]));
            set => this["Height"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string IconSet
        {
            get => ((string)(this["IconSet"]));
            set => this["IconSet"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int LiveViewCommandId
        {
            get => ((int)(this["LiveViewCommandId"]));
            set => this["LiveViewCommandId"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LiveViewCommandPluginName
        {
            get => ((string)(this["LiveViewCommandPluginName"]));
            set => this["LiveViewCommandPluginName"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Info")]
        public string LogLevel
        {
            get => ((string)(this["LogLevel"]));
            set => this["LogLevel"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MappingInterface
        {
            get => ((string)(this["MappingInterface"]));
            set => this["MappingInterface"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Info")]
        public string MinLogLevel
        {
            get => ((string)(this["MinLogLevel"]));
            set => this["MinLogLevel"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MultiuserPortSeparation
        {
            get => ((bool)(this["MultiuserPortSeparation"]));
            set => this["MultiuserPortSeparation"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Pkcs11ApiDll
        {
            get => ((string)(this["Pkcs11ApiDll"]));
            set => this["Pkcs11ApiDll"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int SshCommandTimeout
        {
            get => ((int)(this["SshCommandTimeout"]));
            set => this["SshCommandTimeout"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SshDebug
        {
            get => ((bool)(this["SshDebug"]));
            set => this["SshDebug"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Default")]
        public string Theme
        {
            get => ((string)(this["Theme"]));
            set => this["Theme"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpdateServerUrl
        {
            get => ((string)(this["UpdateServerUrl"]));
            set => this["UpdateServerUrl"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeRequired
        {
            get => ((bool)(this["UpgradeRequired"]));
            set => this["UpgradeRequired"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseOwnVnc
        {
            get => ((bool)(this["UseOwnVnc"]));
            set => this["UseOwnVnc"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1100")]
        public double Width
        {
            get => ((double)(this["Width"]));
            set => this["Width"] = value;
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Normal")]
        public string WindowState
        {
            get => ((string)(this["WindowState"]));
            set => this["WindowState"] = value;
        }
    }
}
