/*
 * Runs the main window from start to close. The constructor sets USB mode, logging, window size
 * and themes, and binds a placeholder view model. The Loaded handler then gets the config
 * password, loads or creates the XML config, restores the docked layout and hooks every SSH
 * connection's events to handlers that open dialogs on the UI thread. Log entries reach the user
 * as status text, a task dialog or a tray balloon. Changes to the view model trigger autosave.
 * Closing asks about unsaved changes, stops live connections, and saves the layout, the window
 * size and, on USB, the user settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using AvalonDock.Layout.Serialization;
using Microsoft.Win32;
using ReSI.Config;
using ReSI.Configurators;
using ReSI.Crypto;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.Plugins;
using ReSI.SSH;
using ReSI.UserControls;
using ReSI.ViewModels;
using Renci.SshNet.Common;
using TaskDialogInterop;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Window = System.Windows.Window;

namespace ReSI.Views
{
    [ SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses") ]
    public partial class MainWindow : OwnWindow
    {
        /// <summary>
        /// Forwards to ConfigCrypto's static password, so this window and the encryption helpers
        /// share one value. The setter is private, and in this class the value is written by
        /// LoadDataContext (from the prompt, the stored setting or a random string) and by
        /// ChangeConfigPassword_Click after the keys have been re-encrypted.
        /// </summary>
        public static SecureString ConfigPassword { get => ConfigCrypto.ConfigPassword; private set => ConfigCrypto.ConfigPassword = value; }
        /// <summary>
        /// Mirrored into ConfigCrypto as well. LoadConfig writes it once from the loaded file and
        /// again after an upgrade, so ConfigCrypto sees the version of the config currently in
        /// memory.
        /// </summary>
        public static Version ConfigVersion { get => ConfigCrypto.ConfigVersion; private set => ConfigCrypto.ConfigVersion = value; }

        /// <summary>
        /// Set while a modal error dialog is open. Errors dispatched while that dialog pumps
        /// messages then return early from ShowError instead of stacking further dialogs.
        /// ShowError's finally block resets it.
        /// </summary>
        private bool _errorIsVisible;
        /// <summary>
        /// Holds the background run started by UpdateLocalConfig_Click. A second click is refused
        /// with an info message while this task has not completed.
        /// </summary>
        private Task _configUpdateTask;

        public MainWindow()
        {
            // AskForUsb runs only when AppEnvironment already reports USB mode. It can change both
            // the USB flag and the read-only flag, and it does so before logging is initialised
            // and before the settings are read below.
            if (AppEnvironment.IsUsb())
                AskForUsb();

            Logging.Init(true);

            // Writes a heading line and then one indented "key = value" line for every environment
            // variable to the debug log.
            var sb = new StringBuilder();
            sb.AppendLine("System-Environment:");
            foreach (DictionaryEntry env in Environment.GetEnvironmentVariables())
            {
                sb.AppendLine(string.Format("  {0} = {1}", env.Key, env.Value));
            }
            Logging.Debug(sb.ToString());

            InitializeComponent();

            var width = Properties.Settings.Default.Width;
            var height = Properties.Settings.Default.Height;

            
            // If the saved size reaches or exceeds the work area in either dimension, the window
            // is maximized instead. Example: a saved width of 1920 on a 1920-wide work area gives
            // 1920 >= 1920, so the window opens maximized and the saved width, height and state
            // are all ignored.
            var screenIsSmaller = width >= SystemParameters.WorkArea.Width
                                  || height >= SystemParameters.WorkArea.Height;

            if (screenIsSmaller)
            {
                Logging.Debug("Workarea shrinked. Setting to Maximized.");
                WindowState = WindowState.Maximized;
            }
            else
            {
                Width = Properties.Settings.Default.Width;
                Height = Properties.Settings.Default.Height;
                // The state is stored as text. An empty or unparsable value falls back to Normal.
                WindowState = Enum.TryParse<WindowState>(Properties.Settings.Default.WindowState, out var windowState) ? windowState : WindowState.Normal;
                Logging.Debug(string.Format("{0}x{1} ({2})", Width, Height, WindowState));
            }

            // The theme and icon dictionaries are merged into the application-wide resources, so
            // every window and dialog opened later resolves the same styles. App.Component
            // provides the start of each URI.
            var uriTheme = new Uri(App.Component + "Themes/Theme.xaml", UriKind.RelativeOrAbsolute);
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary {Source = uriTheme});
            var uriIcons = new Uri(App.Component + "Themes/Icons/Icons.xaml", UriKind.RelativeOrAbsolute);
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary {Source = uriIcons});
            
            // Placeholder until LoadDataContext assigns a real model. If loading is cancelled or
            // fails before that assignment, IsDummy stays true. MainWindow_OnLoaded then closes
            // the app with exit code 1, and MainWindow_OnClosing skips all its prompts.
            DataContext = new MainWindowViewModel {IsDummy = true};
        }

        /// <summary>
        /// Chooses between normal mode, USB mode and read-only USB mode. Marker files next to the
        /// executable answer the question without a dialog. Otherwise a task dialog asks the user,
        /// and the answer can be stored as a marker file.
        /// </summary>
        private void AskForUsb()
        {
            var exeFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The read-only marker is checked first, so if both marker files exist, read-only USB
            // mode wins.
            if (File.Exists(Path.Combine(exeFilePath, ".usb_read_only")))
            {
                AppEnvironment.SetUSB(true);
                AppEnvironment.SetReadonly(true);
                return;
            }

            if (File.Exists(Path.Combine(exeFilePath, ".usb")))
            {
                AppEnvironment.SetUSB(true);
                AppEnvironment.SetReadonly(false);
                return;
            }

            // The command buttons are indexed in array order: 0 is Yes, 1 is read-only and 2 is
            // No. Cancellation is disabled, but a null result is still handled below, as plain
            // non-USB mode.
            var result = TaskDialog.Show(new TaskDialogOptions
                                         {
                                             Title = ReSI_Resources.Properties.Resources.USB_Mode,
                                             MainInstruction = ReSI_Resources.Properties.Resources.USB_Mode_Question,
                                             Content = ReSI_Resources.Properties.Resources.USB_Mode_Explanation,
                                             AllowDialogCancellation = false,
                                             ExpandToFooter = true,
                                             CommandButtons = new[]
                                                              {
                                                                  ReSI_Resources.Properties.Resources._Yes,
                                                                  ReSI_Resources.Properties.Resources._ReadOnly,
                                                                  ReSI_Resources.Properties.Resources._No
                                                              },
                                             MainIcon = VistaTaskDialogIcon.Information,
                                             VerificationText = ReSI_Resources.Properties.Resources.SaveSelection,
                                         }
            );

            if (result.CommandButtonResult == null)
            {
                AppEnvironment.SetUSB(false);
                AppEnvironment.SetReadonly(false);
                return;
            }

            Logging.Debug("Result: " + result.CommandButtonResult);
            var readonlyUSB = false;
            switch (result.CommandButtonResult.Value)
            {
                case 0:
                    AppEnvironment.SetUSB(true);
                    AppEnvironment.SetReadonly(false);
                    break;
                case 1:
                    readonlyUSB = true;
                    AppEnvironment.SetUSB(true);
                    AppEnvironment.SetReadonly(true);
                    break;
                case 2:
                    AppEnvironment.SetUSB(false);
                    AppEnvironment.SetReadonly(false);
                    break;
            }

            // If the save-selection box was ticked, an empty marker file is created and marked
            // hidden and read-only. On the next start, one of the File.Exists checks above then
            // returns before this dialog is shown.
            if (result.VerificationChecked != null)
            {
                if ((bool) result.VerificationChecked)
                {
                    var file = Path.Combine(exeFilePath, readonlyUSB ? ".usb_read_only" : ".usb");
                    // File.Create returns an open stream, which is disposed at once. Only the
                    // empty file is needed, and its attributes are set on the next line.
                    File.Create(file).Dispose();
                    File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.Hidden | FileAttributes.ReadOnly);
                }
            }
        }

        #region GUI Events
        [ SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We want to catch (and report) all possible exceptions"
        ) ]
        [ SuppressMessage(
            "Microsoft.Performance",
            "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "TaskbarIcon will be disposed in ItemClick_Quit()"
        ) ]
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribed before loading starts, so errors logged while the config loads already
            // reach the user. It is unsubscribed only in MainWindow_OnClosing.
            Logging.EntryAdded += Logging_EntryAdded;
            // The loading work is queued on the dispatcher at Normal priority, so it runs after
            // this Loaded handler has returned rather than inside it. The password and import
            // dialogs it opens use this window as their owner.
            Application.Current.Dispatcher.BeginInvoke((Action) (() =>
            {
                LoadDataContext();
                Logging.Debug("DataContext: " + DataContext);
                var viewModel = DataContext as MainWindowViewModel;
                // The placeholder stays in place whenever LoadDataContext returned before binding
                // a real model: a cancelled prompt, three failed password attempts or an
                // exception. The tray icon is disposed here because the Closing handler does
                // nothing for a placeholder. The exit code 1 then marks the failed start.
                if (viewModel == null || viewModel.IsDummy)
                {
                    TaskbarIcon.Dispose();
                    Environment.ExitCode = 1;
                    Close();
                    return;
                }

                // The known-hosts file is parsed once per start, and the result is kept on the
                // view model.
                viewModel.KnownHostsFile = new SshKnownHostsFile();
                viewModel.KnownHostsFile.ParseKnownHostsFile();

                // If the application properties hold a path under "ConfigFile", that file is
                // imported into the freshly loaded model, before the update check.
                var file = Application.Current.Properties["ConfigFile"] as string;

                if (!String.IsNullOrEmpty(file))
                {
                    Import(viewModel, file);
                }

                // The update check runs inline inside this dispatched action, after any import.
                // When an update is reported, the user is asked whether to install it.
                if (Properties.Settings.Default.AutoCheckForUpdates)
                {
                    var updater = new UpdaterViewModel();
                    if (updater.UpdateAvailable)
                    {
                        Update(updater);
                    }
                }
                


            }), DispatcherPriority.Normal);
        }
        
        /// <summary>
        /// Merges an external config file into the given model. The importer raises AlreadyExists
        /// on name clashes and PasswordNeeded for protected files, and both are answered with
        /// dialogs. The merged model is saved at once. SSH events are then attached to every
        /// connection, imported ones included, and the mapping-interface check runs again.
        /// </summary>
        public void Import(MainWindowViewModel viewModel, string configfile)
        {
            if (viewModel == null)
            {
                Logging.Error("ViewModelIsNull", true);
                return;
            }

            // The splash screen is closed in the finally block with a 500 ms fade, so it also
            // disappears when the import throws.
            var splashScreen = new SplashScreen("../Images/resi_loading.png");

            try
            {
                using (var im = new Importer())
                {
                    Logging.Info(ReSI_Resources.Properties.Resources.Importing, configfile);
                    im.AlreadyExists += importer_AlreadyExists;
                    im.PasswordNeeded += importer_PasswordNeeded;
                    
                    // Show(false, false) means the splash neither closes by itself nor stays
                    // topmost, so only the finally block removes it.
                    splashScreen.Show(false, false);
                    im.Import(configfile, viewModel);

                    XmlConfigurator.SaveConfig(viewModel);

                    foreach (var sc in viewModel.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.SshConnections))
                    {
                        SetSshEvents(sc);
                    }
                    CheckForMappingInterface(viewModel.RendezvousConnections);

                    Logging.Info(ReSI_Resources.Properties.Resources.ImportingDone, configfile);
                }
            }
            catch (CryptographicException ex)
            {
                // A CryptographicException from the importer is shown as a wrong password. Any
                // other exception is shown with its own message.
                Logging.Error(ReSI_Resources.Properties.Resources.WrongPassword, ex, true);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
            finally
            {
                splashScreen.Close(TimeSpan.FromMilliseconds(500));
            }
        }

        /// <summary>
        /// Offers to install an available update. Button 0 is Yes. A dismissed dialog (null result)
        /// or No returns without doing anything. On Yes the updater window runs modally with the
        /// given view model. Only when it reports Success does a notice ask the user to restart,
        /// and nothing here restarts the app.
        /// </summary>
        internal static void Update(UpdaterViewModel updater)
        {
            var result = TaskDialog.Show(new TaskDialogOptions
            {
                Title = ReSI_Resources.Properties.Resources.UpdateAvailable,
                MainInstruction = ReSI_Resources.Properties.Resources.UpdateAvailable,
                Content = string.Format(ReSI_Resources.Properties.Resources.UpdateQuestion, updater.RemoteVersion),
                AllowDialogCancellation = true,
                ExpandToFooter = true,
                CustomButtons = new[]
                {
                    ReSI_Resources.Properties.Resources._Yes,
                    ReSI_Resources.Properties.Resources._No
                },
                MainIcon = VistaTaskDialogIcon.Information,
            });
            
            if(result.CustomButtonResult is null)
                return;
            
            if(result.CustomButtonResult != 0)
                return;

            UpdaterWindow upd = new UpdaterWindow();
            // The updater window is owned by the application's main window, so it stays in front
            // of that window while it runs modally.
            upd.Owner = Application.Current.MainWindow;
            upd.DataContext = updater;
            upd.ShowDialog();

            if (!updater.Success)
                return;
            
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = ReSI_Resources.Properties.Resources.UpdateDone,
                MainInstruction = ReSI_Resources.Properties.Resources.UpdateDone,
                Content = ReSI_Resources.Properties.Resources.UpdateRestartApplication, 
                AllowDialogCancellation = true,
                ExpandToFooter = true,
                CustomButtons = new[]
                {
                    ReSI_Resources.Properties.Resources._OK
                },
                MainIcon = VistaTaskDialogIcon.Information,
            });
        }

        /// <summary>
        /// Builds the real view model and binds it. The password comes from one of three sources:
        /// an interactive prompt when AskPassword() is true, a password stored in the user
        /// settings, or, when neither applies, a random string for a new empty config. A
        /// FileNotFoundException during loading leads to a freshly generated and saved config
        /// instead. The finally block completes whichever model was obtained: default commands,
        /// docking sources, tool panes, SSH events, log level and a remembered password.
        /// </summary>
        private void LoadDataContext()
        {
            var splashScreen = new SplashScreen("../Images/resi_loading.png");

            MainWindowViewModel viewModel = null;
            AskCredentialsViewModel credentialsViewModel = null;
            try
            {
                var count = 0;
                if (MainWindowViewModel.AskPassword())
                {
                    Logging.Debug("Asking for Config Password");
                    // The prompt counts as initial when no config file exists yet in the app
                    // folder. An initial prompt requires confirmation and rejects an empty
                    // password. For an existing config, an empty password is accepted.
                    var isinitial = !File.Exists(Path.Combine(MainWindowViewModel.ReSIFolder(), XmlConfigurator.ConfigfileName));
                    // At most three prompts: count goes 1, 2, 3, and the loop stops as soon as
                    // LoadConfig returns a model. LoadConfig returns null for a wrong password, so
                    // a third wrong entry leaves viewModel null and leads to the error below.
                    while (viewModel == null && count < 3)
                    {
                        count++;
                        credentialsViewModel = AskForPassword(isinitial);
                        
                        // Cancelling returns at once with viewModel still null, so the finally
                        // block skips its work. The placeholder stays bound and the app closes.
                        if (credentialsViewModel == null)
                            return;
                        
                        ConfigPassword = credentialsViewModel.Password;
                        viewModel = LoadConfig();
                    }
                }
                else if (!string.IsNullOrEmpty(Properties.Settings.Default.ConfigPassword))
                {
                    Logging.Debug("Reading config password from Settings");
                    // Reverses SaveConfigPassword: base64 text to protected bytes, unprotected
                    // with current-user scope, read as UTF-8 and wrapped as a SecureString. If
                    // decoding or unprotecting fails, the general catch shows the error and the
                    // placeholder stays bound.
                    var cipherBuffer = Convert.FromBase64String(Properties.Settings.Default.ConfigPassword);
                    cipherBuffer = ConfigCrypto.DecryptInProtectedData(cipherBuffer, DataProtectionScope.CurrentUser);
                    ConfigPassword = ConfigCrypto.ToSecureString(Encoding.UTF8.GetString(cipherBuffer));

                    viewModel = LoadConfig();
                }
                else
                {
                    // use config without password from usb
                    viewModel = new MainWindowViewModel {ConfigVersion = XmlConfigurator.LatestConfigVersion};
                    // The 24-letter string from RandomString becomes the config password for this
                    // session. The model is not read from disk here; it only gets the latest
                    // config version.
                    ConfigPassword = ConfigCrypto.ToSecureString(RandomString(24));
                    ConfigVersion = viewModel.ConfigVersion;
                }
                
                // Reached with null after three wrong passwords or a failed upgrade. Returning
                // here leaves the placeholder bound, so MainWindow_OnLoaded closes the app.
                if (viewModel == null)
                {
                    Logging.Error(ReSI_Resources.Properties.Resources.UnableToLoadConfig, true, true);
                    return;
                }

                splashScreen.Show(false, false);

                // Attached before the steps below, so any ObjectChanged they raise goes through
                // the autosave handler.
                viewModel.ObjectChanged += viewModel_ObjectChanged;
                
                // DataContext must hold the real model before the dirty check below, because
                // XmlConfigurator is passed DataContext rather than the local variable.
                DataContext = viewModel;
                viewModel.AttachToCommandsChanges();

                PluginFolder.ScanAndImport();
                viewModel.ResolveIds();

                viewModel.SelectedRendezvousConnection = viewModel.RendezvousConnections.FirstOrDefault();
                
                
                // The model can differ from the saved file right after loading, for example when
                // LoadConfig replaced the ClearKey. Such a difference is saved at once, and the
                // dirty flag is then recomputed.
                viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);
                if (viewModel.ConfigIsDirty)
                {
                    XmlConfigurator.SaveConfig(DataContext);
                    viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);
                }

                // The docking layout is restored only when a saved layout file exists. Otherwise
                // the finally block binds the empty collections and adds the two tool panes.
                var dockingConfigFile = Path.Combine(MainWindowViewModel.ReSIFolder(), "Docking-Config.xml");
                if (File.Exists(dockingConfigFile))
                {
                    Logging.Debug("Loading Dock-Config from " + dockingConfigFile);

                    // The sources are detached so the serializer can rebuild the panes from the
                    // file. The callback fills Documents and Tools, and reattaching afterwards
                    // binds exactly the content the callback created.
                    DockingManager.DocumentsSource = null;
                    DockingManager.AnchorablesSource = null;

                    var serializer = new XmlLayoutSerializer(DockingManager);
                    
                    // connect model reference, fetch objects from there or register newly created objects
                    var model = viewModel;
                    // Maps each saved pane's ContentId back to content. "RendezvousConnectionList"
                    // becomes the main view model itself and "Logging" a new LoggingViewModel. Any
                    // other id is compared with each connection's ID in invariant culture, so a
                    // connection with ID 42 matches ContentId "42". A pane whose connection no
                    // longer exists is cancelled and not restored.
                    serializer.LayoutSerializationCallback += (sender, args) =>
                                                              {
                                                                  if (args.Model.ContentId == "RendezvousConnectionList")
                                                                  {
                                                                      model.Tools.Add(model);
                                                                      args.Content = model;
                                                                  }
                                                                  else if (args.Model.ContentId == "Logging")
                                                                  {
                                                                      var d = new LoggingViewModel();
                                                                      args.Content = d;
                                                                      model.Tools.Add(d);
                                                                  }
                                                                  else
                                                                  {
                                                                      Logging.Debug("Content-ID: " + args.Model.ContentId);
                                                                      var rcon = model.RendezvousConnections.FirstOrDefault(r =>
                                                                                                                            {
                                                                                                                                Logging.Debug("rcon-ID: " + r.ID);
                                                                                                                                return r.ID.ToString(CultureInfo.InvariantCulture) == args.Model.ContentId;
                                                                                                                            });

                                                                      if (rcon is null)
                                                                      {
                                                                          Logging.Debug("rcon is null, cancel dock restore");
                                                                          args.Cancel = true;
                                                                          return;
                                                                      }

                                                                      Logging.Debug("rcon: " + rcon.Name);
                                                                      
                                                                      var rcvm = new RendezvousConnectionViewModel(rcon);
                                                                      args.Content = rcvm;
                                                                      model.Documents.Add(rcvm);
                                                                  }
                                                              };

                    using (var reader = new StreamReader(dockingConfigFile))
                    {
                        serializer.Deserialize(reader);
                    }

                    DockingManager.DocumentsSource = viewModel.Documents;
                    DockingManager.AnchorablesSource = viewModel.Tools;

                    // Example: one restored connection document plus the list and logging tools
                    // logs "Restored 3 Docks".
                    Logging.Debug("Restored " + (viewModel.Documents.Count + viewModel.Tools.Count) + " Docks");
                }
            }
            catch (FileNotFoundException ex)
            {
                // Logs the missing-file message together with the note that a new config was
                // generated. The fresh model gets the latest version and a new GUID ClearKey, is
                // bound, saved and marked clean. This follows the normal path but skips the layout
                // restore, and here ObjectChanged is attached only after the save.
                Logging.Info(new FileNotFoundException(string.Format("{0} \n{1}", ex.Message, ReSI_Resources.Properties.Resources.NewConfigGenerated)));
                
                ConfigVersion = XmlConfigurator.LatestConfigVersion;
                viewModel = new MainWindowViewModel
                            {
                                ConfigVersion = ConfigVersion,
                                ClearKey = Guid.NewGuid().ToString()
                            };
                 
                DataContext = viewModel;
                    viewModel.AttachToCommandsChanges();

                PluginFolder.ScanAndImport();
                viewModel.ResolveIds();
                viewModel.SelectedRendezvousConnection = viewModel.RendezvousConnections.FirstOrDefault();

                XmlConfigurator.SaveConfig(DataContext);
                viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);
                  
                viewModel.ObjectChanged += viewModel_ObjectChanged;

            }
            catch (Exception ex)
            {
                // Any other exception is shown to the user. If it happened before DataContext was
                // assigned, the placeholder stays bound and the app closes once loading returns.
                Logging.Error(ex, true);
            }
            finally
            {
                Logging.Debug("Executing Finally: viewmodel => " + viewModel);
                // Does nothing when no model was produced. It runs after the normal path and after
                // the FileNotFoundException path alike.
                if (viewModel != null)
                {
                    // A config with no commands at all gets three defaults, named RDP, HTTP and
                    // HTTPS, each with an id from GetFreeCommandId. Their argument templates carry
                    // %HOST% and %PORT% tokens.
                    if (!viewModel.Commands.Any())
                    {
                        Logging.Debug("Adding default RDP Command");

                        viewModel.Commands.Add(new Command(viewModel.GetFreeCommandId(), "RDP", "mstsc", "/v:%HOST%:%PORT%"));
                        
                        viewModel.Commands.Add(new Command(viewModel.GetFreeCommandId(), "HTTP", "cmd.exe", @"/c start http://%HOST%:%PORT%"));
                        
                        viewModel.Commands.Add(new Command(viewModel.GetFreeCommandId(), "HTTPS", @"cmd.exe", @"/c start https://%HOST%:%PORT%"));
                        
                    }

                    // Binds the sources only when the layout restore has not already done so, for
                    // example when no layout file exists or an exception stopped the restore.
                    if (DockingManager.DocumentsSource == null)
                    {
                        DockingManager.DocumentsSource = viewModel.Documents;
                    }
                    if (DockingManager.AnchorablesSource == null)
                    {
                        DockingManager.AnchorablesSource = viewModel.Tools;
                    }

                    // Makes sure the connection-list pane and the logging pane exist even if the
                    // saved layout lacked them or cancelled them. The Any checks prevent
                    // duplicates when the restore already added them.
                    if (!viewModel.Tools.Any(w => w is MainWindowViewModel))
                    {
                        viewModel.Tools.Add(viewModel);
                    }

                    if (!viewModel.Tools.Any(w => w is LoggingViewModel))
                    {
                        viewModel.Tools.Add(new LoggingViewModel());
                    }

                    // Walks every SSH connection of every rendezvous connection. SetSshEvents
                    // removes handlers before adding them, so already-hooked connections are not
                    // subscribed twice.
                    foreach (var sc in viewModel.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.SshConnections))
                    {
                        SetSshEvents(sc);
                    }
                    CheckForMappingInterface(viewModel.RendezvousConnections);
                    
                    // apply configured loglevel unless debugging
                    if (! Debugger.IsAttached)
                    {
                        // The level name from the settings is parsed case-insensitively, so
                        // "error" yields Error. An unknown name falls back to Info.
                        viewModel.LogLevel = Enum.TryParse(Properties.Settings.Default.LogLevel, true, out LoggingSeverity logLevel) ? logLevel : LoggingSeverity.Info;
                    }
                    
                    if (credentialsViewModel != null && credentialsViewModel.SavePassword)
                    {
                        // Only reached with a loaded model, so the password stored here is one
                        // that actually opened the config.
                        SaveConfigPassword(credentialsViewModel.Password);
                    }
                }
                splashScreen.Close(TimeSpan.FromMilliseconds(500));
            }
        }

        /// <summary>
        /// Loads the config from disk, checks the password against the stored key and upgrades
        /// older config versions. On failure it logs a blocking error and returns null, which
        /// LoadDataContext treats as a failed attempt.
        /// </summary>
        private MainWindowViewModel LoadConfig()
        {
            Logging.Info(ReSI_Resources.Properties.Resources.Loading);

            var viewmodel = XmlConfigurator.LoadConfig<MainWindowViewModel>();
            // A config without a stored version is treated as 1.0. That is below 1.1, so the
            // upgrade block below re-encrypts its keys.
            if(viewmodel.ConfigVersion == null)
                viewmodel.ConfigVersion = new Version(1,0);
            
            ConfigVersion = viewmodel.ConfigVersion;
            viewmodel.StatusText = ReSI_Resources.Properties.Resources.Ready;
            
            try
            {
                Logging.Debug("Test-KEY: " + (string.IsNullOrEmpty(viewmodel.ClearKey) ? "empty" : "present"));
                // A ClearKey equal to this fixed literal is replaced by a new GUID string. The
                // replacement is only in memory until LoadDataContext's dirty check saves it.
                if(viewmodel.ClearKey == "ReSI")
                {
                    Logging.Debug("Updating Config-Key");
                    viewmodel.ClearKey = Guid.NewGuid().ToString();
                }

                // With an empty ClearKey, the password is tested by decrypting each maintainer's
                // and each operator's private key. An exception from any of them lands in the
                // catch below and counts as a wrong password. After that a new GUID key is
                // created.
                if (string.IsNullOrEmpty(viewmodel.ClearKey))
                {
                    foreach (var maintainer in viewmodel.Maintainers)
                    {
                        ConfigCrypto.Decrypt(maintainer.PrivateKey.Key, ConfigPassword, viewmodel.ConfigVersion);
                    }
                    foreach (var opr in viewmodel.Operators)
                    {
                        ConfigCrypto.Decrypt(opr.PrivateKey.Key, ConfigPassword, viewmodel.ConfigVersion);
                    }

                    Logging.Debug("Creating new GUID Key");
                    viewmodel.ClearKey = Guid.NewGuid().ToString();
                }

                // The "D" format requires 32 hex digits in hyphen-separated groups of 8-4-4-4-12.
                // Anything else throws FormatException, which is reported as a wrong password, so
                // the check passes only when ClearKey is a well-formed GUID.
                Guid.ParseExact(viewmodel.ClearKey, "D");
            }
            catch(Exception ex)
            {
                Logging.Error(ex, false);
                Logging.Error(ReSI_Resources.Properties.Resources.WrongPassword, true, true);
                return null;
            }

            try
            {
                // Any version other than the latest triggers an upgrade. A config below 1.1 first
                // has its keys re-encrypted with the current password under version 1.1. Every
                // upgraded config then gets the latest version number and is saved. Example: a 1.0
                // config takes ChangePassword(…, 1.1) and then gets the latest version; a newer
                // config only has its number raised.
                if (viewmodel.ConfigVersion != XmlConfigurator.LatestConfigVersion)
                {
                    Logging.Info(string.Format("Upgrading Config-Version from {0} to {1}", viewmodel.ConfigVersion, XmlConfigurator.LatestConfigVersion));
                    var version = new Version(1, 1);
                    
                    if (viewmodel.ConfigVersion < version)
                    {
                        ChangePassword(viewmodel, ConfigPassword, version);
                    }

                    viewmodel.ConfigVersion = XmlConfigurator.LatestConfigVersion;
                    ConfigVersion = viewmodel.ConfigVersion;
                    // Saves the re-encrypted keys and the new version together. If ChangePassword
                    // or this save throws, null is returned and the upgrade error is shown.
                    XmlConfigurator.SaveConfig(viewmodel);
                }
            }
            catch(Exception ex)
            {
                Logging.Error(ex, false);
                Logging.Error(ReSI_Resources.Properties.Resources.ConfigUpgradeError, true, true);
                return null;
            }
            
            Logging.Info(ReSI_Resources.Properties.Resources.ConfigLoaded);
            return viewmodel;
        }

        /// <summary>
        /// Returns the filled view model when the dialog was confirmed. It returns null when the
        /// dialog was cancelled or closed without a result. Remembering the password is offered
        /// only outside USB mode.
        /// </summary>
        private AskCredentialsViewModel AskForPassword(bool isInitial)
        {
            var vm = new AskCredentialsViewModel
            {
                Text =  ReSI_Resources.Properties.Resources.PasswordMainConfig,
                AskForSave = !AppEnvironment.IsUsb(),
                HintText = ReSI_Resources.Properties.Resources.PasswordMainConfigHint,
                RequireConfirmation = isInitial,
                EnableCancel = true,
                AllowEmpty = !isInitial
            };
            var view = new AskCredentialView
                       {
                           Owner = this,
                           DataContext = vm
                       };
            
            var dialogresult = view.ShowDialog();
            if (dialogresult == null || !(bool)dialogresult)
            {
                return null;
            }
            
            return vm;
        }

        /// <summary>
        /// Stores the password for automatic use at the next start. Its UTF-8 bytes are protected
        /// with current-user scope through ConfigCrypto, then written to the user settings as
        /// base64 and saved. An empty password returns early and leaves any earlier stored value
        /// unchanged.
        /// </summary>
        private void SaveConfigPassword(SecureString password)
        {
            Logging.Debug("Saving config password in Settings");
            
            if (String.IsNullOrEmpty(ConfigCrypto.ToInsecureString(password)))
                return;
            
            var encryptedData = Encoding.UTF8.GetBytes(ConfigCrypto.ToInsecureString(password));
            encryptedData = ConfigCrypto.EncryptInProtectedData(encryptedData, DataProtectionScope.CurrentUser);
            
            Properties.Settings.Default.ConfigPassword = Convert.ToBase64String(encryptedData, 0, encryptedData.Length);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// An empty setting makes the next start skip the stored-password branch of
        /// LoadDataContext. It also disables the remove command through RemovePw_CanExecute.
        /// </summary>
        private void RemoveConfigPassword()
        {
            Logging.Debug("Removing Config Password");
           
            Properties.Settings.Default.ConfigPassword = "";
            Properties.Settings.Default.Save();
           
            
            
        }
        #endregion

        #region SSH Events
        
        /// <summary>
        /// Uses BeginInvoke rather than Invoke, so the thread raising the event is not held while
        /// the modal wait window is open. The window receives the connection and e.IsAuth.
        /// </summary>
        private void SshConnectionOnWaitForSmartCard(object sender, SshWaitForSmartcardEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke((Action) (() =>
            {
                var viewmodel = new SshWaitForSmartCardViewModel(sender as SshConnection, e.IsAuth);

                var view = new SshWaitForSmartCardWindow
                {
                    Owner = this,
                    DataContext = viewmodel
                };

                view.ShowDialog();
            }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Same non-blocking pattern as the smart-card wait, passing the id from the event to the
        /// wait window.
        /// </summary>
        private void SshConnectionOnWaitForOidc(object sender, SshWaitForOidcEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke((Action) (() =>
                {
                    var viewmodel = new SshWaitForOidcViewModel(sender as SshConnection, e.ID);
            
                    var view = new SshWaitForOidcWindow
                               {
                                   Owner = this,
                                   DataContext = viewmodel
                               };
                    
                    view.ShowDialog();

                }), DispatcherPriority.Normal);
        }
        private void SshConnectionOnSmartCardPinNeeded(object sender, SshCredentialsEventArgs e)
        {
            // Invoke blocks the raising thread until the PIN dialog closes, so e.Passphrase or
            // e.Cancel is set before the SSH code goes on. Only an explicit false result sets
            // Cancel. A null result falls through, and the entered PIN is used.
            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                              {
                                                                  var viewmodel = new AskCredentialsViewModel()
                                                                                  {
                                                                                      Text = string.Format(ReSI_Resources.Properties.Resources.SmartCardPin, e.Username, e.SshConnection.Address),
                                                                                      EnableCancel = true
                                                                                  };

                                                                  var view = new AskCredentialView
                                                                             {
                                                                                 Owner = this,
                                                                                 DataContext = viewmodel
                                                                             };
                                                                  var returnVal = view.ShowDialog();

                                                                  if (returnVal != null && !(bool)returnVal)
                                                                  {
                                                                      e.Cancel = true;
                                                                      return;
                                                                  }

                                                                  e.Passphrase = viewmodel.Password;
                    }), DispatcherPriority.Normal);
        }

        private void sshConnection_PrivateKeyPassphraseNeeded(object sender, SshCredentialsEventArgs e)
        {
            // Blocks the raising thread like the PIN handler. The prompt has no cancel path, so
            // whatever the box holds when the dialog closes, possibly nothing, becomes the
            // passphrase.
            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                             {
                                                                 var viewmodel = new AskCredentialsViewModel()
                                                                 {
                                                                     Text = string.Format(ReSI_Resources.Properties.Resources.PasswordForPrivateKey, e.Username, e.SshConnection.Address)
                                                                 };

                                                                 var view = new AskCredentialView
                                                                            {
                                                                                Owner = this,
                                                                                DataContext = viewmodel
                                                                            };

                                                                 view.ShowDialog();
                                                                 e.Passphrase = viewmodel.Password;
                }), DispatcherPriority.Normal);
        }

        private void sshConnection_LoginPassphraseNeeded(object sender, SshCredentialsEventArgs e)
        {
            // The same blocking prompt for the login password. The text is filled with the user
            // name and the connection address, and the placeholder comes from the AuthFactor
            // resource.
            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                             {
                                                                 var password = ReSI_Resources.Properties.Resources.PasswordForLogin;
                                                                 
                                                                 var viewmodel = new AskCredentialsViewModel()
                                                                                 { 
                                                                                     Text = string.Format(password, e.Username, e.SshConnection.Address),
                                                                                     PlaceholderText = ReSI_Resources.Properties.Resources.AuthFactor
                                                                                 };

                                                                 var view = new AskCredentialView
                                                                            {
                                                                                Owner = this,
                                                                                DataContext = viewmodel
                                                                            };

                                                                 view.ShowDialog();
                                                                 e.Passphrase = viewmodel.Password;
                }), DispatcherPriority.Normal);
        }

        private void sshConnection_HostKeyVerificationNeeded(object sender, HostKeyEventArgs e)
        {
            // The options are built on the raising thread and only shown through Invoke, which
            // blocks until the user answers. The expanded section shows the key type name and the
            // key bytes in base64.
            var config = new TaskDialogOptions
                         {
                             Title = ReSI_Resources.Properties.Resources.NewHostKey,
                             MainInstruction = ReSI_Resources.Properties.Resources.HostKeyTrustable,
                             ExpandedInfo = $"{e.HostKeyName}: {Convert.ToBase64String(e.HostKey)}",
                             Owner = this
                         };

            config.CustomButtons = new[]
                                   {
                                       ReSI_Resources.Properties.Resources._Yes,
                                       ReSI_Resources.Properties.Resources._No
                                   };
            config.MainIcon = VistaTaskDialogIcon.Shield;

            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                             {
                                                                 var result = TaskDialog.Show(config);
                                                                 
                                                                 // Trust is granted only for button 0 (Yes). No, or a
                                                                 // dialog closed without a button, sets CanTrust to
                                                                 // false.
                                                                 if (result.CustomButtonResult != null)
                                                                 {
                                                                     e.CanTrust = result.CustomButtonResult.Value == 0;
                                                                 }
                                                                 else
                                                                 {
                                                                     e.CanTrust = false;
                                                                 }
                                                             }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Adds a history entry for each status change, but only when history is enabled. The
        /// location depends on the sender. An SSH connection gives the owning rendezvous
        /// connection's name, or "unspecified", plus the address and "SSH", as in "Line1 host1
        /// (SSH)". An FBZ gives its name followed by "(FBZ)". Any other sender leaves the location
        /// empty.
        /// </summary>
        private void ConnectionStatusChanged(object sender, ConnectionStatusEventArgs e)
        {
            // Without an application or dispatcher there is nothing to marshal to, so the event is
            // dropped.
            if (Application.Current == null || Application.Current.Dispatcher == null)
                return;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    var viewModel = DataContext as MainWindowViewModel;
                    if (viewModel == null)
                        return;

                    if (!viewModel.ActivateHistory)
                        return;
                    
                    var where = "";
                    
                    Logging.Debug("ConnectionStatusChanged: " + sender.GetType());
                    if (sender is SshConnection)
                    {
                        var con = sender as SshConnection;
                        // Finds the owning rendezvous connection by reference equality, searching
                        // all SSH lists.
                        var rcon = viewModel.RendezvousConnections.FirstOrDefault(r => r.SshConnections.Any(s => s == con));

                        where = string.Format("{0} {1} ({2})", rcon == null ? "unspecified" : rcon.Name, con.Address, "SSH");
                    }
                    else if (sender is FBZ)
                    {
                        var fbz = sender as FBZ;
                        where = string.Format("{0} ({1})", fbz.Name, "FBZ");
                    }

                    var hist = new HistoryEntry()
                               {
                                   StartTime = e.StartTime,
                                   EndTime = e.EndTime,
                                   Who = e.Role.Name,
                                   Why = e.Reason,
                                   Where = where
                               };
                    Logging.Debug("ConnectionStatusChanged: " + hist.GetPropertiesString());
                    viewModel.HistoryEntries.Add(hist);
                }
                catch (Exception ex)
                {
                    Logging.Error(ex, true);
                }
            }), DispatcherPriority.Normal);

        }

        /// <summary>
        /// Shows the reported changes in a modal window, which blocks the raising thread through
        /// Invoke. Afterwards it re-hooks the events of every SSH connection and runs the mapping
        /// check again, because the change set can add connections.
        /// </summary>
        private void SshConnectionOnChanged(object sender, Dictionary<object, SshChangeAction> changes)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                           {
                               var window = new ChangesWindow(changes) {Owner = this};
                               window.ShowDialog();

                               // Reads the model from the application's main window rather than
                               // from this window's DataContext.
                               if (!(Application.Current.MainWindow.DataContext is MainWindowViewModel viewmodel))
                               {
                                   return;
                               }

                               foreach (var sc in viewmodel.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.SshConnections))
                               {
                                   SetSshEvents(sc);
                               }
                               CheckForMappingInterface(viewmodel.RendezvousConnections);
                           }), DispatcherPriority.Normal
            );
        }
        #endregion

        #region General events

        #region GUI Events
        /// <summary>
        /// Lets the user pick a .resi, .xml or any other file, and imports it into the current
        /// model. Nothing happens when the file dialog is not confirmed or when DataContext is not
        /// a MainWindowViewModel.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Performance", 
            "CA1811:AvoidUncalledPrivateCode")]
        [Localizable(false)]
        private void Import_Execute(object sender, RoutedEventArgs e)
        {
            Logging.Debug("Import_Execute");

            var ofd = new OpenFileDialog
            {
                DefaultExt = ".resi",
                Filter = "ReSI config (.resi)|*.resi|XML files (.xml)|*.xml|All files (*.*)|*.*"
            };
            if (ofd.ShowDialog(Application.Current.MainWindow) != true)
                return;

            if (!(DataContext is MainWindowViewModel viewmodel))
            {
                return;
            }

            Import(viewmodel, ofd.FileName);
        }
        /// <summary>
        /// Asks for the password of the file being imported; the text shows only the file name. The
        /// dialog result is ignored, and whatever the box holds on close is handed back as the
        /// passphrase.
        /// </summary>
        private void importer_PasswordNeeded(object sender, PasswordNeededEventArgs e)
        {
            var vm = new AskCredentialsViewModel
            {
                Text = string.Format(ReSI_Resources.Properties.Resources.PasswordForImport, Path.GetFileName(e.Filename)),
                HintText = ReSI_Resources.Properties.Resources.PasswordForImportExplanation
            };
            var v = new AskCredentialView
            {
                Owner = this,
                DataContext = vm
            };
            v.ShowDialog();

            e.Passphrase = vm.Password;
        }

        /// <summary>
        /// Answers a name clash during import. Button 0 sets Rename, 1 leaves all flags unchanged
        /// and 2 sets DoImport to false. A dismissed dialog also changes nothing. The checkbox
        /// state goes into ApplyToAll. args.What is looked up in the resource manager to produce a
        /// localized name for the kind of item.
        /// </summary>
        private void importer_AlreadyExists(object sender, AlreadyExistsEventArgs args)
        {
            var config = new TaskDialogOptions
            {
                Title = string.Format(ReSI_Resources.Properties.Resources.AlreadyExists, ReSI_Resources.Properties.Resources.ResourceManager.GetString(args.What)),
                MainInstruction = string.Format(ReSI_Resources.Properties.Resources.AlreadyExists, ReSI_Resources.Properties.Resources.ResourceManager.GetString(args.What)),
                Owner = this,
                Content = string.Format(ReSI_Resources.Properties.Resources.Rename, args.Who, args.ToWho),
                VerificationText = ReSI_Resources.Properties.Resources.ApplyToAll
            };
            config.CustomButtons = new[]
            {
                ReSI_Resources.Properties.Resources._Yes,
                ReSI_Resources.Properties.Resources._No,
                ReSI_Resources.Properties.Resources._Do_not_import
            };
            config.MainIcon = VistaTaskDialogIcon.Information;
            var result = TaskDialog.Show(config);

            if (result.CustomButtonResult == null)
                return;

            Logging.Debug("Result: " + result.CustomButtonResult);
            switch (result.CustomButtonResult.Value)
            {
                case 0:
                    args.Rename = true;
                    break;


                case 1: /* Overwrite */
                    break;
                case 2:
                    args.DoImport = false;
                    break;
            }

            if (result.VerificationChecked != null)
            {
                args.ApplyToAll = result.VerificationChecked.Value;
            }
        }

        /// <summary>
        /// Autosave handler for ObjectChanged, run on the UI thread. It does nothing without a real
        /// model or when AutoSave is off. It saves only when XmlConfigurator reports the config as
        /// dirty and the model is not the placeholder. After a save it re-hooks all SSH events and
        /// runs the mapping check again.
        /// </summary>
        private void viewModel_ObjectChanged(object sender, EventArgs args)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                              {
                                                                  Logging.Debug("viewModel_ObjectChanged: " + sender.GetType());
                                                                  var viewModel = DataContext as MainWindowViewModel;
                                                                  if (viewModel == null)
                                                                      return;

                                                                  if (! viewModel.AutoSave)
                                                                  {
                                                                      Logging.Debug("No AutoSave, returning...");
                                                                      return;
                                                                  }

                                                                  viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);
                                                                  if (viewModel.ConfigIsDirty && !viewModel.IsDummy)
                                                                  {
                                                                      XmlConfigurator.SaveConfig(DataContext);
                                                                      viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);
                                                                      foreach (var rcon in viewModel.RendezvousConnections)
                                                                      {
                                                                          foreach (var sc in rcon.SshConnections)
                                                                          {
                                                                              SetSshEvents(sc);
                                                                          }
                                                                      }

                                                                      CheckForMappingInterface(viewModel.RendezvousConnections);
                                                                  }
                                                              }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Routes log entries marked ShowGui. Info becomes the status text through a queued call.
        /// Error opens ShowError, through Invoke when the entry is blocking, so the logging call
        /// returns only after the dialog is closed; otherwise the call is queued. Other severities
        /// are not shown here.
        /// </summary>
        private void Logging_EntryAdded(object sender, Logging.LoggingEventArgs e)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
                return;

            if (!e.ShowGui)
                return;

            switch (e.Severity)
            {
                case LoggingSeverity.Info:
                    Application.Current.Dispatcher.BeginInvoke((Action) (() =>
                    {
                        try
                        {
                            var viewModel = DataContext as MainWindowViewModel;
                            if (viewModel != null)
                                viewModel.StatusText = string.Format("{0}: {1}", "Info", e.Message);
                        }
                        catch (Exception ex)
                        {
                            Logging.Error(ex, false);
                        }
                    }), DispatcherPriority.Normal);
                    break;
                
                case LoggingSeverity.Error:
                    Logging.Debug("Error Blocking: " + e.IsBlocking);
                    if (e.IsBlocking)
                    {
                        Application.Current.Dispatcher.Invoke(() => { ShowError(e); });
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke((Action) (() => { ShowError(e); }));
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows at most one error at a time. If the window is not visible, a custom balloon slides
        /// in at the tray icon for 5000 ms, and double-clicking it shows the window. Otherwise a
        /// modal task dialog appears with the message, plus the exception message and stack trace
        /// in the expandable section. The status text is updated in both cases.
        /// </summary>
        private void ShowError(Logging.LoggingEventArgs e)
        {
            if (_errorIsVisible)
                return;
            
            var config = new TaskDialogOptions
                         {
                             Title = ReSI_Resources.Properties.Resources.Error,
                             MainInstruction = ReSI_Resources.Properties.Resources.ErrorOccured,
                             Owner = Application.Current.MainWindow
                         };

            if (!string.IsNullOrEmpty(e.Message))
            {
                // Content starts unset, so it ends up as a newline followed by the message.
                config.Content += string.Format("\n{0}", e.Message);
            }
            
            if (e.Exception != null)
            {
                config.ExpandedInfo = e.Exception.Message + "\n" + e.Exception.StackTrace;
            }

            config.AllowDialogCancellation = true;
            config.ExpandToFooter = true;
            config.CustomButtons = new[]
                                   {
                                       ReSI_Resources.Properties.Resources._OK
                                   };
            config.MainIcon = VistaTaskDialogIcon.Error;

            if (Application.Current == null)
                return;
            try
            {
                var viewModel = DataContext as MainWindowViewModel;
                if (viewModel != null)
                    viewModel.StatusText = string.Format("{0}: {1}", ReSI_Resources.Properties.Resources.Error, e.Message);


                // Currently, there are problems with native notifications in .net 4.6
                // this is why we do ignore the native notification, while
                // .net4.6 is not solved DotNetProjects/Hardcodet.NetNotifyIcon#102
                Logging.Debug("Visibility: " + Visibility);
                if(Visibility != Visibility.Visible)
                {
                    var viewmodel = new SysTrayPopUpViewModel
                                    {
                                        Header = ReSI_Resources.Properties.Resources.ErrorOccured,
                                        Severity = e.Severity,
                                        Message = e.Message
                                    };
                    var usercontrol = new SysTrayPopUp
                                      {
                                          DataContext = viewmodel
                                      };
                    usercontrol.MouseDoubleClick += delegate { Show(); };

                    TaskbarIcon.ShowCustomBalloon(usercontrol, PopupAnimation.Slide, 5000);
                }
                else
                {
                    // The flag is set just before the modal dialog and cleared in finally, so it
                    // covers exactly the time the dialog is open.
                    _errorIsVisible = true;
                    TaskDialog.Show(config);
                }
                
            }
            catch(Exception ex)
            {
                Logging.Error(ex, false);
            }
            finally
            {
                _errorIsVisible = false;
            }
        }
        
        [SuppressMessage(
            "Microsoft.Performance", 
            "CA1811:AvoidUncalledPrivateCode")]
        private void RemoveConfigPassword_Click(object sender, RoutedEventArgs e)
        {
            Logging.Debug("RemoveConfigPassword_Click");
            RemoveConfigPassword();
        }
        
        [SuppressMessage(
            "Microsoft.Performance", 
            "CA1811:AvoidUncalledPrivateCode")]
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Logging.Debug("Exit_Click");
            Close();
        }
        
        /// <summary>
        /// After a Yes confirmation, clears each operator's two remembered FBZ lists and each
        /// maintainer's remembered recording list. No save is called here.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Performance", 
            "CA1811:AvoidUncalledPrivateCode")]
        private void DeleteRemembered_Click(object sender, RoutedEventArgs e)
        {
            Logging.Debug("DeleteRemembered_Click");
            if (Application.Current == null || Application.Current.Dispatcher == null)
                return;

            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                              {
                                                                  var config = new TaskDialogOptions
                                                                               {
                                                                                   Title = ReSI_Resources.Properties.Resources.DeleteRemembered,
                                                                                   MainInstruction = ReSI_Resources.Properties.Resources.AskReallyRemove,
                                                                                   Owner = this
                                                                               };
                                                                  config.CustomButtons = new[]
                                                                                         {
                                                                                             ReSI_Resources.Properties.Resources._Yes,
                                                                                             ReSI_Resources.Properties.Resources._No
                                                                                         };
                                                                  config.MainIcon = VistaTaskDialogIcon.Information;
                                                                  var result = TaskDialog.Show(config);

                                                                  if (result.CustomButtonResult == null || result.CustomButtonResult.Value != 0)
                                                                  {
                                                                      return;
                                                                  }

                                                                  try
                                                                  {
                                                                      if (!(DataContext is MainWindowViewModel viewModel))
                                                                      {
                                                                          return;
                                                                      }

                                                                      foreach (var opr in viewModel.Operators)
                                                                      {
                                                                          opr.RememberedFbzList.Clear();
                                                                          opr.RememberedRecordingFbzList.Clear();
                                                                      }
                                                                      foreach (var maintainer in viewModel.Maintainers)
                                                                      {
                                                                          maintainer.RememberedRecordingFbzList.Clear();
                                                                      }
                                                                      
                                                                      Logging.Info(ReSI_Resources.Properties.Resources.DeleteRememberedDone);
                                                                  }
                                                                  catch (Exception ex)
                                                                  {
                                                                      Logging.Error(ex, true);
                                                                  }
                    }));
        }
        
        /// <summary>
        /// Runs the close sequence. A placeholder model closes without prompts. Otherwise the user
        /// confirms first, with a three-way save prompt when the config is dirty and a plain yes/no
        /// when it is not; a refusal sets e.Cancel and keeps the window open. After confirmation
        /// the sequence stops live connections, drops unsaved documents, saves the layout and
        /// window size or clears the temp cache, and handles USB settings. Exceptions are only
        /// logged, and the window still closes.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Performance", 
            "CA1811:AvoidUncalledPrivateCode")]
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            try
            {
                // A hidden window is shown and activated first, so the confirmation dialogs it
                // owns are visible.
                if (Visibility != Visibility.Visible)
                {
                    Show();
                    Activate();
                    Focus();
                }
                
                if (!(DataContext is MainWindowViewModel viewModel))
                {
                    return;
                }
                
                if (viewModel.IsDummy)
                {
                    // return and do nothing if Dummy is active
                    return;
                }
                
                if (viewModel.ConfigIsDirty)
                {
                    if (!AskSaveConfigAndClose())
                        e.Cancel = true;
                }
                else
                {
                    if (!AskReallyClose())
                        e.Cancel = true;
                }

                if (e.Cancel)
                    return;

                // Unsubscribed before the teardown, so errors logged from here on no longer open
                // dialogs.
                Logging.EntryAdded -= Logging_EntryAdded;

                // Only connected SSH sessions are stopped.
                foreach (var sc in viewModel.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.SshConnections).Where(sshconnection => sshconnection.IsConnected))
                {
                    // Stopping SSH-Connections due to handle possible NetFwInterop accesses
                    // for current conneciton
                    Logging.Debug(string.Format("Stopping SSH Connection '{0}' on Exit", sc.Address));
                    sc.Stop();
                }

                // cleanup MapInterface, in case it is installed for the current ReSI-Instance
                SshMappingInterface.Cleanup();

                // Still dirty means the user declined to save. The saved config is read back, and
                // documents whose connection IDs are missing from it are removed, so the layout
                // written below refers only to saved connections. ToList takes the matches before
                // removal starts.
                if (XmlConfigurator.IsConfigDirty(viewModel))
                {
                    // close documents whose connections are not in the saved config
                    var savedconfig = XmlConfigurator.LoadConfig<MainWindowViewModel>();
                    foreach (var document in viewModel.Documents.Where(rendezvousConnectionViewModel => savedconfig.RendezvousConnections.All(r => r.ID != rendezvousConnectionViewModel.RendezvousConnection.ID)).ToList())
                    {
                        viewModel.Documents.Remove(document);
                    }
                }

                // In read-only mode no layout or window size is written; only the temporary cache
                // file is deleted.
                if (AppEnvironment.IsReadOnly())
                {
                    // cleanup temp-cached phonebook, when readonly
                    var phonebookCacheFile = Path.Combine(Path.GetTempPath(), "ReSI-Phonebook");
                    if (File.Exists(phonebookCacheFile))
                        File.Delete(phonebookCacheFile);
                }
                else
                {
                    var serializer = new XmlLayoutSerializer(DockingManager);
                    using (var writer = new StreamWriter(Path.Combine(MainWindowViewModel.ReSIFolder(), "Docking-Config.xml")))
                    {
                        serializer.Serialize(writer);
                    }

                    // These values feed the size check in the constructor at the next start.
                    Logging.Debug(string.Format("Save Window State: {0}x{1} {2}", Width, Height, WindowState));
                    Properties.Settings.Default.Width = Width;
                    Properties.Settings.Default.Height = Height;
                    Properties.Settings.Default.WindowState = WindowState.ToString();                        
                    Properties.Settings.Default.Save();
                }

                if (AppEnvironment.IsUsb())
                {
                    // save user.config an restore local user.config
                    var localsettings = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "user.config");
                    var usbsettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);

                    if (File.Exists(usbsettings.FilePath))
                    {
                        // only save user.config, when not in read-only-mode
                        if (!AppEnvironment.IsReadOnly())
                        {
                            Logging.Debug(string.Format("Saving {0} to local user.config", usbsettings.FilePath));
                            File.Copy(usbsettings.FilePath, localsettings, true);
                        }
                        
                        // delete user.config
                        var temppath = new DirectoryInfo(usbsettings.FilePath);
                        Logging.Debug("Removing User.config: " + usbsettings.FilePath);
                        temppath.Parent.Parent.Delete(true);
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error(ex, false);
            }
        }

        /// <summary>
        /// Returns true when closing may go ahead. Yes saves the config. No reads the saved config
        /// back, discards the result and continues without writing. Cancel, or a dialog closed
        /// without a button, returns false.
        /// </summary>
        private bool AskSaveConfigAndClose()
        {
            var config = new TaskDialogOptions
                         {
                             Title = ReSI_Resources.Properties.Resources.UnsafedChanges,
                             MainInstruction = ReSI_Resources.Properties.Resources.ThereAreUnsafedChanges,
                             Owner = this,
                             Content = ReSI_Resources.Properties.Resources.SaveBeforeClosing
                         };
            config.CustomButtons = new[]
                                   {
                                       ReSI_Resources.Properties.Resources._Yes,
                                       ReSI_Resources.Properties.Resources._No,
                                       ReSI_Resources.Properties.Resources._Cancel
                                   };
            config.MainIcon = VistaTaskDialogIcon.Information;
            var result = TaskDialog.Show(config);

            if (result.CustomButtonResult == null)
                return false;
            switch (result.CustomButtonResult.Value)
            {
                case 0:
                    XmlConfigurator.SaveConfig(DataContext);
                    break;
                case 1:
                    if (!(DataContext is MainWindowViewModel))
                    {
                        return false;
                    }
                    
                    XmlConfigurator.LoadConfig<MainWindowViewModel>();
                    break;
                case 2:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only for button 0 (Yes). A dismissed dialog counts as No.
        /// </summary>
        private bool AskReallyClose()
        {
            var config = new TaskDialogOptions
                         {
                             Title = ReSI_Resources.Properties.Resources.ReallyClose,
                             MainInstruction = ReSI_Resources.Properties.Resources.AreYouSureToExit,
                             Owner = this
                         };
            config.CustomButtons = new[]
                                   {
                                       ReSI_Resources.Properties.Resources._Yes,
                                       ReSI_Resources.Properties.Resources._No
                                   };
            config.MainIcon = VistaTaskDialogIcon.Information;
            var result = TaskDialog.Show(config);

            if (result.CustomButtonResult == null)
                return false;

            return result.CustomButtonResult.Value == 0;
        }

        #region Commands

        /// <summary>
        /// The command is enabled only while a password is stored in the settings.
        /// </summary>
        private void RemovePw_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ! string.IsNullOrEmpty(Properties.Settings.Default.ConfigPassword); 
        }
        #endregion
     
        #region Title-Toolbar SelectorControl
       
        /// <summary>
        /// The sender is either the list item or the connection itself. Each connection gets at
        /// most one document, matched by ID: an existing one is selected, otherwise a new one is
        /// added and selected.
        /// </summary>
        private void RendezvousConnectionList_OnElementClick(object sender, RoutedEventArgs e)
        {
            Logging.Debug("RendezvousConnectionList_OnElementClick");

            RendezvousConnection rcon = null;

            if (sender is ListViewItem)
            {
                rcon = ((ListViewItem) sender).Content as RendezvousConnection;
            }
            if (sender is RendezvousConnection)
            {
                rcon = (RendezvousConnection)sender;
            }
            
            var viewModel = DataContext as MainWindowViewModel;

            if (rcon == null || viewModel == null) return;

            if (viewModel.Documents.All(d => d.RendezvousConnection.ID != rcon.ID))
            {
                var doc = new RendezvousConnectionViewModel(rcon);
                viewModel.Documents.Add(doc);
                viewModel.SelectedDocument = doc;
            }
            else
            {
                viewModel.SelectedDocument = viewModel.Documents.First(d => d.RendezvousConnection.ID == rcon.ID);
            }
        }
        #endregion
        
        /// <summary>
        /// Keeps Documents in step with the docking manager, so a later click on the same
        /// connection creates a new document rather than selecting the closed one. When no
        /// documents are left, the selection is cleared.
        /// </summary>
        private void DockingManager_OnDocumentClosed(object sender, AvalonDock.DocumentClosedEventArgs e)
        {
            var dataContext = DataContext as MainWindowViewModel;
            var documentClosed = e.Document.Content as RendezvousConnectionViewModel;

            if (dataContext == null || documentClosed == null) return;

            dataContext.Documents.Remove(documentClosed);
            if (!dataContext.Documents.Any())
            {
                dataContext.SelectedDocument = null;
            }
        }

        /// <summary>
        /// Opens the link stored in a resource string through Process.Start. Any failure is shown
        /// as an error.
        /// </summary>
        private void elvoliaIcon_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(ReSI_Resources.Properties.Resources.ElvoliaLink);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// Changes the config password through two prompts. The old entry must match the current
        /// password as plain text, or an error is shown and nothing changes. The new password must
        /// be confirmed and cannot be empty. The stored password is removed before the new one may
        /// be stored. ChangePassword then re-encrypts the keys with the latest version, and
        /// ConfigPassword is switched over. The config is saved here only when the new password is
        /// remembered.
        /// </summary>
        private void ChangeConfigPassword_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as MainWindowViewModel;
            if (viewmodel == null)
                return;

            // Ask for old Password
            var vm = new AskCredentialsViewModel
                     {
                         Text = ReSI_Resources.Properties.Resources.OldPasswordMainConfig,
                         AskForSave = false,
                         EnableCancel = true
                     };
            var v = new AskCredentialView
                    {
                        Owner = this,
                        DataContext = vm
                    };
            
            var dialogresult = v.ShowDialog();
            if(dialogresult != null && !(bool)dialogresult)
            {
                return;
            }

            if (ConfigCrypto.ToInsecureString(vm.Password) != ConfigCrypto.ToInsecureString(ConfigPassword))
            {
                Logging.Error(ReSI_Resources.Properties.Resources.WrongPassword, true);
                return;
            }

            // Enter new Password
            var vm2 = new AskCredentialsViewModel
                     {
                         Text = ReSI_Resources.Properties.Resources.NewPasswordMainConfig,
                         AskForSave = !AppEnvironment.IsUsb(),
                         RequireConfirmation = true,
                         EnableCancel = true,
                         AllowEmpty = false
                     };
            var v2 = new AskCredentialView
                    {
                        Owner = this,
                        DataContext = vm2
                    };

            var dialogresult2 = v2.ShowDialog();
            if(dialogresult2 != null && !(bool)dialogresult2)
            {
                return;
            }

            RemoveConfigPassword();
            
            var newPassword = vm2.Password;
            
            if(vm2.SavePassword)
                SaveConfigPassword(vm2.Password);
            
            try
            {
                ChangePassword(viewmodel, newPassword, XmlConfigurator.LatestConfigVersion);
                
                ConfigPassword = newPassword;

                if(vm2.SavePassword)
                {
                    XmlConfigurator.SaveConfig(viewmodel);
                    viewmodel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(viewmodel);
                }
                
                Logging.Info(ReSI_Resources.Properties.Resources.ChangedPassword);

            }
            catch(Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        /// <summary>
        /// Re-encrypts in memory: the config's ClearKey into Key, and each maintainer's and
        /// operator's private ClearKey into its Key, all with the given password and version.
        /// Nothing is written to disk here; the callers save. It serves both password changes and
        /// the 1.1 upgrade.
        /// </summary>
        private void ChangePassword(MainWindowViewModel viewModel, SecureString newpassword, Version configVersion)
        {
            viewModel.Key = ConfigCrypto.Encrypt(viewModel.ClearKey, newpassword, configVersion);

            foreach (var maintainer in viewModel.Maintainers)
            {
                maintainer.PrivateKey.Key = ConfigCrypto.Encrypt(maintainer.PrivateKey.ClearKey, newpassword, configVersion);
            }
            foreach (var opr in viewModel.Operators)
            {
                opr.PrivateKey.Key = ConfigCrypto.Encrypt(opr.PrivateKey.ClearKey, newpassword, configVersion);
            }
        }

        #region ssh
        /// <summary>
        /// Removing before adding lets this method be called again after every load, import, change
        /// or save without attaching any handler twice. For ordinary events, removing a handler
        /// that is not attached has no effect.
        /// </summary>
        private void SetSshEvents(SshConnection sshConnection)
        {
            ClearSshEvents(sshConnection);
            
            sshConnection.HostKeyVerificationNeeded += sshConnection_HostKeyVerificationNeeded;
            sshConnection.LoginPassphraseNeeded += sshConnection_LoginPassphraseNeeded;
            sshConnection.PrivateKeyPassphraseNeeded += sshConnection_PrivateKeyPassphraseNeeded;
            sshConnection.SmartCardPinNeeded += SshConnectionOnSmartCardPinNeeded;
            sshConnection.ConnectionStatusChanged += ConnectionStatusChanged;
            sshConnection.Changed += SshConnectionOnChanged;
            sshConnection.WaitForSmartCard += SshConnectionOnWaitForSmartCard;
            sshConnection.WaitForOidc += SshConnectionOnWaitForOidc;

        }

        private void ClearSshEvents(SshConnection sshConnection)
        {
            sshConnection.HostKeyVerificationNeeded -= sshConnection_HostKeyVerificationNeeded;
            sshConnection.LoginPassphraseNeeded -= sshConnection_LoginPassphraseNeeded;
            sshConnection.PrivateKeyPassphraseNeeded -= sshConnection_PrivateKeyPassphraseNeeded;
            sshConnection.SmartCardPinNeeded -= SshConnectionOnSmartCardPinNeeded;
            sshConnection.ConnectionStatusChanged -= ConnectionStatusChanged;
            sshConnection.Changed -= SshConnectionOnChanged;
            sshConnection.WaitForSmartCard -= SshConnectionOnWaitForSmartCard;
            sshConnection.WaitForOidc -= SshConnectionOnWaitForOidc;
        }
        #endregion
        
        /// <summary>
        /// Offers the mapping-interface driver only when some forwarding of some SSH connection has
        /// IsS7 set and GetMappingInterface returns null. A decline or a dismissed dialog sets
        /// DelayMappingTask, so later checks return before asking again while that flag stays set.
        /// Yes runs InstallDriver.
        /// </summary>
        private void CheckForMappingInterface(ObservableCollection<RendezvousConnection> rendezvousConnections)
        {
            var needsMapInterface = false;
            if(rendezvousConnections.Any(r => r.SshConnections.Any(s => s.Forwardings.Any(fw => fw.IsS7))))
                    needsMapInterface = true;

            if(!needsMapInterface)
                return;

            if (SshMappingInterface.GetMappingInterface() != null)
                return;
            
            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                              {
                                                                  var viewmodel = Application.Current.MainWindow.DataContext as MainWindowViewModel;
                                                                  if(viewmodel == null)
                                                                      return;
                                                                  
                                                                  if (viewmodel.DelayMappingTask)
                                                                  {
                                                                      return;
                                                                  }
                                                                  
                                                                  var result = TaskDialog.Show(new TaskDialogOptions
                                                                                               {
                                                                                                   Title = ReSI_Resources.Properties.Resources.InstallMappingInterfaceNeeded,
                                                                                                   MainInstruction = ReSI_Resources.Properties.Resources.InstallMappingInterfaceQuestion,
                                                                                                   Content = ReSI_Resources.Properties.Resources.InstallMappingInterfaceNeededLong,
                                                                                                   Owner = Application.Current.MainWindow,
                                                                                                   MainIcon = VistaTaskDialogIcon.Shield,
                                                                                                   CustomButtons = new[] 
                                                                                                                   { 
                                                                                                                       ReSI_Resources.Properties.Resources._Yes, 
                                                                                                                       ReSI_Resources.Properties.Resources._No
                                                                                                                   }
                                                                                               }
                    );
                    
                    if (result.CustomButtonResult == null || result.CustomButtonResult.Value != 0)
                    {
                        viewmodel.DelayMappingTask = true;
                        return;
                    }
                    
                    SshMappingInterface.InstallDriver();
                }));
        }

        #region titleBar

        /// <summary>
        /// provides logic to toggle the settings dialog
        /// with certain tags. Default for
        /// the gear icon is the standard sequence
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Control is ignored. The Tag string and the current model are
            // passed to the settings view model.
            var btn = sender as Control;
            if (btn == null)
                return;

            var viewmodel = new SettingsViewModel(DataContext as MainWindowViewModel, btn.Tag as string);
            var view = new SettingsView()
                       {
                           DataContext = viewmodel,
                           Owner = this
                       };
            view.ShowDialog();
        }


        /// <summary>
        /// Opens the log file
        /// </summary>
        private void ShowLogFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Process.Start with a file path opens the log file with its associated program.
                // Failures are shown as errors.
                Process.Start(Logging.Logfile);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        /// <summary>
        /// Opens the history window
        /// </summary>
        private void History_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as MainWindowViewModel;
            if (viewmodel == null)
                return;

            // The history window is non-modal and owned by this window. It gets the model's
            // HistoryEntries as its data.
            var model = new HistoryViewModel
                             {
                                 HistoryEntries = viewmodel.HistoryEntries
                             };
            new HistoryWindow
            {
                DataContext = model,
                Owner = this
            }.Show();
        }

        /// <summary>
        /// Toggles visibility of main window
        /// </summary>
        [SuppressMessage(
            "Microsoft.Performance", 
            "CA1811:AvoidUncalledPrivateCode")]
        private void ShowHideMainWindow_Cick(object sender, RoutedEventArgs routedEventArgs)
        {
            // When hidden, every application window is shown, and only the main window is
            // activated and focused. When visible, every application window is hidden, terminals
            // and history windows included.
            if (Visibility != Visibility.Visible)
            {
                foreach (Window window in Application.Current.Windows)
                {
                    window.Show();

                    if (! Equals(window, Application.Current.MainWindow))
                        continue;

                    window.Activate();
                    window.Focus();
                }
            }
            else
            {
                foreach (var item in Application.Current.Windows)
                {
                    ((Window)item).Hide();
                }
            }
        }

        private void OpenHandbook_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the major and minor parts of the assembly version fill the ManualLink
                // format, so builds that differ only in the later parts open the same link.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var url = string.Format(ReSI_Resources.Properties.Resources.ManualLink, version.Major, version.Minor);
                Logging.Debug("Opening Link: " + url);
                Process.Start(url);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        private void UpdateLocalConfig_Click(object sender, RoutedEventArgs e)
        {
            // Allows only one run at a time. A task that has finished, whether it succeeded or
            // failed, allows a new one.
            if(_configUpdateTask != null && !_configUpdateTask.IsCompleted)
            {
                Logging.Info(ReSI_Resources.Properties.Resources.ConfigUpdateTaskAlreadyRunning);
                return;
            }

            var context = DataContext;
            if (!(context is MainWindowViewModel viewmodel))
            {
                return;
            }

            // Runs on a thread-pool task and turns off ConfigUpdateEnabled while it works. The
            // finally block always restores it through SetConfigUpdateEnabled, even when a
            // connection throws.
            _configUpdateTask = Task.Factory.StartNew(() => 
                                                  {
                                                      try
                                                      {
                                                          viewmodel.ConfigUpdateEnabled = false;
                                                          
                                                          // Both lists are copied, so the loops walk
                                                          // snapshots. Service boxes, connected or connecting
                                                          // rendezvous connections and those without SSH
                                                          // connections are skipped, as are SSH connections
                                                          // marked NoShellParsing.
                                                          foreach (var rendezvousConnection in new List<RendezvousConnection>(viewmodel.RendezvousConnections.Where(r => ! r.IsServiceBox && ! r.IsConnected && ! r.IsConnecting && r.SshConnections.Any())))
                                                          {
                                                              foreach (var sshConnection in new List<SshConnection>(rendezvousConnection.SshConnections.Where(sshConnection => !sshConnection.NoShellParsing)))
                                                              {
                                                                  // Each connection is started and stopped in turn,
                                                                  // blocking the worker thread. The history reason is
                                                                  // "Config Update" only when history is enabled in
                                                                  // the settings, otherwise empty. An exception ends
                                                                  // the whole run and is shown.
                                                                  sshConnection.StartBlocking(rendezvousConnection.Maintainer, rendezvousConnection, Properties.Settings.Default.ActivateHistory ? "Config Update" : "", true);
                                                                  sshConnection.StopBlocking();
                                                              }
                                                          }
                                                      }
                                                      catch(Exception ex)
                                                      {
                                                          Logging.Error(ex, true);
                                                      }
                                                      finally
                                                      {
                                                          viewmodel.SetConfigUpdateEnabled(null, null);
                                                      }

                                                  });
        }

        /// <summary>
        /// Keeps one terminal window per SSH connection. If a window for the selected connection is
        /// already open, it is restored and focused. Otherwise a new owned terminal is created,
        /// tracked in Terminals and removed from there when it closes.
        /// </summary>
        private void StartTerminal_Click(object sender, ExecutedRoutedEventArgs e)
        {
            var viewmodel = DataContext as MainWindowViewModel;
            if (viewmodel == null)
            {
                return;
            }

            var doc = viewmodel.SelectedDocument as RendezvousConnectionViewModel;
            if (doc == null)
            {
                return;
            }

            var sshcon = doc.SelectedConnection as SshConnection;
            if (sshcon == null)
            {
                return;
            }
            
            // Every window in Terminals is expected to carry an SshTerminalViewModel as its
            // DataContext; the lookup compares its Connection by reference.
            var t = viewmodel.Terminals.FirstOrDefault(terminal => ((SshTerminalViewModel) terminal.DataContext).Connection == sshcon);
            if (t != null)
            {
                t.WindowState = WindowState.Normal;
                t.Activate();
                t.Focus();
                return;
            }

            var view = new SshTerminal(sshcon)
                       {
                           Owner = this
                       };
            view.Closed += (a, b) => { viewmodel.Terminals.Remove(view); };
            viewmodel.Terminals.Add(view);
            view.Show();
        }

        private void Search_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var viewmodel = DataContext as MainWindowViewModel;
            
            if (viewmodel == null)
                return;
            
            // Makes the main view model the selected document so that pane is active, then focuses
            // the text box named "SearchTextbox" if it is found.
            viewmodel.SelectedDocument = viewmodel;
            var searchbox = UIHelper.FindChild<TextBox>(Application.Current.MainWindow, "SearchTextbox");
            if (searchbox != null) searchbox.Focus();
        }
       
        /// <summary>
        /// Builds a string of size letters from A to Z using a cryptographic random generator. Each
        /// letter reads 4 random bytes as a UInt32 and uses the value modulo 26 as an offset from
        /// 'A'. Example: a value of 27 gives 27 % 26 = 1, which is 'B'. A size of 24 yields 24
        /// letters.
        /// </summary>
        private string RandomString(int size)
        {
            var builder = new StringBuilder();
            using (var random = new RNGCryptoServiceProvider())
            {
                var buffer = new byte[4];
                for (var i = 0; i < size; i++)
                {
                    random.GetBytes(buffer);
                    var ch = (char) ('A' + BitConverter.ToUInt32(buffer, 0) % 26);
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        private void ToggleDetails_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var viewmodel = DataContext as MainWindowViewModel;
            if (viewmodel == null)
                return;

            // Flips the details view on or off.
            viewmodel.ShowDetails = !viewmodel.ShowDetails;
        }
        #endregion
    }
}
