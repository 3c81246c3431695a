/*
 * Shows an updater dialog that dims a given control, by default the main window's docking manager.
 * It also brings the main window forward and restores it if minimized. On load it subscribes to
 * the UpdaterViewModel's Done event to close itself and then starts Update. Closing is refused
 * until the view model reports IsDone, and only then is the opacity restored and the owner
 * reactivated.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;
using TaskDialogInterop;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for UpdaterWindow.xaml
    /// </summary>
    public partial class UpdaterWindow : OwnWindow
    {
        private readonly Control _opacityControl;

        public UpdaterWindow() : this(UIHelper.FindChild<AvalonDock.DockingManager>(Application.Current.MainWindow, "DockingManager"))
        {
        }

        public UpdaterWindow(Control control)
        {
            InitializeComponent();

            Application.Current.MainWindow.Activate();
            Application.Current.MainWindow.Focus();
            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
            {
                Application.Current.MainWindow.WindowState = WindowState.Normal;
            }

            if (control != null)
            {
                control.Opacity = 0.5;
            }

            // The dimmed control is kept so that closing restores the same one; null means nothing
            // was dimmed or will be restored.
            _opacityControl = control;
        }

        private void UpdaterWindow_OnClosing(object sender, CancelEventArgs e)
        {
            var vm = this.DataContext as UpdaterViewModel;
            if (vm == null)
            {
                return;
            }

            if (vm.IsDone)
            {
                if (_opacityControl != null)
                {
                    _opacityControl.Opacity = 1.0;
                }

                if (this.Owner != null)
                {
                    this.Owner.Activate();
                    this.Owner.Focus();
                }
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void UpdaterWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as UpdaterViewModel;
            if (vm == null)
            {
                return;
            }

            // The Done handler is attached before Update is called, so a Done raised during Update
            // still closes the window.
            vm.Done += (args, eventArgs) =>
            {
                Application.Current.Dispatcher.Invoke(this.Close);
            };
            vm.Update();
        }
    }
}
