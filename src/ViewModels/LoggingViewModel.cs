/*
 * Feeds the log pane. It turns every `Logging.EntryAdded` event into a `LoggingEntry` on the UI
 * dispatcher, caps the list at the `GuiMaxLogEntries` setting and persists the chosen minimum
 * severity. The constructor restores that severity from settings, falling back to Info, then
 * subscribes to the logging event.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ReSI.Models;

namespace ReSI.ViewModels
{
    public class LoggingViewModel : ToolViewModel
    {
        private LoggingSeverity _minLogLevel;
        public ObservableCollection<LoggingEntry> LoggingEntries { get; set; }

        /// <summary>
        /// The id the log pane is saved under in the window layout.
        /// </summary>
        public string ContentId => "Logging";

        public LoggingSeverity MinLogLevel
        {
            get => _minLogLevel;
            set
            {
                // Every assignment, including the one in the constructor, writes the setting and
                // saves it at once.
                Set(ref _minLogLevel, value);
                Properties.Settings.Default.MinLogLevel = _minLogLevel.ToString();
                Properties.Settings.Default.Save();
            }
        }

        public LoggingViewModel()
        {
            LoggingEntries = new ObservableCollection<LoggingEntry>();
            Title = "Logging";
            // Parsing ignores case; on failure the fallback Info is also saved through the setter.
            if (System.Enum.TryParse(Properties.Settings.Default.MinLogLevel, true, out LoggingSeverity level))
            {
                MinLogLevel = level;
            }
            else
            {
                Logging.Debug("Failed to parse MinLogLevel");
                MinLogLevel = LoggingSeverity.Info;
            }

            Logging.EntryAdded += Logging_EntryAdded;
        }


        private void Logging_EntryAdded(object sender, Logging.LoggingEventArgs e)
        {
            var entry = new LoggingEntry
            {
                Severity = e.Severity,
                Message = e.Message,
                DateTime = e.DateTime
            };
            
            // Entries raised when no WPF `Application` exists are dropped.
            if (System.Windows.Application.Current == null) { return; }
            // Queued asynchronously, so the logging caller on any thread does not wait for the UI.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    LoggingEntries.Add(entry);
                    // At most one oldest entry is dropped per add; with a limit of 500, the 501st
                    // entry removes the first.
                    if (LoggingEntries.Count > Properties.Settings.Default.GuiMaxLogEntries)
                    {
                        LoggingEntries.Remove(LoggingEntries.First());
                    }
                }
                catch (System.Exception ex)
                {
                    // The failure is logged without a message box.
                    Logging.Error(ex, showMessageBox: false);
                }
                
            }));
           
        }



    }
}
