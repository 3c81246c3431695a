using System.Windows;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// The commands of the config; plugin commands are listed but kept as their plugin has them.
    /// </summary>
    public partial class CommandList
    {
        public CommandList()
        {
            InitializeComponent();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is MainWindowViewModel viewModel))
                return;

            var command = new Command(viewModel.GetFreeCommandId(), "New command", string.Empty, "%HOST%:%PORT%");
            viewModel.Commands.Add(command);
            CommandsGrid.SelectedItem = command;
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel && CommandsGrid.SelectedItem is Command command && !command.IsPlugin)
                viewModel.Commands.Remove(command);
        }
    }
}
