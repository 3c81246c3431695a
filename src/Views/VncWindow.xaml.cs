/*
 * Hosts a VNC viewer for an SSH forwarding held in a VncViewModel taken from the DataContext. On
 * load it either opens a new tunnel to the forwarding's VNC port on a free local port or reuses
 * the forwarding as is. It then connects the remoteDesktop control to that local endpoint. Ctrl,
 * Alt and Scaled state lives in the view model and is set from toggle buttons, key events and
 * window deactivation. On closing the window disconnects and disposes the control, and stops the
 * tunnel only if load started it.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ReSI.Config;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI_Resources.Properties;
using VncSharp;

namespace ReSI.Views
{
    public partial class VncWindow : OwnWindow
    {
        public VncWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs when the window loads. Any exception during setup logs an error, clears both
        /// connection flags and closes the window.
        /// </summary>
        private void VncWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewmodel = this.DataContext as VncViewModel;
            if (viewmodel == null)
                return;

            try
            {
                // A forwarding with a VNC port of its own gets a tunnel to that port, connected or
                // not, which stops on destroy; its remote port leads to another service.
                if (viewmodel.SshForwarding.VncPort.HasValue)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Logging.Debug("Creating new Forwarding");
                        // The new forwarding keeps the original local and remote bound addresses.
                        // It takes its local port from Importer.FreePort and its remote port from
                        // VncPort.
                        viewmodel.UsedSshForwarding = new SSH.SshForwarding
                        {
                            LocalBound = viewmodel.SshForwarding.LocalBound,
                            LocalPort = Importer.FreePort(),
                            RemoteBound = viewmodel.SshForwarding.RemoteBound,
                            RemotePort = viewmodel.SshForwarding.VncPort.Value,
                        };
                        // Marks this tunnel as owned by the window so that VncWindow_OnClosing
                        // stops it.
                        viewmodel.StopForwardingOnExit = true;
                        viewmodel.SshConnection.StartForwarding(viewmodel.UsedSshForwarding, false);
                    });
                }
                else
                {
                    viewmodel.StopForwardingOnExit = false;
                    viewmodel.UsedSshForwarding = viewmodel.SshForwarding;
                }

                // Covers both branches: a reused forwarding that is down, or a new one that did
                // not come up, closes the window before any VNC connect is tried.
                if (!viewmodel.UsedSshForwarding.IsConnected)
                {
                    Logging.Debug("Forwarding is not Connected. Closing...");
                    Close();
                    return;
                }

                Title = String.Format("VNC: {0} {1}:{2}", viewmodel.UsedSshForwarding.Name,
                                      viewmodel.UsedSshForwarding.LocalBound, viewmodel.UsedSshForwarding.LocalPort);
                remoteDesktop.ConnectionLost += remoteDesktop_ConnectionLost;
                remoteDesktop.ConnectComplete += (o, args) =>
                {
                    Logging.Info(ReSI_Resources.Properties.Resources.VNCConnected, viewmodel.UsedSshForwarding.LocalBound,
                                 viewmodel.UsedSshForwarding.LocalPort);

                    viewmodel.IsConnecting = false;
                    viewmodel.IsConnected = true;
                 
                };
                // The VNC client connects to the local end of the tunnel, never to the remote host
                // directly.
                remoteDesktop.VncPort = (int)viewmodel.UsedSshForwarding.LocalPort;
                viewmodel.IsConnecting = true;

                //  test for scaled
                remoteDesktop.ConnectComplete += (o, args) =>
                {
                    viewmodel.Scaled = (args.DesktopHeight > remoteDesktop.ActualHeight || args.DesktopWidth > remoteDesktop.ActualWidth);
                };

                viewmodel.RemoteDesktop = this.remoteDesktop;
                remoteDesktop.Connect(viewmodel.UsedSshForwarding.LocalBound, viewmodel.ViewOnly, viewmodel.Scaled);
            }
            catch (Exception exception)
            {
                Logging.Error(String.Format("Unable to connect to VNC host.\n\n{0}", exception.Message), exception, true);
                viewmodel.IsConnecting = false;
                viewmodel.IsConnected = false;
                Close();
            }
            
        }

        /// <summary>
        /// Logs the loss and closes the window, which then runs the closing cleanup.
        /// </summary>
        private void remoteDesktop_ConnectionLost(object sender, EventArgs e)
        {
            Logging.Error(ReSI_Resources.Properties.Resources.VNCLostConnection, true);
            Close();
        }

        /// <summary>
        /// Tears down in order: disconnect, dispose, then stop an owned tunnel. IsConnecting stays
        /// true for the whole teardown.
        /// </summary>
        private void VncWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var viewmodel = this.DataContext as VncViewModel;
            if (viewmodel == null)
                return;

            viewmodel.IsConnecting = true;
            if (remoteDesktop != null && remoteDesktop.IsConnected)
            {
                viewmodel.AltIsPressed = false;
                viewmodel.CtrlIsPressed = false;

                // Detaching first means a ConnectionLost raised by Disconnect does not log a
                // lost-connection error or call Close again.
                remoteDesktop.ConnectionLost -= remoteDesktop_ConnectionLost;
                remoteDesktop.Disconnect();
                viewmodel.IsConnected = false;
            }

            if (remoteDesktop != null)
            {
                remoteDesktop.Dispose();
            }

            if(viewmodel.StopForwardingOnExit)
            {
                viewmodel.SshConnection.StopForwarding(viewmodel.UsedSshForwarding, false);
            }
            viewmodel.IsConnecting = false;

            // Reports an error recorded when the forwarding was started, after the tunnel has been
            // handled.
            if(viewmodel.UsedSshForwarding.StartException != null)
            {
                Logging.Error(viewmodel.UsedSshForwarding.StartException, true);
            }
        }

        /// <summary>
        /// Handles every special-key toggle button. The button's Tag string, compared
        /// case-insensitively, picks the action. Unknown tags change nothing but still return focus
        /// to the remote desktop.
        /// </summary>
        private void SpecialKey_OnClick(object sender, RoutedEventArgs e)
        {
            if(remoteDesktop == null || !remoteDesktop.IsConnected)
                return;

            var button = sender as ToggleButton;
            if (button == null)
                return;

            var key = button.Tag as string;
            if(String.IsNullOrEmpty(key))
                return;
            
            var viewmodel = this.DataContext as VncViewModel;
            if (viewmodel == null)
                return;

            // isPressed is true when the button is unchecked or indeterminate. The Ctrl, Alt and
            // Scaled cases therefore set their flag to true only when IsChecked is true.
            var isPressed = (button.IsChecked == false || button.IsChecked == null);
            Logging.Debug("Sending VNC Special Key: {0} ({1})", key, isPressed);
            switch (key.ToLower())
            {
                // Ctrl+Alt+Del and Ctrl+Esc are sent as one-shot keys. They clear the held
                // modifier flags and uncheck their own button.
                case "ctrlaltdel":
                    viewmodel.AltIsPressed = false;
                    viewmodel.CtrlIsPressed = false;

                    remoteDesktop.SendSpecialKeys(SpecialKeys.CtrlAltDel, true);
                    button.IsChecked = false;
                    break;
                case "ctrlesc":
                    viewmodel.AltIsPressed = false;
                    viewmodel.CtrlIsPressed = false;
                    
                    remoteDesktop.SendSpecialKeys(SpecialKeys.CtrlEsc, true);
                    button.IsChecked = false;
                    break;
                case "ctrl":
                    viewmodel.CtrlIsPressed = !isPressed;
                    break;
                case "alt":
                    viewmodel.AltIsPressed = !isPressed;
                    break;
                case "scaled":
                    viewmodel.Scaled = !isPressed;
                    break;
            }

            remoteDesktop.Focus();
        }


        /// <summary>
        /// Tracks the physical Ctrl and Alt keys in the view model and marks those events handled.
        /// WPF reports Alt combinations as Key.System with the real key in SystemKey. Only LeftAlt
        /// is mapped.
        /// </summary>
        private void VncWindow_OnKey(object sender, KeyEventArgs e)
        {
            var viewmodel = this.DataContext as VncViewModel;
            if (viewmodel == null)
                return;

            var key = e.Key;
            if (e.Key == Key.System)
                key = e.SystemKey;

            switch (key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    viewmodel.CtrlIsPressed = e.IsDown;
                    e.Handled = true;
                    break;
                case Key.LeftAlt:
                    viewmodel.AltIsPressed = e.IsDown;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Clears the modifier flags when focus leaves the window, since a key release may then go
        /// to another window.
        /// </summary>
        private void VncWindow_Deactivated(object sender, EventArgs e)
        {
            var viewmodel = this.DataContext as VncViewModel;
            if (viewmodel == null)
                return;

            viewmodel.AltIsPressed = false;
            viewmodel.CtrlIsPressed = false;
        }
    }
}
