/*
 * Starts the WPF client as a single instance, or runs a console-only mode that installs a loopback
 * network adapter and exits. The App constructor hooks embedded-assembly resolution and the
 * exception handlers before Startup fires. OnStartup turns the command line into process
 * environment variables that AppEnvironment reads back, applies the UI language, and then checks,
 * upgrades and saves the per-user settings. When the settings cannot be read, OnStartup deletes
 * them and shuts the app down. A later launch passes its arguments to
 * SignalExternalCommandLineArgs, which raises the main window and queues a file import or a login
 * callback on the dispatcher. AuthentiCode checks a file's signature through WinVerifyTrust.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Shell;
using ReSI.Configurators;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using ReSI.Views;
using Renci.SshNet;
using WPFLocalizeExtension.Providers;
using Color = System.Windows.Media.Color;
using Logging = ReSI.Models.Logging;
using MessageBox = System.Windows.MessageBox;
using Settings = ReSI.Properties.Settings;
using ReSI_Resources.Properties;
using TaskDialogInterop;
using WPFLocalizeExtension.Engine;

namespace ReSI
{
    /// <summary>
    /// Keeps the run-mode flags as process environment variables holding the strings "True" or
    /// "False", so every part of the process reads the same values through these getters.
    /// </summary>
    internal class AppEnvironment
    {
        public static void SetUSB(bool value) {
            // bool.ToString gives "True" or "False", which bool.TryParse in the getters reads back
            // without regard to case.
            Environment.SetEnvironmentVariable("RESI_USB", value.ToString());
        }

        public static void SetReadonly(bool value) {
            Environment.SetEnvironmentVariable("RESI_READONLY", value.ToString());
        }

        public static void SetTest(bool value) {
            Environment.SetEnvironmentVariable("RESI_TEST", value.ToString());
        }

        public static void SetDebug(bool value) {
            Environment.SetEnvironmentVariable("RESI_DEBUG", value.ToString());
        }

        public static bool IsUsb() {
            // If the variable is unset or cannot be parsed, TryParse fails and leaves usb false,
            // so each flag defaults to off.
            bool.TryParse(Environment.GetEnvironmentVariable("RESI_USB"), out bool usb);
            return usb;
        }

        public static bool IsReadOnly() {
            bool.TryParse(Environment.GetEnvironmentVariable("RESI_READONLY"), out bool readonly_);
            return readonly_;
        }

        public static bool IsTest() {
            // An attached debugger always means test mode, whatever RESI_TEST holds; the variable
            // is read only when no debugger is attached, so /n cannot turn test mode off under a
            // debugger.
            bool test = Debugger.IsAttached;
            if (!test) {
                bool.TryParse(Environment.GetEnvironmentVariable("RESI_TEST"), out test);
            }

            return test;
        }

        public static bool IsDebug() {
            bool.TryParse(Environment.GetEnvironmentVariable("RESI_DEBUG"), out bool debug);
            return debug;
        }
    }

    public partial class App : ISingleInstanceApp
    {
        /// <summary>
        /// Pack-URI prefix for resources in this assembly; for an assembly named ReSI it gives
        /// "/ReSI;component/".
        /// </summary>
        public static string Component => "/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/";

        public SplashScreen SplashScreen { get; private set; }

        /// <summary>
        /// Key given to SingleInstance, so a second launch finds the running instance and hands its
        /// arguments over instead of starting another App.
        /// </summary>
        private const string Unique = "RemoteSecureIntegration";
        /// <summary>
        /// Name of the boolean setting that DoUpgrade reads to decide whether settings from an
        /// earlier version still need migrating.
        /// </summary>
        private const string UpgradeFlag = "UpgradeRequired";

        /// <summary>
        /// Shown by PrintUsage for /h or /?. ParseArgs matches each switch exactly, so case
        /// matters.
        /// </summary>
        private const string Usage = @"
    /install-loopback   : install Loopback Device if missing (needs admin)
    /d                  : de-DE Language
    /e                  : en-US Language
    /t                  : Test Environment
    /p                  : Portable Environment
    /r                  : Read-Only Environment
    /n                  : Normal Environment (Ignores Test and USB)
    /v                  : Log with Debug loglevel
    /? | /h             : Show Usage
    filepath            : ReSI-Config from evvolio to import
";

        [STAThread]
        public static void Main() {
            // Every command-line argument is checked here, before single-instance setup or WPF, so
            // this mode never shows the UI; each way out of it ends the process.
            if (Environment.GetCommandLineArgs().Any(a => a == "/install-loopback")) {
                try {
                    ConsoleManager.Show();

                    if (!Devcon.IsAdministrator())
                        throw new Exception("Unable to install driver without admin privileges.");

                    // If a loopback interface already exists, the process exits with 0 and no
                    // driver is touched.
                    var loopback = SshMappingInterface.GetLoopbackInterface();
                    if (loopback != null) {
                        Console.WriteLine("Loopback Interface is already installed: " + loopback.Description);
                        Environment.Exit(0);
                    }

                    // Installs from the Windows inf folder with hardware id "*MSLOOP". A false
                    // result becomes a Win32Exception built from the last Win32 error, so its
                    // message reaches the catch below.
                    if (!Devcon.InstallDriver(Path.Combine(Environment.GetEnvironmentVariable("windir"), "inf", "netloop.inf"), "*MSLOOP"))
                        throw new Win32Exception(Marshal.GetLastWin32Error());

                    Environment.Exit(0);
                }
                catch (Exception e) {
                    Console.WriteLine("\nFailed to install Loopback Adapter");
                    Console.WriteLine(e.Message);
                    Console.WriteLine("\nPress <Enter> to close...");
                    Console.ReadLine();
                    // Exits with 1 only after Enter is pressed, so the error stays readable in the
                    // console.
                    Environment.Exit(1);
                }
            }

            // Only the first instance builds and runs the App. A later instance returns here
            // without UI, and its arguments reach the first through SignalExternalCommandLineArgs.
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique)) {
                var application = new App();
                application.InitializeComponent();
                application.Run();
                // Runs after Run returns, once the application has shut down.
                SingleInstance<App>.Cleanup();
            }
        }

        /// <summary>
        /// Starts as the thread's UI culture; ParseArgs may replace it with de-DE or en-US before
        /// OnStartup applies it.
        /// </summary>
        private CultureInfo Language = Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// The handlers are attached in the constructor, before Main calls InitializeComponent and
        /// Run, so embedded assemblies resolve and crashes are reported from the start.
        /// </summary>
        public App() {
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            Dispatcher.CurrentDispatcher.UnhandledException += CurrentDispatcherOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;

            Startup += OnStartup;
            Exit += OnExit;
        }

        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) {
            // Marks unobserved task exceptions as observed so the runtime does not escalate them;
            // they are not logged here.
            e.SetObserved();
        }

        /// <summary>
        /// The exception is shown and marked handled, then the process ends with code 1, so the app
        /// never continues after a UI-thread exception.
        /// </summary>
        private void CurrentDispatcherOnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            UnhandledException(e.Exception);
            e.Handled = true;
            Environment.Exit(1);
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            var ex = (Exception) e.ExceptionObject;
            UnhandledException(ex);
            // Logs whether the runtime was already terminating; the process exits with 1 either
            // way.
            Models.Logging.Debug("Exception Is Terminating: {0} ({1})", ex.Message, e.IsTerminating);
            Environment.Exit(1);
        }

        /// <summary>
        /// Shared by both crash handlers. It closes the splash with a 500 ms fade so it cannot
        /// cover the dialog, logs the error, and shows a modal dialog with the message and an
        /// expandable stack trace.
        /// </summary>
        private void UnhandledException(Exception exception) {
            SplashScreen?.Close(TimeSpan.FromMilliseconds(500));

            Logging.Error(ReSI_Resources.Properties.Resources.UnhandledException, exception, false);
            var dialog = new TaskDialogOptions {
                Title = ReSI_Resources.Properties.Resources.UnhandledException,
                MainInstruction = ReSI_Resources.Properties.Resources.ErrorOccured,
            };
            // For a null exception the dialog shows only its title and main instruction.
            if (exception != null) {
                dialog.Content = exception.Message;
                dialog.ExpandedInfo = exception.StackTrace;
            }

            dialog.AllowDialogCancellation = true;
            dialog.ExpandToFooter = true;
            dialog.CustomButtons = new[] {ReSI_Resources.Properties.Resources._OK};
            dialog.MainIcon = VistaTaskDialogIcon.Error;
            TaskDialog.Show(dialog);
        }

        /// <summary>
        /// Loads assemblies embedded as manifest resources whose names equal the DLL file name.
        /// Returning null lets the runtime go on with its normal failure.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs e) {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            var assemblyName = new AssemblyName(e.Name);
            // A neutral request for Foo gives "Foo.dll"; a satellite request for Foo with culture
            // de gives "de\Foo.dll".
            var dllName = string.IsNullOrEmpty(assemblyName.CultureName) ? assemblyName.Name + ".dll" : assemblyName.CultureName + "\\" + assemblyName.Name + ".dll";

            var resourceName = thisAssembly.GetManifestResourceNames().Where(s => s.Equals(dllName));

            var resources = resourceName as string[] ?? resourceName.ToArray();

            // When no resource matches a culture-specific name, the neutral "Foo.dll" is tried
            // instead.
            if (!resources.Any() && !string.IsNullOrEmpty(assemblyName.CultureName)) {
                dllName = assemblyName.Name + ".dll";
                resourceName = thisAssembly.GetManifestResourceNames().Where(s => s.Equals(dllName));
                resources = resourceName as string[] ?? resourceName.ToArray();
            }

            if (!resources.Any()) {
                return null;
            }

            string fullResourceName = resources.First();

            using (Stream stream = thisAssembly.GetManifestResourceStream(fullResourceName)) {
                if (stream == null) {
                    return null;
                }

                // The whole resource is read into memory and loaded from the bytes, not from a
                // file path.
                var assemblyData = new byte[stream.Length];
                try {
                    stream.Read(assemblyData, 0, assemblyData.Length);

                    return Assembly.Load(assemblyData);
                }
                catch (Exception exception) {
                    // A load failure shows its stack trace in a message box and falls through to
                    // return null.
                    MessageBox.Show(exception.StackTrace,exception.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// The order matters: ParseArgs must set the language and environment flags before
        /// localization and the log level are applied, and the settings are checked last while the
        /// splash is still shown.
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs startupEventArgs) {
            SplashScreen = new SplashScreen("../Images/resi_loading.png");
            SplashScreen.Show(false, false);

            // ParseArgs may end the process here, after showing the usage text.
            ParseArgs(startupEventArgs.Args);

            if (AppEnvironment.IsDebug()) {
                Logging.SetLogLevel(LoggingSeverity.Debug.ToString());
            }

            // Sets the default Language for every FrameworkElement from the chosen culture, so WPF
            // formats numbers and dates to match.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(Language.IetfLanguageTag)));
            // Sets the localization culture; SearchCultures limits resx lookups to de-de and en.
            LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo(Language.ToString());
            ((ResxLocalizationProvider) LocalizeDictionary.Instance.DefaultProvider).SearchCultures = new List<CultureInfo> {
                                                                                                                CultureInfo.GetCultureInfo("de-de"), CultureInfo.GetCultureInfo("en")
                                                                                                            };

            Logging.Info("App Starting...");
            Logging.Info("OnStartup Args: {0}", string.Join(" ,", startupEventArgs.Args));
            Logging.Info("Using Language: " + LocalizeDictionary.Instance.Culture);
            Logging.Info("Windows-Version: {0} ({1}) ", Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem ? "x64" : "x86");
            Logging.Info(".NET-Version: {0}", Environment.Version);
            Logging.Info("Framework: {0}", RuntimeInformation.FrameworkDescription);
            Logging.Info("Component-Path: {0}", Component);

            // Registered here and removed again in OnExit.
            SshOpenIdAuth.InstallCallbackUri();

            SshNetLoggingConfiguration.InitializeLogging(new SshNetLoggerFactory());

            // Path of a user.config placed next to the executable, used below as the seed for the
            // per-user settings.
            var installerUserConfig = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "user.config");
            var forceUpgrade = false;

            // A user.config placed next to the executable by the installer becomes the per-user
            // file while there is none yet, and forceUpgrade makes DoUpgrade migrate it even when
            // the UpgradeRequired flag is already false. A per-user file saved since is kept.
            var current = File.Exists(installerUserConfig) ? ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal) : null;
            // The configuration object is used only to learn where the per-user file lives. Its
            // folder may not exist before the first save, so it is created first.
            if (current != null && !File.Exists(current.FilePath)) {
                Logging.Debug("Putting user.config in Place: {0}", current.FilePath);
                var dir = Path.GetDirectoryName(current.FilePath);
                if (!Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }

                File.Copy(installerUserConfig, current.FilePath, true);
                forceUpgrade = true;
            }

            try {
                Logging.Debug("checking user.config...");
                // Reload rereads the file from disk. Reading each property back forces the
                // settings provider to parse it, so a broken user.config throws
                // ConfigurationErrorsException inside this try.
                Settings.Default.Reload();
                // need to call property Settings to get that damn Exception
                Settings.Default.AssociateFileExtension = Settings.Default.AssociateFileExtension;
                Settings.Default.ActivateHistory = Settings.Default.ActivateHistory;
                Settings.Default.ConfigPassword = Settings.Default.ConfigPassword;
                Settings.Default.GuiMaxLogEntries = Settings.Default.GuiMaxLogEntries;
                Settings.Default.Height = Settings.Default.Height;
                Settings.Default.IconSet = Settings.Default.IconSet;
                Settings.Default.LiveViewCommandId = Settings.Default.LiveViewCommandId;
                Settings.Default.LiveViewCommandPluginName = Settings.Default.LiveViewCommandPluginName;
                Settings.Default.LogLevel = Settings.Default.LogLevel;
                Settings.Default.MinLogLevel = Settings.Default.MinLogLevel;
                Settings.Default.SshDebug = Settings.Default.SshDebug;
                Settings.Default.MultiuserPortSeparation = Settings.Default.MultiuserPortSeparation;
                Settings.Default.Theme = Settings.Default.Theme;
                Settings.Default.UseOwnVnc = Settings.Default.UseOwnVnc;
                Settings.Default.Width = Settings.Default.Width;
                Settings.Default.WindowState = Settings.Default.WindowState;
                Settings.Default.Pkcs11ApiDll = Settings.Default.Pkcs11ApiDll;
                Settings.Default.AutoCheckForUpdates = Settings.Default.AutoCheckForUpdates;
                // DoUpgrade runs only once every property has been read without error, and Save
                // then writes the whole set.
                DoUpgrade(Settings.Default, forceUpgrade);
                Settings.Default.Save();
                Logging.Debug("user.config OK");
            }
            catch (ConfigurationErrorsException ex) {
                Logging.Error("Recreating user.config", ex, true);
                // The inner exception names the broken file. That file and the installer's copy
                // are both deleted, so the next start uses defaults instead of seeding from the
                // same file again.
                string filename = ((ConfigurationErrorsException)ex.InnerException).Filename;
                Logging.Debug("Removing invalid config: {0}", filename);
                File.Delete(filename);
                if (File.Exists(installerUserConfig)) {
                    File.Delete(installerUserConfig);
                }

                Logging.Error(ReSI_Resources.Properties.Resources.InvalidUserConfig, false);
                TaskDialog.Show(new TaskDialogOptions {
                    Title = ReSI_Resources.Properties.Resources.InvalidUserConfig,
                    MainInstruction = ReSI_Resources.Properties.Resources.ErrorOccured,
                    Content = ReSI_Resources.Properties.Resources.RestoringDefaultUserConfig,
                    AllowDialogCancellation = true,
                    ExpandToFooter = true,
                    CustomButtons = new[] {ReSI_Resources.Properties.Resources._OK},
                    MainIcon = VistaTaskDialogIcon.Error
                });
                // The app shuts down with code 1 after the dialog closes; the finally block still
                // closes the splash.
                Current.Shutdown(1);

                return;
            }
            finally {
                // Runs on success and on failure. Clearing the property keeps UnhandledException
                // from closing the splash a second time.
                SplashScreen.Close(TimeSpan.FromMilliseconds(500));
                SplashScreen = null;
            }
        }

        private void OnExit(object sender, ExitEventArgs e) {
            // Undoes the InstallCallbackUri call made in OnStartup.
            SshOpenIdAuth.RemoveCallbackUri();
        }

        /// <summary>
        /// Called in the first instance with a later launch's arguments. args[0] is the executable
        /// path, so args[1] is the first real argument. The method returns true on every path.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args) {
            Logging.Debug("SignalExternalCommandLineArgs: " + string.Join(", ", args));

            MainWindow.Activate();
            // Setting Topmost on and then off brings the window to the front without leaving it
            // pinned above others.
            MainWindow.Topmost = true;
            MainWindow.Topmost = false;
            MainWindow.Focus();
            if (MainWindow.WindowState == WindowState.Minimized) {
                MainWindow.WindowState = WindowState.Normal;
            }

            // With only the executable path, the window is raised and nothing else happens.
            if (args.Count <= 1) {
                return true;
            }

            // Only args[1] is used here, while ParseArgs uses the last argument. For "ReSI.exe /d
            // conf.resi", args[1] is "/d", which is neither a file nor a callback, so an error is
            // logged.
            string filename = args[1];
            if (File.Exists(filename)) {
                Logging.Info("Attempting to import " + filename);

                // BeginInvoke queues the import on the UI thread at Normal priority, so this
                // method returns without waiting for it.
                Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                    () => {
                        var viewModel = (MainWindowViewModel) Current.MainWindow.DataContext;
                        ((MainWindow) MainWindow).Import(viewModel, filename);
                    }));
            }
            else if (filename.StartsWith(SshOpenIdAuth.CallbackUri)) {
                Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                    () => {
                        var viewModel = (MainWindowViewModel) Current.MainWindow.DataContext;
                        // The callback is dropped when the window has no view model or only a
                        // dummy one.
                        if (viewModel == null || viewModel.IsDummy) {
                            return;
                        }
                        SshOpenIdAuth.HandleCallback(filename);
                    }));
            }
            else {
                Logging.Error("File does not exist: " + filename, true);
            }

            return true;
        }

        /// <summary>
        /// Migrates settings from the previous version when the flag is true or an upgrade is
        /// forced, then clears the flag and saves, so later starts skip this. If the flag setting
        /// does not exist, the error is logged instead of thrown.
        /// </summary>
        public static void DoUpgrade(ApplicationSettingsBase settings, bool forceupgrade) {
            try {
                if (!(bool)settings[UpgradeFlag] && !forceupgrade)
                    return;
                settings.Upgrade();
                settings[UpgradeFlag] = false;
                settings.Save();
            }
            catch (SettingsPropertyNotFoundException ex) {
                Logging.Error(ex, true);
            }
        }

        /// <summary>
        /// The switches are checked in a fixed order, so later ones win. /n undoes the USB flag
        /// from /p but keeps read-only, and /d with /e gives en-US because /e is checked last.
        /// </summary>
        private void ParseArgs(string[] args) {
            var execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // The usage dialog is modal, and the process exits with code 2 once it is closed.
            if (args.Any(a => a == "/h" || a == "/?")) {
                PrintUsage();
                Environment.Exit(2);
            }

            // Portable mode starts for /p, for the XML config file next to the executable, or when
            // running from a removable drive, and it always turns read-only on as well.
            if (args.Any(a => a == "/p") || File.Exists(Path.Combine(execPath, XmlConfigurator.ConfigfileName)) || DriveIsUsb()) {
                AppEnvironment.SetUSB(true);
                AppEnvironment.SetReadonly(true);
            }

            if (args.Any(a => a == "/t")) {
                AppEnvironment.SetTest(true);
            }

            if (args.Any(a => a == "/r")) {
                AppEnvironment.SetReadonly(true);
            }

            // /n clears the USB and test flags but not read-only, so a portable start stays
            // read-only.
            if (args.Any(a => a == "/n")) {
                AppEnvironment.SetUSB(false);
                AppEnvironment.SetTest(false);
            }

            if (args.Any(a => a == "/d")) {
                Language = new CultureInfo("de-DE");
            }

            if (args.Any(a => a == "/e")) {
                Language = new CultureInfo("en-US");
            }

            if (args.Any(a => a == "/v")) {
                AppEnvironment.SetDebug(true);
            }

            if (!args.Any()) return;

            string lastArg = args.Last();
            if (File.Exists(lastArg)) {
                // The last argument, if it names an existing file, is stored in
                // Application.Properties under "ConfigFile" for later code to import.
                Properties["ConfigFile"] = lastArg;
            }
        }

        private static void PrintUsage() => TaskDialog.Show(new TaskDialogOptions {
            Title = "ReSI Usage",
            MainInstruction = "ReSI Usage",
            Content = Usage,
            AllowDialogCancellation = true,
            ExpandToFooter = true,
            CustomButtons = new[] {ReSI_Resources.Properties.Resources._OK},
            MainIcon = VistaTaskDialogIcon.Information
        });

        /// <summary>
        /// The root of the entry assembly's path, for example "E:\", is compared with each drive
        /// name in the same "E:\" form. A UNC path never matches a drive, so it counts as not
        /// removable.
        /// </summary>
        private static bool DriveIsUsb() {
            string root = Path.GetPathRoot(Assembly.GetEntryAssembly().Location);
            return DriveInfo.GetDrives().Any(driveInfo => driveInfo.Name.Equals(root) && driveInfo.DriveType == DriveType.Removable);
        }

        /// <summary>
        /// Looks for a fixed folder three levels above the per-user config folder and moves each
        /// "resi.exe_url_" subfolder into the folder two levels above it. It then copies the
        /// user.config from the newest version folder of the newest such folder into the current
        /// per-user path. It returns true only when a file was copied.
        /// </summary>
        private static bool CheckCompanyAppRename() {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            var dir = Path.GetDirectoryName(config.FilePath);
            var searchFolder = dir + @"\..\..\..\genua_mbh";
            var newFolder = dir + @"\..\..\";

            if (!Directory.Exists(searchFolder)) {
                return false;
            }

            var list = new DirectoryInfo(searchFolder).EnumerateDirectories().Where(d => d.Name.ToLower().Contains("resi.exe_url_"));
            foreach (var directoryInfo in list.ToArray()) {
                var newLocation = Path.Combine(newFolder, directoryInfo.Name);
                Logging.Info("Moving to new Directory: \n'{0}'\n -> \n'{1}'\n", directoryInfo.FullName, newLocation);
                if (!Directory.Exists(newFolder)) {
                    Directory.CreateDirectory(newFolder);
                }

                // A destination that already exists is kept, and that source folder is left in
                // place.
                if (!Directory.Exists(newLocation)) {
                    Directory.Move(directoryInfo.FullName, newLocation);
                }
            }

            // First the newest "resi.exe_url_" folder is chosen, then the newest subfolder of any
            // name inside it.
            var newestFolder = Path.Combine(newFolder, NewestDirectory(newFolder, "resi.exe_url_"));
            var newestUserConfig = Path.Combine(Path.Combine(newestFolder, NewestDirectory(newestFolder, null)), "user.config");

            if (!File.Exists(newestUserConfig)) {
                return false;
            }

            Logging.Info("Copying newest conf '{0}' to '{1}'", newestUserConfig, config.FilePath);

            if (!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }

            File.Copy(newestUserConfig, config.FilePath, true);
            return true;
        }

        /// <summary>
        /// Sorts the subfolders by creation time and returns the last name. Names are lowercased
        /// before matching, so search must be lowercase. Last throws InvalidOperationException when
        /// nothing matches.
        /// </summary>
        private static string NewestDirectory(string directory, string search = null) {
            Logging.Debug("NewestDirectory for {0}", directory);

            var dirInfo = new DirectoryInfo(directory);

            if (!string.IsNullOrEmpty(search)) {
                return dirInfo.EnumerateDirectories().OrderBy(d => d.CreationTime).Where(d => d.Name.ToLower().Contains(search)).Select(d => d.Name).Last();
            }

            return dirInfo.EnumerateDirectories().OrderBy(d => d.CreationTime).Select(d => d.Name).Last();
        }
    }

    /// <summary>
    /// IsTrusted returns true only when WinVerifyTrust returns 0; every other status counts as
    /// untrusted.
    /// </summary>
    internal static class AuthentiCode
    {
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        private static extern uint WinVerifyTrust(IntPtr hWnd,
                                                  IntPtr pgActionID,
                                                  IntPtr pWinTrustData);

        /// <summary>
        /// Copies the action GUID and a WINTRUST_DATA built from the file info into unmanaged
        /// memory, calls WinVerifyTrust with no window handle, and releases everything when the
        /// using blocks end.
        /// </summary>
        private static uint WinVerifyTrust(string fileName)
        {
            // Action identifier that WinVerifyTrust uses to choose its verification policy.
            Guid wvtProviderActionID = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            uint result = 1;

            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))),
                                                                   AllocMethod.HGlobal))
            using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))),
                                                                      AllocMethod.HGlobal))
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            {
                WINTRUST_DATA data = new WINTRUST_DATA(fileInfo);
                IntPtr pGuid = guidPtr;
                IntPtr pData = wvtDataPtr;

                Marshal.StructureToPtr(wvtProviderActionID, pGuid, true);
                Marshal.StructureToPtr(data, pData, true);
                result = WinVerifyTrust(IntPtr.Zero, pGuid, pData);
            }

            return result;
        }

        public static bool IsTrusted(string fileName)
        {
            return WinVerifyTrust(fileName) == 0;
        }
    }

    #region Structures

    #region WINTRUST_FILE_INFO

    /// <summary>
    /// The fields are marshalled in declaration order to match the native structure, so they must
    /// not be reordered.
    /// </summary>
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        public uint cbStruct;          // = sizeof(WINTRUST_FILE_INFO)
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;   // required, file name to be verified
        public IntPtr hFile;           // optional, open handle to FilePath
        public IntPtr pgKnownSubject;  // optional, subject type if it is known

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // The native side reads cbStruct as the structure's own marshalled size.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            // Guid.Empty leaves pgKnownSubject zero; any other subject is copied into memory that
            // Dispose frees.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only pgKnownSubject is freed here, and only when it was allocated, which makes a zero
        /// pointer a no-op.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }

        #endregion
    }

    #endregion WINTRUST_FILE_INFO

    #endregion Structures
}
