/*
 * Defines five routed commands, each named and owned by Commands, and exposes them through
 * read-only static properties. The static constructor runs before any of those properties is first
 * read. It registers a class binding for each command against the Commands type, with no Executed
 * or CanExecute handler attached.
 */
using System.Windows.Input;
using ReSI.ViewModels;
using ReSI_Resources.Properties;

namespace ReSI.Commands
{
    internal class Commands
    {
        /// <summary>
        /// The string becomes the command's Name, and typeof(Commands) becomes its OwnerType.
        /// </summary>
        private static readonly RoutedCommand importCommand = new("Import", typeof(Commands));

        private static readonly RoutedCommand exitCommand = new("Exit", typeof(Commands));

        private static readonly RoutedCommand removePwCommand = new("RemovePw", typeof(Commands));

        private static readonly RoutedCommand startTerminalCommand = new("StartTerminal", typeof(Commands));

        private static readonly RoutedCommand toggleDetailsCommand = new("ToggleDetails", typeof(Commands));

        public static RoutedCommand ImportCommand => importCommand;

        public static RoutedCommand ExitCommand => exitCommand;

        public static RoutedCommand RemovePwCommand => removePwCommand;

        public static RoutedCommand StartTerminalCommand => startTerminalCommand;

        public static RoutedCommand ToggleDetailsCommand => toggleDetailsCommand;

        static Commands()
        {
            CommandManager.RegisterClassCommandBinding(typeof(Commands), new CommandBinding(importCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Commands), new CommandBinding(exitCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Commands), new CommandBinding(removePwCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Commands), new CommandBinding(startTerminalCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Commands), new CommandBinding(toggleDetailsCommand));
        }
    }
}
