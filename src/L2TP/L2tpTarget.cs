/*
 * Describes one endpoint reached over the L2TP connection, with an optional command that can start
 * automatically once the connection comes up. The Command object itself is not serialized.
 * Instead, its setter records either a plugin name or a command ID so the choice can be persisted.
 */
using System.Xml.Serialization;
using ReSI.Models;

namespace ReSI.L2TP
{
    public class L2tpTarget : NotifyModel
    {
        private string _address;
        private bool _autostartCommand;
        private Models.Command _command;
        /// <summary>
        /// Nullable because a target with no command, or with a plugin command, stores no ID.
        /// </summary>
        private int? _commandId;
        private string _name;
        private string _desc;
        private string _fusername;
        private string _fuserdesc;

        private uint _port;
        private string _pluginName;

        public string Address
        {
            get { return _address; }
            set { Set(ref _address, value, true, "Address"); }
        }

        public uint Port
        {
            get { return _port; }
            set { Set(ref _port, value, true, "Port"); }
        }

        public int? CommandId
        {
            get { return _commandId; }
            set { Set(ref _commandId, value, true, "CommandId"); }
        }

        [XmlIgnore]
        public Models.Command Command
        {
            get { return _command; }
            set
            {
                // The command replaced no longer counts as part of this target.
                if (_command != null) _command.ObjectChanged -= RaiseObjectChanged;
                Set(ref _command, value, true, "Command");
                // Plugin commands are remembered by name and regular ones by ID, never both; a
                // null command clears both.
                if (_command != null && _command.IsPlugin)
                {
                    PluginName = _command.Name;
                    CommandId = null;
                }
                else
                {
                    PluginName = null;
                    if (_command == null)
                    {
                        CommandId = null;
                    }
                    else
                    {
                        CommandId = _command.ID;
                        // Only non-plugin commands are subscribed, so their changes are forwarded
                        // as changes of this target; detaching first avoids a double subscription
                        // when the same command is set again.
                        _command.ObjectChanged -= RaiseObjectChanged;
                        _command.ObjectChanged += RaiseObjectChanged;
                    }
                }
            }
        }

        public string PluginName
        {
            get { return _pluginName; }
            set { Set(ref _pluginName, value, true, "PluginName"); }
        }

        public bool AutostartCommand
        {
            get { return _autostartCommand; }
            set { Set(ref _autostartCommand, value, true, "AutostartCommand"); }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value, true, "Name"); }
        }

        public string Description
        {
            get { return _desc; }
            set { Set(ref _desc, value, true, "Description"); }
        }

        public string FuserName
        {
            get { return _fusername; }
            set { Set(ref _fusername, value, true, "FuserName"); }
        }

        public string FuserDescription
        {
            get { return _fuserdesc; }
            set { Set(ref _fuserdesc, value, true, "FuserDescription"); }
        }

        public L2tpTarget()
        {
            // Name and Description start as empty strings rather than null.
            Name = string.Empty;
            Description = string.Empty;
        }
    }
}
