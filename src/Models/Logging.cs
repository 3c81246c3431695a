/*
 * Wraps log4net in a static facade that configures itself on first use and mirrors each accepted
 * entry to the EntryAdded and ErrorOccured events. Each logging method calls Init if needed, drops
 * entries below the root logger's level, raises the events, then writes through log4net. Until
 * Init has created the rolling file appender, raised entries are also queued in DelayedEntries and
 * replayed once it exists; in a read-only environment a final Init discards the queue instead. The
 * log file goes under APPDATA, a test folder, or next to the executable for USB use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using log4net.Util;

namespace ReSI.Models
{
    public static class Logging
    {
        /// <summary>
        /// The logger every write goes through, created once in Init under the App type's name.
        /// </summary>
        private static ILog _log;
        private static Logger _rootLogger;
        private static ConsoleAppender _consoleAppender;
        private static RollingFileAppender _fileAppender;
        /// <summary>
        /// Set only by a final Init in a read-only environment; from then on RaiseEntryAdded stops
        /// queueing.
        /// </summary>
        private static bool _noFileAppender;
        /// <summary>
        /// Entries raised before the file appender exists, in arrival order; emptied by
        /// WriteDelayedEntries or by a final read-only Init.
        /// </summary>
        private static readonly List<LoggingEventArgs> DelayedEntries = new List<LoggingEventArgs>();

        public static string Logfile { get; private set; }

        public static event EventHandler<LoggingEventArgs> EntryAdded;
        public static event EventHandler<LoggingEventArgs> ErrorOccured;

        /// <summary>
        /// Every constructor sets ShowGui to true, overriding the false initializer, and stamps
        /// DateTime with local time at creation; callers turn ShowGui off through an object
        /// initializer.
        /// </summary>
        public class LoggingEventArgs : EventArgs
        {
            /// <summary>
            /// The message is taken from exception.Message, so exception must not be null here;
            /// severity is Error.
            /// </summary>
            public LoggingEventArgs(Exception exception)
            {
                Message = exception.Message;
                Exception = exception;
                Severity = LoggingSeverity.Error;
                DateTime = DateTime.Now;
                ShowGui = true;
            }

            /// <summary>
            /// Keeps the caller's message instead of exception.Message, so a null exception does
            /// not throw here.
            /// </summary>
            public LoggingEventArgs(Exception exception, string message)
            {
                Exception = exception;
                Message = message;
                Severity = LoggingSeverity.Error;
                DateTime = DateTime.Now;
                ShowGui = true;
            }

            public LoggingEventArgs(LoggingSeverity severity, string message)
            {
                Message = message;
                Severity = severity;
                DateTime = DateTime.Now;
                ShowGui = true;
            }

            public LoggingEventArgs(LoggingSeverity severity, Exception exception, string message)
            {
                Message = message;
                Exception = exception;
                Severity = severity;
                DateTime = DateTime.Now;
                ShowGui = true;
            }


            public LoggingSeverity Severity { get; private set; }
            public Exception Exception { get; private set; }
            public string Message { get; private set; }
            public DateTime DateTime { get; private set; }
            public bool IsBlocking { get; set; } = false;
            public bool ShowGui { get; set; } = false;

        }

        /// <summary>
        /// Can be called repeatedly: the console appender and _log are created once, and once
        /// _fileAppender exists the method returns before building another. Every call sets the
        /// root level to Debug with a debugger attached, otherwise Info, replacing any level chosen
        /// through SetLogLevel.
        /// </summary>
        public static void Init(bool final = false)
        {
            _rootLogger = ((Hierarchy)LogManager.GetRepository()).Root;
            _rootLogger.Level = LogManager.GetRepository().LevelMap[System.Diagnostics.Debugger.IsAttached ? "Debug" : "Info"];
            PatternLayout pattern = new PatternLayout("%date [%thread] %-5level %logger [%properties] - %message%newline")
            {
                Header = "[Log opening]\r\n",
                Footer = "[Log closing]\r\n"
            };
            pattern.ActivateOptions();
            if (System.Diagnostics.Debugger.IsAttached && _consoleAppender == null)
            {
                _consoleAppender = new ConsoleAppender
                {
                    Layout = pattern
                };

                _consoleAppender.ActivateOptions();
                BasicConfigurator.Configure(_consoleAppender);
            }
            if (_log == null)
            {
                _log = LogManager.GetLogger(typeof(App));
            }

            // In a read-only environment no file appender is ever made, so the final call drops
            // the entries held back, since they could never be written, and no more are queued.
            if (AppEnvironment.IsReadOnly() && final)
            {
                DelayedEntries.Clear();
                _noFileAppender = true;
            }

            if (AppEnvironment.IsReadOnly() || _fileAppender!=null )
            {
                return;
            }

            PatternString patternfilename = new PatternString(AppEnvironment.IsTest() ? @"%env{APPDATA}\ReSI-Test\ReSI-GUI.log" : @"%env{APPDATA}\ReSI\ReSI-GUI.log");
            if (AppEnvironment.IsUsb())
            {
                // For USB use the log sits beside the executable, replacing the APPDATA path
                // chosen above.
                patternfilename = new PatternString(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReSI-GUI.log"));
            }

            Logfile = patternfilename.Format();

            // Rolls at 10 MiB (10,485,760 bytes) and keeps 5 backups, so at most six files; the
            // active file keeps its fixed name while older ones get numbered names.
            _fileAppender = new RollingFileAppender
            {
                AppendToFile = true,
                File = patternfilename.Format(),
                Layout = pattern,
                MaxFileSize = 10 * 1024 * 1024,
                Name = "GuiRollingLogFileAppender",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 5,
                StaticLogFileName = true,
            };
            _fileAppender.ActivateOptions();
            BasicConfigurator.Configure(_fileAppender);
            // Logged after _fileAppender is set, so it is written at once, ahead of the replayed
            // entries.
            Debug("Started Logger to " + patternfilename.Format());
            WriteDelayedEntries();
        }

        /// <summary>
        /// Replays queued entries through _log, each checked again against the current root level;
        /// the file shows the replay time, not the entry's own DateTime. Any other severity is
        /// skipped.
        /// </summary>
        private static void WriteDelayedEntries()
        {
            if (!DelayedEntries.Any())
            {
                return;
            }
            // _fileAppender is already set when this runs, so these Debug calls don't add to
            // DelayedEntries while the loop walks it.
            Debug("Writing delayed Entries to log...");
            foreach (var e in DelayedEntries)
            {
                switch (e.Severity)
                {
                    case LoggingSeverity.Debug:
                        if (_rootLogger.Level <= Level.Debug)
                        {
                            _log.Debug(e.Message, e.Exception);
                        }
                        break;
                    case LoggingSeverity.Info:
                        if (_rootLogger.Level <= Level.Info)
                        {
                            _log.Info(e.Message, e.Exception);
                        }
                        break;
                    case LoggingSeverity.Error:
                        if (_rootLogger.Level <= Level.Error)
                        {
                            _log.Error(e.Message, e.Exception);
                        }
                        break;
                    default:
                        break;
                }

            }
            DelayedEntries.Clear();
            Debug("Writing delayed Entries to log... done");
        }

        /// <summary>
        /// The name is looked up in log4net's level map, for example "Warn"; any level above Debug
        /// also hides the confirmation message below.
        /// </summary>
        public static void SetLogLevel(string loglevel)
        {
            if (_rootLogger == null)
            {
                Init();
            }
            if (_rootLogger != null)
            {
                _rootLogger.Level = LogManager.GetRepository().LevelMap[loglevel];
                Debug("Changed LogLevel to: " + _rootLogger.Level);
            }
        }

        /// <summary>
        /// obj is turned into its string for the event, so it must not be null. The level check
        /// comes first, so a filtered entry raises no event and is not queued.
        /// </summary>
        public static void Info(object obj)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Info)
            {
                return;
            }
            RaiseEntryAdded(new LoggingEventArgs(LoggingSeverity.Info, obj.ToString()));
            if (_log != null)
            {
                _log.Info(obj);
            }
        }

        /// <summary>
        /// A format that doesn't match args is logged as an error and the entry goes on with an
        /// empty message. A call with only a string argument binds here rather than to
        /// Info(object), so braces in that text are read as placeholders.
        /// </summary>
        public static void Info(string format, params object[] args)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Info)
            {
                return;
            }
            string message = "";
            try
            {
                message = string.Format(format, args);
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
            RaiseEntryAdded(new LoggingEventArgs(LoggingSeverity.Info, message));
            if (_log != null)
            {
                _log.Info(message);
            }
        }

        /// <summary>
        /// An exception argument supplies its own Message, anything else goes through ToString;
        /// showMessageBox only sets ShowGui on the event.
        /// </summary>
        public static void Error(object obj, bool showMessageBox = true)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Error)
            {
                return;
            }
            if (obj is Exception)
            {
                RaiseEntryAdded(new LoggingEventArgs((Exception)obj) {ShowGui = showMessageBox});
            }
            else
            {
                RaiseEntryAdded(new LoggingEventArgs(LoggingSeverity.Error, obj.ToString()) { ShowGui = showMessageBox });
            }
            if (_log != null)
            {
                _log.Error(obj);
            }
        }
        public static void Error(object obj, bool raiseevent, bool isblocking)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Error)
            {
                return;
            }
            if (obj is Exception)
            {
                RaiseEntryAdded(new LoggingEventArgs((Exception)obj) { IsBlocking = isblocking, ShowGui = raiseevent });
            }
            else
            {
                RaiseEntryAdded(new LoggingEventArgs(LoggingSeverity.Error, obj.ToString()) { IsBlocking = isblocking, ShowGui = raiseevent });
            }
            if (_log != null)
            {
                _log.Error(obj);
            }
        }
        /// <summary>
        /// A string obj becomes the event message. Any other obj reaches only log4net while the
        /// event takes e.Message, so e must then be non-null.
        /// </summary>
        public static void Error(object obj, Exception e,  bool raiseevent = true)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Error)
            {
                return;
            }
            if (obj is String)
            {
                RaiseEntryAdded(new LoggingEventArgs(e, obj as string) { ShowGui = raiseevent });
            }
            else
            {
                RaiseEntryAdded(new LoggingEventArgs(e) { ShowGui = raiseevent });
            }
            if (_log != null)
            {
                _log.Error(obj, e);
            }
        }

        public static void Error(object obj, Exception e,  bool raiseevent, bool isblocking)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Error)
            {
                return;
            }
            if (obj is String)
            {
                RaiseEntryAdded(new LoggingEventArgs(e, obj as string) { ShowGui = raiseevent, IsBlocking = isblocking });
            }
            else
            {
                RaiseEntryAdded(new LoggingEventArgs(e) { ShowGui = raiseevent , IsBlocking = isblocking });
            }
            if (_log != null)
            {
                _log.Error(obj, e);
            }
        }

        [Localizable(false)]
        public static void Debug(object obj)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Debug)
            {
                return;
            }
            RaiseEntryAdded(new LoggingEventArgs(LoggingSeverity.Debug, obj.ToString()));
            if (_log != null)
            {
                _log.Debug(obj);
            }
        }

        [Localizable(false)]
        public static void Debug(string obj, Exception e)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Debug)
            {
                return;
            }
            RaiseEntryAdded(new LoggingEventArgs(LoggingSeverity.Debug, e, obj));
            if (_log != null)
            {
                _log.Debug(obj, e);
            }
        }

        [Localizable(false)]
        public static void Debug(string format, params object[] args)
        {
            if (_rootLogger == null)
            {
                Init();
            }

            if (_rootLogger == null || _rootLogger.Level > Level.Debug)
            {
                return;
            }
            string message = "";
            try
            {
                message = string.Format(format, args);
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
            RaiseEntryAdded(new LoggingEventArgs(LoggingSeverity.Debug, message));
            if (_log != null)
            {
                _log.Debug(message);
            }
        }

        /// <summary>
        /// Every entry goes to EntryAdded, errors also go to ErrorOccured, and entries are queued
        /// until the file appender exists or the final Init of a read-only environment. ShowGui is
        /// passed along but does not stop ErrorOccured here.
        /// </summary>
        private static void RaiseEntryAdded(LoggingEventArgs e)
        {
            EventHandler<LoggingEventArgs> handler = EntryAdded;
            if (handler != null)
            {
                // Static events pass null as sender; handlers run on the logging thread before the
                // entry reaches log4net.
                handler(null, e);
            }

            if (e.Severity == LoggingSeverity.Error)
            {
                RaiseErrorOccured(e);
             }               

            if (_fileAppender == null && !_noFileAppender)
            {
                DelayedEntries.Add(e);
            }
        }

        private static void RaiseErrorOccured(LoggingEventArgs e)
        {
            EventHandler<LoggingEventArgs> handler = ErrorOccured;
            if (handler != null)
            {
                handler(null, e);
            }
        }

    }
}
