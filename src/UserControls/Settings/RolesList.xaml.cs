using System.Windows;
using System.Windows.Controls;
using ReSI.Models;
using ReSI.Views;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// The maintainers and operators of the config; a role is edited in the role window.
    /// </summary>
    public partial class RolesList
    {
        private Role _selected;

        public RolesList()
        {
            InitializeComponent();
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
                return;

            _selected = e.AddedItems[0] as Role;
            // One role is selected at a time, over both lists.
            (sender == MaintainersList ? OperatorsList : MaintainersList).SelectedItem = null;
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (_selected != null)
                new RoleWindow { Owner = Window.GetWindow(this), DataContext = _selected }.ShowDialog();
        }
    }
}
