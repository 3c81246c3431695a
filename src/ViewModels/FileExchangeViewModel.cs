/*
 * Browses a remote directory listing fetched over HTTP from `BaseUrl` plus `RelativePath`.
 * `Refresh` downloads the listing as a string with a `WebClient`. `ParseXml` rebuilds `Entries`
 * from its `ENTRY` elements, giving each entry a decoded name, a local date, a size and an icon.
 * `Busy`, together with the client's own busy state, keeps a second request from starting. A timer
 * driven by `RefreshInterval` repeats the load, and `CancelRefresh` aborts a running download.
 * `RelativePath` is normalized so that it always ends in "/", and `OnTop` marks the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using ReSI.SSH;
using System.Xml.Linq;
using System.Windows.Threading;
using System.Net;
using System.Windows;
using System.Diagnostics;
using System.IO;
using ReSI.Models;

namespace ReSI.ViewModels
{
    internal class FileExchangeViewModel : NotifyModel
    {

        #region Privates
        private bool _busy;
        private string _baseUrl;
        /// <summary>
        /// Always ends with "/" because the setter normalizes every value.
        /// </summary>
        private string _relativePath;
        private bool _onTop;
        private string _statusText;
        private int _refreshInterval;
        private readonly DispatcherTimer _reloadTimer;
        private WebClient _webClient;
        private FileExchangeLayoutStyle _layoutStyle;
        #endregion

        #region Properties

        public ObservableCollection<FileExchangeUpDownload> UpDownloads { get; set; }

        public ObservableCollection<FileExchangeEntry> Entries { get; set; }
        public SshConnection SshConnection { get; set; }

        public SshForwarding SshForwarding { get; set; }

        public SshForwarding UsedSshForwarding { get; set; }

        public bool Busy
        {
            get => _busy;
            set => Set(ref _busy, value);
        }

        public string BaseUrl
        {
            get => _baseUrl;
            set => Set(ref _baseUrl, value);
        }

        public string RelativePath
        {
            get => _relativePath;
            set
            {
                // Normalization examples: null or "" becomes "/", "docs" becomes "docs/", and
                // "docs/" stays unchanged; `OnTop` is then true only for exactly "/".
                if (string.IsNullOrEmpty(value)) { value = "/"; }
                if(!value.EndsWith("/")) { value += "/"; }
                
                Set(ref _relativePath, value);
                OnTop = _relativePath == "/";
            }
        }

        public string FullPath
        {
            get
            {
                // Plain concatenation with no separator inserted, so a `BaseUrl` ending in "/"
                // would produce a double slash before the relative path.
                return this.BaseUrl + this.RelativePath;
            }
        }

        public bool OnTop
        {
            get => _onTop;
            set => Set(ref _onTop, value);
        }

        public string StatusText
        {
            get => _statusText;
            set => Set(ref _statusText, value);
        }

        public int RefreshInterval
        {
            get => _refreshInterval;
            set
            {
                Set(ref _refreshInterval, value);
                // Every assignment stops the timer; only positive values restart it, with that
                // many seconds between reloads.
                _reloadTimer.Stop();
                if (_refreshInterval <= 0) { return; }
                _reloadTimer.Interval = TimeSpan.FromSeconds(_refreshInterval);
                _reloadTimer.Start();
            }
        }

        public FileExchangeLayoutStyle Layout
        {
            get => _layoutStyle;
            set => Set(ref _layoutStyle, value);
        }

        public List<FileExchangeEntry> SelectedItems
        {
            // Built fresh on each read from the entries' `IsSelected` flags, so callers get a
            // snapshot list.
            get { return Entries.Where(e => e.IsSelected).ToList(); }
        }

        #endregion

        #region Constructor

        public FileExchangeViewModel(SshConnection sshConnection, SshForwarding sshForwarding)
        {
            SshConnection = sshConnection;
            SshForwarding = sshForwarding;
            Entries = new ObservableCollection<FileExchangeEntry>();
            UpDownloads = new ObservableCollection<FileExchangeUpDownload>();
          
            _reloadTimer = new DispatcherTimer();
            _reloadTimer.Tick += _reloadTimer_Tick;
            // Assigned through the setter so that `OnTop` starts out true.
            RelativePath = "/";
            Layout = FileExchangeLayoutStyle.IconList;         
        }
        #endregion

        #region Methods

        public void CancelRefresh()
        {
            // Cancels only while a download is in progress; otherwise it does nothing.
            if(_webClient != null && _webClient.IsBusy)
            {
                _webClient.CancelAsync();
            }
        }

        public void Refresh()
        {
            
            // Refuses a new request while the client is busy or a previous load has not finished.
            if ((_webClient != null && _webClient.IsBusy) || Busy) { return; }
            using (_webClient = new WebClient())
            {
                _webClient.DownloadProgressChanged += (sender, args) =>
                {
                    Logging.Debug($"Getting String changed: {FullPath} => {args.ProgressPercentage}%");
                    Busy = true;
                };
                _webClient.DownloadStringCompleted += (sender, args) =>
                {
                    Logging.Debug($"Getting String done: {FullPath}");
                    // `Busy` is cleared before the result is inspected, so it is released on both
                    // the error path and the success path.
                    Busy = false;
                    if (args.Error != null)
                    {
                        Logging.Error(args.Error, showMessageBox:true);
                    }
                    else
                    {
                        ParseXml(args.Result);
                        // The status line changes only after a successful load.
                        StatusText = $"{ReSI_Resources.Properties.Resources.RemotePath}: {RelativePath}";
                    }
                };
                Busy = true;
                Logging.Debug($"Getting String: {FullPath}");
                // `new Uri` throws for a `FullPath` that is not an absolute URI.
                _webClient.DownloadStringAsync(new Uri(FullPath));
            }
        }

        private void _reloadTimer_Tick(object sender, EventArgs e)
        {
            Logging.Debug("AutoReload");
            Refresh();
        }

        private void ParseXml(string xml)
        {
            try
            {
                // A null result is turned into an exception so it reaches the catch below and is
                // shown like any other parse failure.
                if (xml == null) { throw new ArgumentNullException("xml"); }
                Logging.Debug($"Parsing:\\n {xml}");
                XDocument doc = XDocument.Parse(xml);
                XElement root = doc.Root;
                if (root == null) { Logging.Error(ReSI_Resources.Properties.Resources.UnableToGetXmlData, showMessageBox: true); }
                // The list is cleared before rebuilding, so if parsing throws partway through,
                // `Entries` holds only the entries added up to that point.
                Entries.Clear();

                var entrylist = doc.Descendants("ENTRY");
                foreach (XElement element in entrylist)
                {
                    XAttribute type = element.Attribute("TYPE");
                    XElement name = element.Element("NAME");
                    XElement date = element.Element("DATE");
                    XElement size = element.Element("SIZE");

                    FileExchangeEntry entry = new FileExchangeEntry();
                    
                    if (type != null)
                        entry.Type = type.Value;

                    if (name != null)
                    {
                        try
                        {
                            // Names are URL-decoded as UTF-8; if decoding throws, the raw text is
                            // kept.
                            entry.Name = HttpUtility.UrlDecode(name.Value, Encoding.GetEncoding("UTF-8"));
                        }
                        catch (Exception ex)
                        {
                            Logging.Debug(ex);
                            entry.Name = name.Value;
                        }
                        
                    }
                    
                    // Parsed dates are converted to local time, and an unparsable value becomes
                    // the local form of `default(DateTime)`; a missing `DATE` element leaves
                    // `Date` untouched.
                    if (date != null) { entry.Date = DateTime.TryParse(date.Value, out DateTime convertedTime) ? convertedTime.ToLocalTime() : default(DateTime).ToLocalTime(); }
                    
                    // An unparsable size, such as "-1", which is not a valid `ulong`, becomes 0.
                    if (size != null) { entry.Size = ulong.TryParse(size.Value, out ulong length) ? length : 0; }
                   
                    // `GetExtension` returns the dot as well, for example ".txt"; a name without
                    // an extension, or a null name, falls back to "UNKNOWN".
                    string ext = Path.GetExtension(entry.Name);

                    if (string.IsNullOrEmpty(ext))
                        ext = "UNKNOWN";
                    // The type is compared case-insensitively, so "dir" and "DIR" both get the
                    // folder icon regardless of the extension.
                    entry.Image = entry.Type.ToUpper() == "DIR" ? IconReader.GetIconFromExtension("", true) : IconReader.GetIconFromExtension(ext);

                    // Names are unique in the list: a later entry whose name matches an existing
                    // one is skipped and the first one wins.
                    if (Entries.All(e => e.Name != entry.Name))
                        Entries.Add(entry);
                }
            }
            catch (Exception ex)
            {
                Logging.Error(ex, showMessageBox: true);
            }

        }


        #endregion
    }
}
