/*
 * Keeps an in-memory list of SSH known-host entries in step with a known_hosts file. The file sits
 * in a .ssh folder under the user profile, or under the application folder when
 * AppEnvironment.IsUsb is true. The constructor settles the path, creates the folder and an empty
 * file if needed, and starts a FileSystemWatcher whose Changed events reparse the whole file; it
 * does not parse, so the list stays empty until ParseKnownHostsFile is called or the watcher
 * fires. Parsing and appending share one lock, so they never overlap. In read-only mode nothing on
 * disk is created or written, no watcher exists, and entries live only in memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.SSH
{
    public class SshKnownHostsFile
    {
        /// <summary>
        /// Stays null in read-only mode, because the constructor returns before creating it; every
        /// use checks for null.
        /// </summary>
        private readonly FileSystemWatcher _watcher;

        public ObservableCollection<SshKnownHostsFileEntry> KnownHostsEntries { get; private set; }

        /// <summary>
        /// The trailing separator lets the file path be built by plain string concatenation on the
        /// next line. Both fields are static, so the constructor's USB branch changes the path for
        /// every instance.
        /// </summary>
        private static string _folderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh\\");
        private static string _knownHostsFilePath = _folderpath + "known_hosts";
        public static string KnownHostsFile { get { return _knownHostsFilePath; } }

        private readonly object _lock = new object();
    
        public SshKnownHostsFile()
        {
            // In USB mode both the folder and the file path move under the application folder, and
            // they are set before any directory or file is touched below.
            if (AppEnvironment.IsUsb())
            {
                _folderpath = Path.Combine((MainWindowViewModel.ReSIFolder()), ".ssh\\");
                _knownHostsFilePath = Path.Combine(_folderpath, "known_hosts");
            }

            KnownHostsEntries = new ObservableCollection<SshKnownHostsFileEntry>();

            // Returning here skips creating the folder, the file and the watcher, leaving an empty
            // collection.
            if (AppEnvironment.IsReadOnly())
            {
                return;
            }

            if (!Directory.Exists(_folderpath))
            {
                Directory.CreateDirectory(_folderpath);
            }

            if (!File.Exists(_knownHostsFilePath))
            {
                // File.Create returns an open stream; disposing it at once leaves an empty file
                // that is not held open.
                using (File.Create(_knownHostsFilePath))
                {
                    Logging.Info("Created: " + _knownHostsFilePath);
                }
            }

            // Only the known_hosts name in that folder is watched, and only Changed is subscribed,
            // so creating, deleting or renaming the file triggers no reparse.
            _watcher = new FileSystemWatcher
            {
                Path = _folderpath,
                Filter = "known_hosts",
            };

            _watcher.Changed += watcher_Changed;
            _watcher.EnableRaisingEvents = true;

        }

        /// <summary>
        /// Each change notification rereads the whole file rather than applying a delta.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            ParseKnownHostsFile();
        }

        /// <summary>
        /// Outside read-only mode the parsed entries replace those of KnownHostsEntries, since the
        /// file holds them all; in read-only mode they are appended to the entries held in memory.
        /// </summary>
        public void ParseKnownHostsFile()
        {
            // Shares this lock with AddNewKnownHostsEntry, so an append cannot run while the file
            // is being read.
            lock (_lock)
            {
                try
                {
                    // In read-only mode a missing file is not an error and the entries in memory
                    // stay as they are. Outside read-only mode a missing file makes the open below
                    // throw, and the exception is logged.
                    if ((AppEnvironment.IsReadOnly() && !File.Exists(_knownHostsFilePath)))
                    {
                        return;
                    }

                    Logging.Debug("Reading KnownHosts-File: " + _knownHostsFilePath);

                    // Events are paused during the read; the finally block turns them back on even
                    // when the read throws.
                    if (_watcher != null)
                    {
                        _watcher.EnableRaisingEvents = false;
                    }

                    var lines = new List<string>();

                    // FileShare.ReadWrite allows the read while another handle has the file open
                    // for writing.
                    using (var fileStream = new FileStream(_knownHostsFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var sr = new StreamReader(fileStream))
                        {
                            while (!sr.EndOfStream)
                            {
                                lines.Add(sr.ReadLine());
                            }
                        }
                    }

                    if (!AppEnvironment.IsReadOnly())
                    {
                        KnownHostsEntries.Clear();
                    }

                    // Lines are trimmed first, so an indented comment or a line of only spaces is
                    // also skipped.
                    foreach (var line in lines.Select(l => l.Trim()))
                    {
                        if (line == string.Empty || line.StartsWith("#"))
                        {
                            Logging.Debug("Skipping empty or comment Line");
                            continue;
                        }

                        // Fields are split on single spaces and exactly three are required. For
                        // example, "a,b ssh-rsa K" gives Hostnames ["a","b"], KeyType "ssh-rsa"
                        // and Key "K". "a ssh-rsa K note", or any line with a double space, yields
                        // more than three fields and is skipped.
                        var elements = line.Split(' ');

                        if (elements.Count() != 3)
                        {
                            Logging.Debug("Not 3 Elements in Line: '" + line + "' " + elements.Count());
                            continue;
                        }

                        var entry = new SshKnownHostsFileEntry()
                        {
                            Hostnames = elements[0].Split(','),
                            KeyType = elements[1],
                            Key = elements[2]
                        };

                        KnownHostsEntries.Add(entry);
                        Logging.Debug($"Read new Entry: {string.Join(", ", entry.Hostnames)} {entry.KeyType} {entry.Key}");
                    }

                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so callers get no signal that parsing
                    // failed.
                    Logging.Error(ex);
                }
                finally
                {
                    if (_watcher != null)
                    {
                        _watcher.EnableRaisingEvents = true;
                    }
                }
            }
        }

        /// <summary>
        /// Outside read-only mode the entry is only appended to the file and is not added to
        /// KnownHostsEntries. It appears in memory after a reparse, such as the one the watcher's
        /// Changed handler runs. In read-only mode it is only added to memory.
        /// </summary>
        public void AddNewKnownHostsEntry(SshKnownHostsFileEntry entry)
        {
            try
            {
                lock (_lock)
                {
                    if (AppEnvironment.IsReadOnly())
                    {
                        KnownHostsEntries.Add(entry);
                        return;
                    }

                    using (var fileStream = new FileStream(_knownHostsFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (var writer = new StreamWriter(fileStream))
                        {
                            // Writes the same space-separated, comma-joined layout that
                            // ParseKnownHostsFile expects. An entry round-trips only if no field
                            // contains a space and no host name contains a comma.
                            writer.WriteLine("{0} {1} {2}", string.Join(",", entry.Hostnames),
                                entry.KeyType, entry.Key);
                            writer.Flush();

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logging.Error(ex);
            }


        }



    }

    
}
