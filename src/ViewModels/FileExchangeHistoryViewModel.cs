/*
 * Loads the transfer list for one FBZ over SSH and keeps `Transfers` in step with it. `Refresh`
 * runs the command `list xml xfer {Fbz.ID}` through an `SshDownloader` and sets `Busy`. The
 * completion handler parses the returned XML into `TransferEntry` objects, honouring the reported
 * API version. It then merges them into the bound collection on the UI thread. `Busy` stops a new
 * download from starting until the current one is parsed or abandoned. A `DispatcherTimer` driven
 * by `RefreshInterval` repeats `Refresh` on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using System.Windows.Threading;
using System.Windows;
using System.Globalization;
using ReSI.SSH;
using ReSI.Models;

namespace ReSI.ViewModels
{
    internal class FileExchangeHistoryViewModel : NotifyModel
    {
        #region Privates
        /// <summary>
        /// True from the moment a download starts until the completion handler has merged the
        /// result or given up; `Refresh` returns at once while it is set, so timer ticks cannot
        /// overlap a running load.
        /// </summary>
        private bool _busy;
        private FBZ _fbz;
        private SshConnection _sshConnection;
        private int _refreshInterval;
        private readonly DispatcherTimer _reloadTimer;
        private SshDownloader _listloader;
        /// <summary>
        /// Filled by `Download` through its out parameter; the completion handler later reads the
        /// downloaded XML from it.
        /// </summary>
        private StringBuilder _sb;
        #endregion

        #region Properties

        public FBZ Fbz
        {
            get => _fbz;
            set => Set(ref _fbz, value);
        }

        public SshConnection SshConnection
        {
            get => _sshConnection;
            set => Set(ref _sshConnection, value);
        }

        public bool Busy
        {
            get => _busy;
            set => Set(ref _busy, value);
        }

        public int RefreshInterval
        {
            get => _refreshInterval;
            set
            {
                // The timer is stopped on every assignment, so a zero or negative value leaves
                // auto-reload off; for example, 30 restarts it with a tick every 30 seconds.
                Set(ref _refreshInterval, value);
                _reloadTimer.Stop();
                if (_refreshInterval <= 0) { return; }
                _reloadTimer.Interval = TimeSpan.FromSeconds(_refreshInterval);
                _reloadTimer.Start();
            }
        }

        public ObservableCollection<TransferEntry> Transfers { get; private set; }
        #endregion
     
        #region Constructor

        public FileExchangeHistoryViewModel(SshConnection connection, FBZ fbz)
        {
            Fbz = fbz;
            SshConnection = connection;
            Transfers = new ObservableCollection<TransferEntry>();
            _reloadTimer = new DispatcherTimer();
            _reloadTimer.Tick += _reloadTimer_Tick;
            // The first load starts here, so `Fbz` and `SshConnection` must already be assigned,
            // because `Refresh` reads `Fbz.ID` and passes the connection on.
            Refresh();
        }

        #endregion
        #region Methods

        public void Refresh()
        {
            if (Busy) { return; }
            // A new downloader and new handler subscriptions are created on each call.
            _listloader = new SshDownloader(SshConnection, $"list xml xfer {Fbz.ID}");
            _listloader.Completed += listloader_Completed;
            _listloader.ExceptionOccured += loader_ExceptionOccured;
            // Set before `Download` starts so that a timer tick arriving meanwhile is turned away
            // by the check above.
            Busy = true;
            _listloader.Download(out _sb);
        }

        private void listloader_Completed(object sender, SshDownloader.DownloadEventArgs e)
        {
            Logging.Debug($"Completed: {_sb?.ToString()}");
            // An error or empty output skips parsing; clearing `Busy` lets the next refresh run.
            if (e.Exception != null || string.IsNullOrEmpty(_sb.ToString()))
            {
                Logging.Debug($"Skipping List-Parsing", e.Exception);
                Busy = false;
                return;
            }

            List<TransferEntry> transferslist = new List<TransferEntry>();
            try
            {
                XDocument doc = XDocument.Parse(_sb.ToString());
                XElement root = doc.Root;
                if (root == null)
                {
                    Logging.Error(ReSI_Resources.Properties.Resources.NoRootElement, showMessageBox:true);
                    Busy = false;
                    return;
                }

                // The version is read once and gates the fields below: `DATE` parsing gets a flag
                // for V1 or newer, and `MAINTAINER` and `VIRUS` are read only from V2 on,
                // otherwise they become empty strings.
                ApiVersion apiversion = SshApiVersion.FromXml(doc, "TRANSFERS");
              

                var transfers = root.Descendants("TRANSFER");

                // `Descendants` finds `TRANSFER` elements at any depth; `FILENAME` is URL-decoded
                // as UTF-8, so "a%20b.txt" becomes "a b.txt".
                transferslist.AddRange(transfers.Select(transfer => new TransferEntry()
                {
                    ID = transfer.Attribute("ID").Value.ToString(CultureInfo.InvariantCulture),
                    State = XmlHelper.GetStringFromXml(transfer, "STATE"),
                    Size = XmlHelper.GetUInt64FromXml(transfer, "SIZE"),
                    Date = XmlHelper.GetDateTimeFromXml(transfer, "DATE", apiversion >= ApiVersion.V1),
                    Filename = HttpUtility.UrlDecode(XmlHelper.GetStringFromXml(transfer, "FILENAME"), Encoding.GetEncoding("UTF-8")),
                    Operation = XmlHelper.GetStringFromXml(transfer, "OPERATION"),
                    Maintainer = apiversion >= ApiVersion.V2 ? XmlHelper.GetStringFromXml(transfer, "MAINTAINER") : "",
                    Virus = apiversion >= ApiVersion.V2 ? XmlHelper.GetStringFromXml(transfer, "VIRUS") : ""
                }));
            }
            catch (Exception ex)
            {
                Logging.Error(ex, showMessageBox: true);
                Busy = false;
                return;
            }

            // The merge touches the collection the view is bound to, so it is run synchronously on
            // the dispatcher thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateTransfers(transferslist);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Merges by `ID` instead of replacing the collection, so existing items keep their
        /// identity and only their fields change; for example, current {1,2} and new {2,3} leave
        /// {2,3}, with 2 updated, 3 added and 1 removed.
        /// </summary>
        private void UpdateTransfers(List<TransferEntry> newlist)
        {
            foreach (var transfer in newlist)
            {
                if (Transfers.All(t => t.ID != transfer.ID)) { Transfers.Add(transfer); }
                var entry = Transfers.First(t => t.ID == transfer.ID);
                entry.State = transfer.State;
                entry.Size = transfer.Size;
                entry.Date = transfer.Date;
                entry.Filename = transfer.Filename;
                entry.Operation = transfer.Operation;
                entry.Maintainer = transfer.Maintainer;
                entry.Virus = transfer.Virus;
            }

            // `ToList` takes a snapshot first, because removing items while enumerating
            // `Transfers` itself would throw.
            foreach (var transfer in Transfers.Where(transfer => newlist.All(t => t.ID != transfer.ID)).ToList())
                { Transfers.Remove(transfer); }

            // This is where a successful load releases the `Busy` gate.
            Busy = false;
        }

        private void loader_ExceptionOccured(object sender, SshDownloader.DownloadEventArgs e)
        {
            // Reports the loader's exception in a message box.
            Logging.Error(e.Exception, showMessageBox: true);
        }

        private void _reloadTimer_Tick(object sender, EventArgs e)
        {
            Logging.Debug("AutoReload");
            Refresh();
        }
        #endregion
    }
}
