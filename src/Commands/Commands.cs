#nullable disable
using System.Windows.Input;
using ReSI.ViewModels;
using ReSI_Resources.Properties;

namespace ReSI.Commands
{
    /// <summary>
    /// Routed commands shared by the window; their handlers are attached where the commands are
    /// bound in the UI.
    /// </summary>
    internal class Commands
    {
        private static readonly RoutedCommand importCommand = new("Import", typeof(Commands));

        private static readonly RoutedCommand exitCommand = new("Exit", typeof(Commands));

        private static readonly RoutedCommand removePwCommand = new("RemovePw", typeof(Commands));

        private static readonly RoutedCommand startTerminalCommand = new("StartTerminal", typeof(Commands));

        private static readonly RoutedCommand toogleDetailsCommand = new("ToogleDetails", typeof(Commands));

        public static RoutedCommand ImportCommand => importCommand;

        public static RoutedCommand ExitCommand => exitCommand;

        public static RoutedCommand RemovePwCommand => removePwCommand;

        public static RoutedCommand StartTerminalCommand => startTerminalCommand;

        public static RoutedCommand ToogleDetailsCommand => toogleDetailsCommand;

        /// <summary>
        /// Registers empty bindings on this class once, when it is first touched, so every command
        /// is known to CommandManager.
        /// </summary>
        static Commands()
        {
            var importCommandBind = new CommandBinding(importCommand);
            CommandManager.RegisterClassCommandBinding(typeof(Commands), importCommandBind);

            var exitCommandBind = new CommandBinding(exitCommand);
            CommandManager.RegisterClassCommandBinding(typeof(Commands), exitCommandBind);

            var removePwCommandBind = new CommandBinding(removePwCommand);
            CommandManager.RegisterClassCommandBinding(typeof(Commands), removePwCommandBind);

            var startTerminalCommandBind = new CommandBinding(startTerminalCommand);
            CommandManager.RegisterClassCommandBinding(typeof(Commands), startTerminalCommandBind);

            var toogleDetailsCommandBind = new CommandBinding(toogleDetailsCommand);
            CommandManager.RegisterClassCommandBinding(typeof(Commands), toogleDetailsCommandBind);
        }
    }
}
