/*
 * Fetches the log of one FBZ over SSH with a getlog command and exposes it as LogData. The
 * constructor starts the first Refresh. Refresh ignores calls while Busy, and Download fills a
 * StringBuilder whose text Completed copies into LogData. Close cancels a download that is still
 * running.
 */
using System;
using System.Text;
using System.Windows;
using ReSI.Models;
using ReSI.SSH;
using ReSI.Views;

namespace ReSI.ViewModels
{
    internal class FbzLogViewModel : NotifyModel
    {
        private string _logData;
        private bool _busy;
        private SshConnection _sshConnection;
        private FBZ _fbz;
        private string _title;

        private System.Text.StringBuilder _stringBuilder;
        private SshDownloader _downloader;

        public string LogData
        {
            get { return _logData; }
            set { Set(ref _logData, value); }
        }

        public bool Busy
        {
            get { return _busy; }
            set { Set(ref _busy, value); }
        }

        public SshConnection SshConnection
        {
            get { return _sshConnection; }
            set { Set(ref _sshConnection, value); }
        }

        public FBZ Fbz
        {
            get { return _fbz; }
            set { Set(ref _fbz, value); }
        }

        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }

        public FbzLogViewModel(SshConnection sshConnection, FBZ fbz)
        {
            SshConnection = sshConnection;
            Fbz = fbz;
            Title = ReSI_Resources.Properties.Resources.Logging + ": " + Fbz.Name;
            Refresh();
        }

        public void Refresh()
        {
            // The Busy guard stops a second call from replacing _downloader and _stringBuilder
            // before the first download completes.
            if (Busy)
                return;

            _downloader = new SshDownloader(SshConnection, "getlog " + Fbz.ID);
            _downloader.Completed += downloader_Completed;
            _downloader.ExceptionOccured += downloader_ExceptionOccured;
            Busy = true;
            // Download hands back the StringBuilder it fills, and Completed reads that field
            // later, so it must still hold the builder from this call.
            _downloader.Download(out _stringBuilder);
        }

        private void downloader_ExceptionOccured(object sender, SshDownloader.DownloadEventArgs e)
        {
            Busy = false;
            Logging.Error(e.Exception, true);
        }

        private void downloader_Completed(object sender, SshDownloader.DownloadEventArgs e)
        {
            Busy = false;
            LogData = _stringBuilder.ToString();
        }

        internal void Close()
        {
            // Cancel is sent only while a download started by Refresh is still in progress.
            if (_downloader != null && Busy)
            {
                _downloader.Cancel();
            }
        }
    }
}
