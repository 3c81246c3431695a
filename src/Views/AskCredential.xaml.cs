/*
 * Shows a modal password prompt that dims a control while it is open and, on closing, gives the
 * entered SecurePassword to its AskCredentialsViewModel. Each edit of the password is checked
 * against the view model's AllowEmpty and RequireConfirmation flags, and the result sets
 * EnableClose, which gates both the OK button and the Return key. Any error raised through Logging
 * closes the prompt as cancelled. The error handler is attached in the constructor and detached in
 * the closing handler.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AvalonDock;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.Views
{
    /// <summary>
    ///     Interaction logic for AskCredential.xaml
    /// </summary>
    public partial class AskCredentialView
    {
        /// <summary>
        /// Control dimmed to half opacity while the prompt is shown and set back to full opacity on
        /// closing. It may be null, in which case nothing is dimmed or restored.
        /// </summary>
        private readonly Control _opacityControl;

        /// <summary>
        /// The default target to dim is the control named "DockingManager" found under the main
        /// window.
        /// </summary>
        public AskCredentialView() : this(UIHelper.FindChild<DockingManager>(Application.Current.MainWindow, "DockingManager"))
        {
        }

        public AskCredentialView(Control control)
        {
            InitializeComponent();
            Logging.ErrorOccured += LoggingOnErrorOccured;

            // Brings the main window forward, and out of the minimized state, before the prompt
            // appears over it.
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
            _opacityControl = control;
        }

        private void AskCredentialView_OnClosing(object sender, CancelEventArgs e)
        {
            // Opacity is restored before the view model check, so the dimmed control comes back
            // even when no view model is attached.
            if (_opacityControl != null)
            {
                _opacityControl.Opacity = 1;
            }

            var viewmodel = DataContext as AskCredentialsViewModel;
            if (viewmodel == null)
            {
                return;
            }
            // A cancelled prompt stores null. Otherwise the SecurePassword is read here, while the
            // box still exists.
            viewmodel.Password = viewmodel.Cancel ? null : PasswordBox.SecurePassword;
            Logging.ErrorOccured -= LoggingOnErrorOccured;

            if (Owner != null)
            {
                Owner.Activate();
                Owner.Focus();
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // OK does nothing while validation holds EnableClose false, for example with an empty
            // password that is not allowed.
            if (!((AskCredentialsViewModel)DataContext).EnableClose)
            {
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is set before Close so OnClosing hands back no password.
            if (DataContext is AskCredentialsViewModel viewmodel)
            {
                viewmodel.Cancel = true;
            }

            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The error can be raised on any thread, so closing is marshalled to the UI dispatcher.
        /// Invoke waits until the lambda has run.
        /// </summary>
        private void LoggingOnErrorOccured(object sender, Logging.LoggingEventArgs loggingEventArgs)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(new Action(
                                                      () =>
                                                      {
                                                          var viewmodel = DataContext as AskCredentialsViewModel;
                                                          if (viewmodel == null)
                                                          {
                                                              return;
                                                          }
                                                          // Marks the prompt as cancelled so the closing
                                                          // handler stores null rather than the typed
                                                          // password.
                                                          viewmodel.Cancel = true;
                                                          Close();
                                                      }));
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Return goes through Ok_Click and is gated by EnableClose in the same way. Escape
                // cancels only when EnableCancel is true.
                case Key.Return:
                    Ok_Click(null, null);
                    break;
                case Key.Escape:
                    if (((AskCredentialsViewModel)DataContext).EnableCancel)
                    {
                        Cancel_Click(null, null);
                    }
                    break;
            }
        }

        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as AskCredentialsViewModel;

            if (viewmodel == null)
            {
                return;
            }

            // Rules are checked in order and the first failure wins. With AllowEmpty false and
            // both boxes empty, the empty-password error is shown rather than the confirmation
            // error.
            if (!viewmodel.AllowEmpty && string.IsNullOrEmpty(PasswordBox.Password))
            {
                viewmodel.EnableClose = false;
                viewmodel.ErrorText = ReSI_Resources.Properties.Resources.PasswordEmptyError;
                return;
            }

            if (viewmodel.RequireConfirmation && PasswordBox.Password != ConfirmationPasswordBox.Password)
            {
                viewmodel.EnableClose = false;
                viewmodel.ErrorText = ReSI_Resources.Properties.Resources.PasswordConfirmationError;
                return;
            }

            // Both checks passed, so the error text is cleared and closing is allowed.
            viewmodel.ErrorText = string.Empty;
            viewmodel.EnableClose = true;
        }

        private void AskCredentialView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as AskCredentialsViewModel;

            if (viewmodel == null)
            {
                return;
            }

            // When an empty password is not allowed, OK starts disabled on an empty box, but no
            // error text is set until the password is first edited.
            if (!viewmodel.AllowEmpty && string.IsNullOrEmpty(PasswordBox.Password))
            {
                viewmodel.EnableClose = false;
            }
        }
    }
}
