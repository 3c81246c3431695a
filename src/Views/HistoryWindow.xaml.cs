using System.Linq;
using System.Windows;
using Microsoft.Win32;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.Views
{
    /// <summary>
    /// The connection history, filtered by text and dates, saved as CSV or thinned out.
    /// </summary>
    public partial class HistoryWindow
    {
        public HistoryWindow()
        {
            InitializeComponent();
        }

        private void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            var fileName = AskFileName();
            if (fileName != null && DataContext is HistoryViewModel viewModel)
                viewModel.SaveToFile(fileName);
        }

        private void SaveSelection_Click(object sender, RoutedEventArgs e)
        {
            var fileName = AskFileName();
            if (fileName != null && DataContext is HistoryViewModel viewModel)
                viewModel.SaveSelectionToFile(fileName, HistoryGrid.SelectedItems.Cast<HistoryEntry>().ToList());
        }

        private void RemoveSelection_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is HistoryViewModel viewModel)
                viewModel.RemoveSelection(HistoryGrid.SelectedItems.Cast<HistoryEntry>().ToList());
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private string AskFileName()
        {
            var dialog = new SaveFileDialog { DefaultExt = ".csv", Filter = "CSV files (.csv)|*.csv|All files (*.*)|*.*", FileName = "ReSI-History.csv" };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }
    }
}
