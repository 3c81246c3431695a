/*
 * Tracks one HTTP file transfer for display and offers two blocking remote operations. GetFile and
 * PutFile first set Path, LocalFile and Download, which choose the file-type image and the
 * direction arrow. They then start an asynchronous WebClient transfer whose handlers copy progress
 * into bindable properties. Both outcomes end with ProgressPercentage set to 100, and its setter
 * reads Exception to pick the success icon and raise Completed, so Exception has to be set before
 * that 100. CreateDirectory and Delete send one request each and only log the result.
 */
using log4net;
using ReSI.Extern.TTCKSupport;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ReSI.Models
{
    /// <summary>
    /// An Exception is never cleared, so reusing an instance after a failed transfer keeps
    /// Completed from firing even when the next transfer succeeds.
    /// </summary>
    internal class FileExchangeLoader : NotifyModel
    {
        private int _progressPercentage;

        public int ProgressPercentage
        {
            get => _progressPercentage;
            // Set runs before the check so listeners see the new value first. Reaching 100 with no
            // Exception swaps the overlay to the success icon and raises Completed, once, since a
            // repeated 100 changes nothing; a failed transfer also ends at 100 but keeps the error
            // icon and raises nothing.
            set
            {
                if (Set(ref _progressPercentage, value) && _progressPercentage == 100 && Exception == null)
                {
                    Overlay = (Application.Current.FindResource("Ok2Icon") as BitmapImage);
                    RaiseCompleted();
                }
            }
        }

        private long _done;

        public long Done
        {
            get => _done;
            set => Set(ref _done, value);
        }

        private long _total;

        public long Total
        {
            get => _total;
            set => Set(ref _total, value);
        }

        private Exception _exception;

        public Exception Exception
        {
            get => _exception;
            // Clearing the value to null leaves the overlay unchanged.
            set
            {
                Set(ref _exception, value);
                //if error we do not have any progress and can set immediately
                if (value != null)
                {
                    Overlay = (Application.Current.FindResource("ErrorIcon") as BitmapImage);
                }
            }
        }

        /// <summary>
        /// The client of the latest GetFile or PutFile, kept so Cancel can reach a running
        /// transfer.
        /// </summary>
        public WebClient WebClient { get; set; }

        private string _path;

        public string Path
        {
            get => _path;
            set => Set(ref _path, value);
        }

        private bool _download;

        public bool Download
        {
            get => _download;
            // The overlay is reassigned on every set, even with an unchanged value, so this also
            // replaces an error icon.
            set
            {
                Set(ref _download, value);
                if (_download)
                {
                    Overlay = (Application.Current.FindResource("ArrowDownOverlayIcon") as BitmapImage);
                }
                else
                {
                    Overlay = (Application.Current.FindResource("ArrowUpOverlayIcon") as BitmapImage);
                }
            }
        }

        private string _localFile;

        public string LocalFile
        {
            get => _localFile;
            // Only the extension is passed on, so "C:\tmp\report.pdf" is looked up as ".pdf".
            set
            {
                Set(ref _localFile, value);
                Image = IconReader.GetIconFromExtension(System.IO.Path.GetExtension(_localFile));                
            }
        }

        private ImageSource _image;

        public ImageSource Image
        {
            get => _image;
            set => Set(ref _image, value);
        }

        private ImageSource _overlay;

        public ImageSource Overlay
        {
            get => _overlay;
            set => Set(ref _overlay, value);
        }

        private string _basePath;

        public string BasePath
        {
            get => _basePath;
            set => Set(ref _basePath, value);
        }

        /// <summary>
        /// Raised from the ProgressPercentage setter inside a completion handler, and only for a
        /// transfer with no Exception.
        /// </summary>
        public event UploadEventHandler Completed;
        /// <summary>
        /// Does nothing when no client exists or it is idle; for a running transfer it requests
        /// cancellation and then disposes the client.
        /// </summary>
        public void Cancel()
        {
            if (WebClient != null)
            {
                if (WebClient.IsBusy)
                {
                    Logging.Debug("Cancelling: " + WebClient.BaseAddress + WebClient.QueryString);
                    WebClient.CancelAsync();
                    WebClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns once the download has started; results arrive through the handlers. Path,
        /// LocalFile and Download are set before the client is made, so the entry already shows its
        /// target and arrow.
        /// </summary>
        public void GetFile(string url, string target)
        {
            Logging.Debug($"Getting file from '{url}' to '{target}'");
            Path = url;
            LocalFile = target;
            Download = true;
            using (WebClient = new NoKeepAlivesWebClient())
            {
                try
                {
                    WebClient.DownloadProgressChanged += (object sender, DownloadProgressChangedEventArgs args) =>
                    {
                        // Only a new percentage is forwarded. For a 2,048-byte file, 512 and 530
                        // bytes both give 25%, so the second event leaves Done and Total as they
                        // were.
                        if (ProgressPercentage == args.ProgressPercentage)
                        {
                            return;
                        }
                        ProgressPercentage = args.ProgressPercentage;
                        Done = args.BytesReceived;
                        Total = args.TotalBytesToReceive;
                    };
                    WebClient.DownloadFileCompleted += (object sender, AsyncCompletedEventArgs args) =>
                    {
                        // Exception goes in before the 100 below so the setter shows the error
                        // icon and skips Completed; false keeps ShowGui off for this log entry.
                        if (args.Error != null)
                        {
                            Exception = args.Error;
                            Logging.Error(Exception, false);
                        }
                        ProgressPercentage = 100;
                        Logging.Debug($"Download of '{url}' to '{target}' Completed");
                    };
                    // No local cache and no proxy, so every transfer goes straight to the server.
                    WebClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    WebClient.Proxy = null;
                    // A malformed URL makes new Uri throw before any transfer starts, ending in
                    // the catch.
                    WebClient.DownloadFileAsync(new Uri(url), target);
                }
                catch (Exception e)
                {
                    // Same order as the completion handler, but this path logs with ShowGui on.
                    Exception = e;
                    ProgressPercentage = 100;
                    Logging.Error(e);
                }
            }
        }

        public void PutFile(string basepath, string filename, string source)
        {
            string url = $"{basepath}{filename}";
            BasePath = basepath;
            Logging.Debug($"Putting file from '{source}' to '{url}'");
            Path = url;
            Download = false;
            LocalFile = source;
            using (WebClient = new NoKeepAlivesWebClient())
            {
                try
                {
                    WebClient.UploadProgressChanged += (object sender, UploadProgressChangedEventArgs args) =>
                    {
                        if (ProgressPercentage == args.ProgressPercentage)
                        {
                            return;
                        }
                        ProgressPercentage = args.ProgressPercentage;
                        Done = args.BytesSent;
                        Total = args.TotalBytesToSend;

                    };
                    // UploadDataCompleted matches the byte-array upload started below and ends the
                    // transfer the same way as the download handler.
                    WebClient.UploadDataCompleted += (object sender, UploadDataCompletedEventArgs args) =>
                    {
                        if (args.Error != null)
                        {
                            Exception = args.Error;
                            Logging.Error(Exception, false);
                        }
                        ProgressPercentage = 100;
                        Logging.Debug($"Upload of '{source}' to '{url}' Completed");
                    };
                    WebClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    WebClient.Proxy = null;
                    // The whole source file is read into memory before the upload starts; a
                    // missing or locked file throws here and reaches the catch.
                    WebClient.UploadDataAsync(new Uri(url), File.ReadAllBytes(source));
                }
                catch (Exception e)
                {
                    Exception = e;
                    ProgressPercentage = 100;
                    Logging.Error(e);
                }
            }
        }

        /// <summary>
        /// Blocks for up to 20 seconds. Error status codes arrive as WebException from GetResponse
        /// and, like every other failure, are only logged, so callers can't tell whether the folder
        /// was made.
        /// </summary>
        public static void CreateDirectory(string url)
        {
            try
            {
                Logging.Debug("CreateDirectory: " + url);
                WebRequest webRequest = WebRequest.Create(url);
                webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                webRequest.Method = "POST";
                webRequest.ContentType = "directory";
                webRequest.Proxy = null;
                webRequest.ContentLength = 0;
                webRequest.Timeout = 20000;
                ((HttpWebRequest)webRequest).KeepAlive = false;
                using (var httpWebResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    Logging.Debug($"CreateDirectory Response for '{url}': {httpWebResponse.StatusCode}");
                }
            }
            catch (Exception e)
            {
                Logging.Error(e);
            }
        }

        /// <summary>
        /// Same blocking, log-only pattern as CreateDirectory, sending DELETE without a body.
        /// </summary>
        public static void Delete(string url )
        {
            try
            {
                Logging.Debug("Deleting: " + url);
                WebRequest webRequest = WebRequest.Create(url);
                webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                webRequest.Method = "DELETE";
                webRequest.Proxy = null;
                webRequest.Timeout = 20000;
                ((HttpWebRequest)webRequest).KeepAlive = false;
                using (var httpWebResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    Logging.Debug($"Delete Response for '{url}': {httpWebResponse.StatusCode}");
                }
            }
            catch (Exception e)
            {
                Logging.Error(e);
            }
        }

        /// <summary>
        /// The delegate is copied first so a subscriber removed on another thread between the check
        /// and the call can't leave a null to invoke.
        /// </summary>
        private void RaiseCompleted()
        {
            var handler = Completed;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Turns keep-alive off and sets a 20-second timeout on every HTTP request the client
        /// builds; other request types pass through unchanged.
        /// </summary>
        internal class NoKeepAlivesWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request is HttpWebRequest)
                {
                    ((HttpWebRequest)request).KeepAlive = false;
                    request.Timeout = 20000;
                }
                return request;
            }
        }

        public delegate void UploadEventHandler(object sender, EventArgs e);
    }

    /// <summary>
    /// Bindable pair of a display name and the loader carrying out its transfer.
    /// </summary>
    internal class FileExchangeUpDownload : NotifyModel
    {
        private string _name;
        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        private FileExchangeLoader _loader;
        public FileExchangeLoader Loader
        {
            get => _loader;
            set => Set(ref _loader, value);
        }
    }
}
