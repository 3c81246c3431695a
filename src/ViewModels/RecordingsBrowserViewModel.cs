using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    /// <summary>
    /// The recordings the box keeps for a connection, as it lists them in XML:
    /// &lt;RECORDINGS&gt;&lt;RECORDING ID="1"&gt;&lt;NAME/&gt;&lt;RAWSIZE/&gt;&lt;VIDEOSIZE/&gt;
    /// &lt;VIDEOTYPE/&gt;&lt;CONVERTING/&gt;&lt;/RECORDING&gt;&lt;/RECORDINGS&gt;
    /// </summary>
    internal class RecordingsBrowserViewModel : NotifyModel
    {
        private const string ListCommand = "list xml recordings";

        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private bool _busy;

        public RecordingsBrowserViewModel(SshConnection sshConnection)
        {
            SshConnection = sshConnection;
            Title = ReSI_Resources.Properties.Resources.Recording + ": " + sshConnection.ParentConnection?.Name;
            Refresh();
        }

        public SshConnection SshConnection { get; }

        public string Title { get; }

        public ObservableCollection<Recording> Recordings { get; } = new ObservableCollection<Recording>();

        public bool Busy
        {
            get => _busy;
            set => Set(ref _busy, value, root: true);
        }

        /// <summary>
        /// Reads the list from the box on a worker; the list is replaced on the thread that made the
        /// view model.
        /// </summary>
        public void Refresh()
        {
            Busy = true;
            Task.Run(() =>
            {
                try
                {
                    var text = new SshDownloader(SshConnection, ListCommand).DownloadBlocking();
                    var recordings = string.IsNullOrWhiteSpace(text) ? new List<Recording>() : XDocument.Parse(text).Descendants("RECORDING").Select(Recording.FromXml).ToList();
                    OnOwnThread(() =>
                    {
                        Recordings.Clear();
                        foreach (var recording in recordings)
                        {
                            Recordings.Add(recording);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Logging.Error(ex, true);
                }
                finally
                {
                    Busy = false;
                }
            });
        }

        /// <summary>
        /// The view cancels the downloads still running before it closes; the list holds nothing
        /// else that needs releasing.
        /// </summary>
        public void Close()
        {
        }

        private void OnOwnThread(Action action)
        {
            if (_context == null)
                action();
            else
                _context.Send(_ => action(), null);
        }
    }

    internal class Recording : NotifyModel
    {
        private bool _isConverting;
        private SshDownloader _downloader;

        public string ID { get; set; }

        public string Name { get; set; }

        public ulong RawSize { get; set; }

        public ulong VideoSize { get; set; }

        public string VideoType { get; set; }

        public bool IsConverting
        {
            get => _isConverting;
            set => Set(ref _isConverting, value, root: true);
        }

        /// <summary>
        /// The download running for this recording; it is dropped when it completes.
        /// </summary>
        public SshDownloader Downloader
        {
            get => _downloader;
            set
            {
                if (value != null)
                    value.Completed += (s, e) => Downloader = null;
                Set(ref _downloader, value, root: true);
                RaisePropertyChanged(nameof(IsDownloading), false);
            }
        }

        public bool IsDownloading => Downloader != null;

        public static Recording FromXml(XElement element)
        {
            return new Recording
            {
                ID = (string)element.Attribute("ID"),
                Name = (string)element.Element("NAME"),
                RawSize = (ulong?)element.Element("RAWSIZE") ?? 0,
                VideoSize = (ulong?)element.Element("VIDEOSIZE") ?? 0,
                VideoType = (string)element.Element("VIDEOTYPE"),
                IsConverting = (bool?)element.Element("CONVERTING") ?? false
            };
        }
    }
}
