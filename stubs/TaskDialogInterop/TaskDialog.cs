// Stand-in for the TaskDialogInterop library, written from the program's callers: a plain WPF
// dialog with the given title, texts, buttons and verification check box.
using System.Windows;
using System.Windows.Controls;

namespace TaskDialogInterop
{
    public enum VistaTaskDialogIcon
    {
        None,
        Information,
        Error,
        Shield
    }

    public class TaskDialogOptions
    {
        public Window Owner { get; set; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string ExpandedInfo { get; set; }
        public bool ExpandToFooter { get; set; }
        public bool AllowDialogCancellation { get; set; }
        public string VerificationText { get; set; }
        public string[] CustomButtons { get; set; }
        public string[] CommandButtons { get; set; }
        public VistaTaskDialogIcon MainIcon { get; set; }
    }

    public class TaskDialogResult
    {
        /// <summary>
        /// Index of the custom button pressed, null when the dialog was closed otherwise.
        /// </summary>
        public int? CustomButtonResult { get; internal set; }

        /// <summary>
        /// Index of the command button pressed, null when the dialog was closed otherwise.
        /// </summary>
        public int? CommandButtonResult { get; internal set; }

        /// <summary>
        /// State of the verification check box, null when the dialog had none.
        /// </summary>
        public bool? VerificationChecked { get; internal set; }
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(TaskDialogOptions options)
        {
            var result = new TaskDialogResult();
            var panel = new StackPanel { Margin = new Thickness(12) };
            var window = new Window
            {
                Title = options.Title,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                MaxWidth = 640,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = options.Owner == null,
                WindowStartupLocation = options.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            if (options.Owner != null && options.Owner.IsLoaded)
            {
                window.Owner = options.Owner;
            }

            var heading = options.MainIcon == VistaTaskDialogIcon.None ? options.MainInstruction : $"[{options.MainIcon}] {options.MainInstruction}";
            panel.Children.Add(new TextBlock { Text = heading, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            if (!string.IsNullOrEmpty(options.Content))
            {
                panel.Children.Add(new TextBlock { Text = options.Content, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            }

            if (!string.IsNullOrEmpty(options.ExpandedInfo))
            {
                panel.Children.Add(new Expander
                {
                    Header = "Details",
                    Content = new TextBox { Text = options.ExpandedInfo, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
                });
            }

            for (var i = 0; options.CommandButtons != null && i < options.CommandButtons.Length; i++)
            {
                var index = i;
                var button = new Button { Content = options.CommandButtons[i], HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 2, 0, 2) };
                button.Click += (s, e) => { result.CommandButtonResult = index; window.Close(); };
                panel.Children.Add(button);
            }

            CheckBox verification = null;
            if (!string.IsNullOrEmpty(options.VerificationText))
            {
                verification = new CheckBox { Content = options.VerificationText, Margin = new Thickness(0, 8, 0, 0) };
                panel.Children.Add(verification);
            }

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            for (var i = 0; options.CustomButtons != null && i < options.CustomButtons.Length; i++)
            {
                var index = i;
                var button = new Button { Content = options.CustomButtons[i], MinWidth = 80, Margin = new Thickness(4, 0, 0, 0), IsDefault = i == 0 };
                button.Click += (s, e) => { result.CustomButtonResult = index; window.Close(); };
                buttons.Children.Add(button);
            }

            panel.Children.Add(buttons);
            window.Closing += (s, e) =>
            {
                // Without AllowDialogCancellation the dialog only closes through a button.
                if (!options.AllowDialogCancellation && result.CustomButtonResult == null && result.CommandButtonResult == null
                    && (options.CustomButtons?.Length > 0 || options.CommandButtons?.Length > 0))
                {
                    e.Cancel = true;
                }
            };

            window.ShowDialog();
            result.VerificationChecked = verification?.IsChecked;
            return result;
        }
    }
}
