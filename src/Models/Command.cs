using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// A program started on a forwarding, for example a remote desktop client. %HOST% and %PORT% in
    /// the file name and arguments stand for the forwarding's local address and port.
    /// </summary>
    public class Command : NotifyModel
    {
        private int _id;
        private string _name;
        private string _fileName;
        private string _arguments;
        private bool _isPlugin;

        public Command()
        {
        }

        public Command(int id)
        {
            ID = id;
        }

        public Command(int id, string name, string fileName, string arguments) : this(id)
        {
            Name = name;
            FileName = fileName;
            Arguments = arguments;
        }

        public int ID
        {
            get => _id;
            set => Set(ref _id, value);
        }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public string FileName
        {
            get => _fileName;
            set => Set(ref _fileName, value);
        }

        public string Arguments
        {
            get => _arguments;
            set => Set(ref _arguments, value);
        }

        /// <summary>
        /// A plugin's command comes from its folder at every start, is found by name and is not
        /// edited.
        /// </summary>
        public bool IsPlugin
        {
            get => _isPlugin;
            set => Set(ref _isPlugin, value);
        }

        /// <summary>
        /// The plugin folder a relative file name of a plugin command is taken from.
        /// </summary>
        [XmlIgnore]
        public string Folder { get; set; }

        /// <summary>
        /// Starts the command for the forwarding and returns its process, or null when it could not
        /// be started (the error is logged).
        /// </summary>
        public Process Start(SshForwarding forwarding)
        {
            try
            {
                var fileName = Fill(FileName, forwarding);
                if (IsPlugin && !string.IsNullOrEmpty(Folder) && !Path.IsPathRooted(fileName) && File.Exists(Path.Combine(Folder, fileName)))
                    fileName = Path.Combine(Folder, fileName);

                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(fileName, Fill(Arguments, forwarding)) { UseShellExecute = false },
                    EnableRaisingEvents = true
                };
                Logging.Info("Starting command {0}: {1} {2}", Name, process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();
                return process;
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
                return null;
            }
        }

        private static string Fill(string text, SshForwarding forwarding)
        {
            return (text ?? string.Empty).Replace("%HOST%", forwarding.LocalBound).Replace("%PORT%", forwarding.LocalPort.ToString());
        }
    }
}
