namespace ReSI.Views
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using ReSI.Extensions;
    using ReSI.Models;
    using ReSI.SSH;
    using ReSI.ViewModels;
    using TaskDialogInterop;

    /// <summary>
    /// Interaction logic for RecordingsBrowserView.xaml
    /// </summary>
    public partial class RecordingsBrowserView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RecordingsBrowserView"/> class.
        /// </summary>
        public RecordingsBrowserView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handler for the close button of this window.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="e">The parameters of the <see cref="RoutedEventArgs"/>.</param>
        private void Exit_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Handler for the Refresh-button that will refresh all recordings.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="e">The parameters of the <see cref="RoutedEventArgs"/>.</param>
        private void Refresh_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(this.DataContext is RecordingsBrowserViewModel viewModel))
            {
                return;
            }

            // Refresh clicks are ignored while a command is running. SendCommand's Completed
            // handler clears Busy and refreshes on its own.
            if (viewModel.Busy)
            {
                return;
            }

            viewModel.Refresh();
        }

        /// <summary>
        /// Handler for downloading cooked videos.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="e">The parameters of the <see cref="RoutedEventArgs"/>.</param>
        private void DownloadVideo_OnClick(object sender, RoutedEventArgs e)
        {
            // The first argument is the server command word, which is sent with the recording ID.
            // "cooked" selects the video size and the video save-dialog defaults.
            this.DownloadAsync(sender, "cookedfile", "cooked");
        }

        /// <summary>
        /// Handler for downloading raw data.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="e">The parameters of the <see cref="RoutedEventArgs"/>.</param>
        private void DownloadRaw_OnClick(object sender, RoutedEventArgs e)
        {
            // Raw data uses the "rawfile" command, RawSize and the "fbs" default extension.
            this.DownloadAsync(sender, "rawfile", "fbs");
        }

        /// <summary>
        /// Helper method for downloading/aborting downloads.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="what">What to download?</param>
        /// <param name="filetype">Which type?</param>
        private void DownloadAsync(object sender, string what, string filetype)
        {
            var viewModel = this.DataContext as RecordingsBrowserViewModel;
            if (viewModel == null)
            {
                return;
            }

            var control = sender as Control;
            if (control == null)
            {
                return;
            }

            var recording = control.Tag as Recording;
            if (recording == null)
            {
                return;
            }

            // While a recording has a downloader, the same button aborts it instead of starting a
            // second download into another file.
            if (recording.Downloader != null)
            {
                // Abort running download
                recording.Downloader.Cancel();
                return;
            }

            // Show where to safe the video
            var sfd = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = recording.Name,
                DefaultExt = filetype == "cooked" ? "." + recording.VideoType : filetype,
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop)
            };

            // filter for the save location
            sfd.Filter = "AVI files (.avi)|*.avi|WebM files (.webm)|*.webm|All files (*.*)|*.*";
            // FilterIndex is 1-based, and 3 is "All files", which raw data always uses. The cooked
            // default extension is "." plus VideoType, for example ".webm".
            if (filetype != "cooked")
            {
                sfd.FilterIndex = 3;
            }
            else
            {
                // Cooked videos preselect the filter matching their VideoType. Unknown types fall
                // back to "All files".
                switch (recording.VideoType)
                {
                    case "avi": sfd.FilterIndex = 1; break;
                    case "webm": sfd.FilterIndex = 2; break;
                    default: sfd.FilterIndex = 3; break;
                }
            }

            // Check result
            if (sfd.ShowDialog(Application.Current.MainWindow) != true)
            {
                // ShowDialog returns false or null when the dialog is dismissed, and then nothing
                // is downloaded.
                return;
            }

            // The size passed on must match the kind of file being fetched.
            ulong filesize = filetype == "cooked" ? recording.VideoSize : recording.RawSize;
            // The command reads like "rawfile 42" for recording ID 42. Storing the downloader on
            // the recording before starting it is what lets the next click abort it.
            recording.Downloader = new SshDownloader(viewModel.SshConnection, string.Format("{0} {1}", what, recording.ID), sfd.FileName, filesize);
            recording.Downloader.DownloadAsync();
        }

        /// <summary>
        /// Handler for converting or de-converting recordings.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="e">The parameters of the <see cref="RoutedEventArgs"/>.</param>
        private void Convert_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(this.DataContext is RecordingsBrowserViewModel viewModel))
            {
                return;
            }

            var control = sender as Control;
            if (control == null)
            {
                return;
            }

            var recording = control.Tag as Recording;
            if (recording == null)
            {
                return;
            }

            // Convert or de-convert
            var what = "cook";
            // The button toggles. While a recording is converting, it sends "abort-cooking"
            // instead of "cook".
            if (recording.IsConverting)
            {
                what = "abort-cooking";
            }

            this.SendCommand(recording, what);
        }

        /// <summary>
        /// Handler method for recording removal
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="e">The parameters of the <see cref="RoutedEventArgs"/>.</param>
        private void Remove_OnClick(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
            {
                return;
            }

            var recording = control.Tag as Recording;
            if (recording == null)
            {
                return;
            }

            // Create the options
            var options = new TaskDialogOptions
            {
                Title = ReSI_Resources.Properties.Resources.AskReallyRemove,
                MainInstruction = string.Format(ReSI_Resources.Properties.Resources.ReallyRemove, ReSI_Resources.Properties.Resources.Recording, recording.Name),
                Owner = Window.GetWindow(this),
                CustomButtons = new[] { ReSI_Resources.Properties.Resources._Yes, ReSI_Resources.Properties.Resources._No },
                MainIcon = VistaTaskDialogIcon.Information
            };

            TaskDialogResult result = TaskDialog.Show(options);
            // CustomButtonResult is the index into CustomButtons, so 0 is Yes. A dialog closed
            // without pressing a button has no value and counts as No.
            if (!result.CustomButtonResult.HasValue || result.CustomButtonResult.Value != 0)
            {
                return;
            }

            this.SendCommand(recording, "delete");
        }

        /// <summary>
        /// Helper method for sending a command via ssh
        /// </summary>
        /// <param name="recording"><see cref="Recording"/> object to send the command for</param>
        /// <param name="what">Action to do</param>
        private void SendCommand(Recording recording, string what)
        {
            var viewModel = this.DataContext as RecordingsBrowserViewModel;
            if (viewModel == null)
            {
                return;
            }

            // This downloader gets no target file and is not stored on the recording, so the
            // download buttons cannot abort it.
            var downloader = new SshDownloader(viewModel.SshConnection, string.Format("{0} {1}", what, recording.ID));

            // Indicate we are busy so we can refresh once this command has been completed.
            viewModel.Busy = true;
            // Errors are only logged here. Busy is cleared only by the Completed handler.
            downloader.ExceptionOccured += delegate(object o, SshDownloader.DownloadEventArgs args)
            {
                Logging.Error(args.Exception, true);
            };

            // Busy is cleared before Refresh, because Refresh_OnClick ignores requests while Busy
            // is set.
            downloader.Completed += delegate
            {
                viewModel.Busy = false;
                viewModel.Refresh();
            };

            downloader.Download();
        }

        /// <summary>
        /// Cancel any currently running downloads.
        /// </summary>
        /// <param name="sender">The <see cref="Object"/> that raised the <see cref="RoutedEventArgs"/>.</param>
        /// <param name="e">The parameters of the <see cref="RoutedEventArgs"/>.</param>
        private void RecordingsBrowserView_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var viewModel = this.DataContext as RecordingsBrowserViewModel;
            if (viewModel == null)
            {
                return;
            }

            // Only active downloads are cancelled. This happens before viewModel.Close() so the
            // cancellations run while the view model is still open.
            foreach (var recording in viewModel.Recordings.Where(recording => recording.IsDownloading && recording.Downloader != null))
            {
                recording.Downloader.Cancel();
            }

            viewModel.Close();
        }
    }
}
