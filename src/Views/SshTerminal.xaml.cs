/*
 * Code-behind for an SSH terminal window. It wraps the given connection in a view model, sends the
 * input line when Return is released, keeps text boxes scrolled to the end, and closes the view
 * model when the window closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReSI.SSH;
using ReSI.ViewModels;

namespace ReSI.Views
{
    /// <inheritdoc />
    public partial class SshTerminal
    {
        /// <inheritdoc />
        public SshTerminal(SshConnection sshConnection)
        {
            InitializeComponent();
            DataContext = new SshTerminalViewModel(sshConnection);
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            if (!(sender is TextBox textBox))
                return;
            if (!(DataContext is SshTerminalViewModel vm))
                return;
            // Trailing newline characters are removed first, then surrounding whitespace, so "ls
            // -l \r\n" becomes "ls -l". The box is then cleared for the next command.
            vm.SendCommand(textBox.Text.TrimEnd(Environment.NewLine.ToCharArray()).Trim());
            textBox.Text = "";
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Scrolling on every text change keeps the newest output in view.
            if (sender is TextBox textBox)
                textBox.ScrollToEnd();
        }

        private void TextBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizing can move the visible region, so the box scrolls to the end again.
            if (sender is TextBox textBox)
                textBox.ScrollToEnd();
        }

        private void SshTerminal_OnClosing(object sender, CancelEventArgs e)
        {
            if (!(DataContext is SshTerminalViewModel vm))
                return;
            vm.Close();
        }
    }
}
