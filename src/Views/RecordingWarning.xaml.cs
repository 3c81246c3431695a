namespace ReSI.Views
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;
    using ReSI.Extensions;
    using ReSI.ViewModels;

    /// <summary>
    /// The warning dialog showing the message to the user
    /// </summary>
    public partial class RecordingWarning
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RecordingWarning"/> class.
        /// </summary>
        public RecordingWarning()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handler for the Ok button
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event parameters(passed by reference)</param>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works on a window opened with ShowDialog. On any other
            // window it throws.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Handler for the Cancel button
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event parameters(passed by reference)</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Close the dialog when the escape button is pressed
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Key event parameters(passed by reference)</param>
        private void RecordingWarning_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Escape counts as Cancel, so ShowDialog returns false.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Handler for the custom data button
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event parameters(passed by reference)</param>
        private void CustomData_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as RecordingWarningViewModel;

            if (vm == null || string.IsNullOrEmpty(vm.CustomData))
            {
                return;
            }

            string extension;
            // Only PDF data can be opened. The comparison ignores case, so "Application/PDF"
            // matches. Any other type is logged, and nothing is written.
            if (vm.CustomDataMime.ToLower() == "application/pdf")
            {
                extension = ".pdf";
            }
            else
            {
                Models.Logging.Error("Unknown Mime Type: " + vm.CustomDataMime, true);
                return;
            }

            try
            {
                // A new GUID name for each click keeps repeated opens from overwriting a file that
                // a viewer may still hold.
                var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);

                // Only for nerds and helping with debugging
                Models.Logging.Debug("Saving CustomData in {0}", temp);
                // CustomData must be Base64. Invalid input throws a FormatException, which the
                // catch below logs.
                File.WriteAllBytes(temp, Convert.FromBase64String(vm.CustomData));

                // On .NET Framework, starting a file path opens it with the application registered
                // for its extension.
                var p = new Process { StartInfo = new ProcessStartInfo(temp) };

                // Cleanup the file
                p.Exited += delegate
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                };

                p.Start();
            }
            catch (Exception exc)
            {
                // Write or launch failures are logged instead of escaping the click handler.
                Models.Logging.Error(exc, true);
            }
        }
    }
}
