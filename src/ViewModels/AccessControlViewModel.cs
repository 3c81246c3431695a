/*
 * Sends access-mode commands over an SSH connection and copies their outcome into the local access
 * list. SwitchAccess toggles one Fuser, while AllWrite and AllRead change every entry in
 * SshForwarding.AccessControl. Each method builds an SshDownloader command, sets Busy and starts
 * the download. On completion, local Access strings change only when the exit code is 0, and then
 * Busy is cleared through the dispatcher. A failure clears Busy the same way and logs the
 * exception.
 */
using System;
using System.Windows;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.Properties;
using ReSI.SSH;
using ReSI.Views;

namespace ReSI.ViewModels
{
    public class AccessControlViewModel : NotifyModel
    {
        private bool _busy;
        private string _filter;
        private Fuser _selectedFuser;
        private string _title;

        public SshForwarding SshForwarding { get; set; }
        public SshConnection SshConnection { get; set; }

        public FBZ Fbz { get; set; }

        public AccessControlViewModel(FBZ fbz, SshForwarding forwarding, SshConnection sshConnection)
        {
            Fbz = fbz;
            Title = string.Format("AccessControl: {0}", Fbz.Name);
            SshForwarding = forwarding;
            SshConnection = sshConnection;
        }

        public bool Busy
        {
            get { return _busy; }
            set { Set(ref _busy, value); }
        }

        public string Filter
        {
            get { return _filter; }
            set { Set(ref _filter, value); }
        }

        public void SwitchAccess(Fuser fuser)
        {
            string mode;
            // Only the exact value "view-only" switches to full mode; any other Access value,
            // including null or "full access", requests view mode.
            if(fuser.Access == "view-only") mode = "full";
            else mode = "view";
            // The command carries the mode, Fbz.ID, the forwarding's CenterID and the user's
            // CenterID prefixed with FUSER_. For example, mode full with IDs 7, 3 and 12 gives
            // "accessmode full 7 3 FUSER_12".
            var downloader = new SshDownloader(SshConnection, string.Format("accessmode {0} {1} {2} FUSER_{3}", mode, Fbz.ID, SshForwarding.CenterID, fuser.CenterID));
            downloader.Completed += (sender, args) =>
            {
                if (args.ExitCode == 0)
                {
                    // The stored strings differ from the command words: view is stored as
                    // "view-only" and full as "full access", which are the values the check above
                    // reads back.
                    fuser.Access = mode == "view" ? "view-only" : "full access";
                }

                downloader_Completed(sender, args);
            };
            downloader.ExceptionOccured += downloader_ExceptionOccured;
            Busy = true;
            downloader.Download();
        }

        public void AllWrite()
        {
            var downloader = new SshDownloader(SshConnection, string.Format("accessmode full {0} {1} maintainers", Fbz.ID, SshForwarding.CenterID));
            downloader.Completed += (sender, args) =>
            {
                if (args.ExitCode == 0)
                {
                    // The command names maintainers as a whole, so on exit code 0 every entry of
                    // the local list is marked full access; AllRead does the same with view-only.
                    foreach (var fuser in SshForwarding.AccessControl)
                    {
                        fuser.Access = "full access";
                    }
                }

                downloader_Completed(sender, args);
            };
            downloader.ExceptionOccured += downloader_ExceptionOccured;
            Busy = true;
            downloader.Download();
        }
        
        public void AllRead()
        {
            var downloader = new SshDownloader(SshConnection, string.Format("accessmode view {0} {1} maintainers", Fbz.ID, SshForwarding.CenterID));
            downloader.Completed += (sender, args) =>
            {
                if (args.ExitCode == 0)
                {
                    foreach (var fuser in SshForwarding.AccessControl)
                    {
                        fuser.Access = "view-only";
                    }
                }

                downloader_Completed(sender, args);
            };
            downloader.ExceptionOccured += downloader_ExceptionOccured;
            Busy = true;
            downloader.Download();
        }

        private void downloader_ExceptionOccured(object sender, SshDownloader.DownloadEventArgs e)
        {
            // Busy is set inside Dispatcher.Invoke, so the change runs on the UI thread whichever
            // thread raised the event.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Busy = false;
            });
            Logging.Error(e.Exception, true);
        }

        private void downloader_Completed(object sender, SshDownloader.DownloadEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Busy = false;
            });
        }

        public Fuser SelectedFuser
        {
            get { return _selectedFuser; }
            set { Set(ref _selectedFuser, value); }
        }

        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }
    }
}
