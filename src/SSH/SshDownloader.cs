/*
 * Runs a command over an SSH connection and streams its standard output either into a local file
 * or into a StringBuilder, reporting size, speed and percentage through bindable properties and
 * events. A start method checks the connection, prepares the sink, starts the command and the
 * one-second timer, then issues the first asynchronous read. Callback and ReadFromStream then
 * chain read after read: each step writes the bytes it got, then either completes, waits for more
 * output, stops on cancel or timeout, or issues the next read with the same status object. The
 * timer tick and the read steps share the byte counters under _lockObject. Endings inside the read
 * chain release the command and sinks through CleanUp before Completed is raised, sometimes after
 * ExceptionOccured. DownloadBlocking wraps the string path by polling flags set from those two
 * events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using ReSI.Models;
using ReSI_Resources.Properties;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ReSI.SSH
{
    internal class SshDownloader : NotifyModel
    {
        public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);

        private int _downloadedPercentage;

        private ulong? _downloadedSize;

        private ulong? _filesize;

        private double? _speed;

        /// <summary>
        /// Each read asks for at most 65536 bytes, and the same buffer is reused for every read of
        /// a run.
        /// </summary>
        private const int Buffersize = 65536;

        private readonly SshConnection _client;

        private readonly string _destination;

        private readonly string _source;

        /// <summary>
        /// Set by Cancel and read by ReadFromStream between reads, so a read already pending still
        /// finishes before the run stops.
        /// </summary>
        private bool _canceltoken;

        /// <summary>
        /// Bytes read since the last timer tick; the tick turns this into a bytes-per-second speed
        /// and resets it to zero.
        /// </summary>
        private int _currentreadbytes;

        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so the
        /// bound progress properties are set there rather than on the read threads.
        /// </summary>
        private DispatcherTimer _dispatcherTimer;

        private object _lockObject;

        /// <summary>
        /// CheckTimeOut measures the whole run from this moment, not the time since the last data
        /// arrived.
        /// </summary>
        private DateTime _startDateTime;

        /// <summary>
        /// Measures the time since the last tick (or the start), the divisor for Speed.
        /// </summary>
        private Stopwatch _stopwatch;

        /// <summary>
        /// Running byte count for the whole run, copied to DownloadedSize on each tick.
        /// </summary>
        private ulong? _totalreadbytes;

        /// <summary>
        /// Stays null when the setting is zero or negative, which turns the timeout check off.
        /// </summary>
        private TimeSpan? _timeOut;

        /// <summary>
        /// Decodes the text of a run across reads, so a character split between two reads is kept.
        /// </summary>
        private Decoder _decoder;

        /// <summary>
        /// Expected total size, used only for the percentage and copied to DownloadedSize on a
        /// clean completion; null or zero stops ticks from changing the percentage.
        /// </summary>
        public ulong? FileSize
        {
            get => _filesize;
            set => Set(ref _filesize, value, true);
        }

        public ulong? DownloadedSize
        {
            get => _downloadedSize;
            set => Set(ref _downloadedSize, value, true);
        }

        public int DownloadedPercentage
        {
            get => _downloadedPercentage;
            set => Set(ref _downloadedPercentage, value, true);
        }

        public double? Speed
        {
            get => _speed;
            set => Set(ref _speed, value, true);
        }

        /// <summary>
        /// Passed to the error log when a command exits with a non-zero status; Init sets it to
        /// true.
        /// </summary>
        public bool ShowError { get; set; }

        public event DownloadEventHandler ProgressChanged;

        public event DownloadEventHandler Completed;

        public event DownloadEventHandler ExceptionOccured;

        /// <summary>
        /// Leaves the destination null; the string paths (Download and DownloadBlocking) do not use
        /// it.
        /// </summary>
        public SshDownloader(SshConnection client, string source)
        {
            _client = client;
            _source = source;
            FileSize = null;
            Init();
        }

        public SshDownloader(SshConnection client, string source, string destination)
        {
            _client = client;
            _source = source;
            _destination = destination;
            FileSize = null;
            Init();
        }

        /// <summary>
        /// A known size is what lets the timer tick report a percentage.
        /// </summary>
        public SshDownloader(SshConnection client, string source, string destination, ulong? filesize)
        {
            _client = client;
            _source = source;
            _destination = destination;
            FileSize = filesize;
            Init();
        }

        /// <summary>
        /// Shared by all constructors. The timeout setting is read in minutes, so a setting of 5
        /// gives a 5-minute limit for the whole run.
        /// </summary>
        private void Init()
        {
            _currentreadbytes = 0;
            _totalreadbytes = 0;
            _stopwatch = new Stopwatch();
            _lockObject = new object();
            _dispatcherTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            int timeout = ReSI.Properties.Settings.Default.SshCommandTimeout;
            if (timeout > 0)
            {
                _timeOut = TimeSpan.FromMinutes(timeout);
            }

            ShowError = true;
        }

        /// <summary>
        /// Returns once the first read is issued; the transfer continues in Callback. Failures
        /// before that are reported through events, not thrown: ObjectDisposedException as
        /// Completed with exit code 0, anything else as ExceptionOccured followed by Completed with
        /// exit code 1.
        /// </summary>
        public void DownloadAsync()
        {
            try
            {
                Logging.Debug("DownloadAsync: " + _source);
                if (!_client.SshClient.IsConnected)
                {
                    var exception = new SshException("Client not connected");
                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(1));
                    return;
                }

                byte[] array = new byte[Buffersize];
                // The file is opened with OpenOrCreate, which does not truncate, so deleting it
                // first keeps bytes of an earlier, longer file from remaining after the new end.
                if (File.Exists(_destination))
                {
                    File.Delete(_destination);
                }

                // The destination is opened before the command starts, so a destination that
                // cannot be written leaves no command running.
                FileStream fileStream = new FileStream(_destination, FileMode.OpenOrCreate, FileAccess.Write);
                // BinaryWriter.Write(byte[]) writes the bytes as they are, with no length prefix,
                // so the file holds the raw command output.
                BinaryWriter writer = new BinaryWriter(fileStream);
                SshCommand sshCommand = _client.SshClient.CreateCommand(_source);
                // BeginExecute returns at once; its IAsyncResult travels in the status so the read
                // chain can tell when the command has finished.
                IAsyncResult asyncResult = sshCommand.BeginExecute();
                _dispatcherTimer.Start();
                _stopwatch.Reset();
                _stopwatch.Start();
                _startDateTime = DateTime.Now;
                // The status object holds buffer, sink, stream, command and command result, and
                // the same object is passed on to every following read.
                sshCommand.OutputStream.BeginRead(array, 0, array.Length, Callback,
                    new AsyncStatus(array, writer, sshCommand.OutputStream, fileStream, sshCommand, asyncResult));
            }
            catch (ObjectDisposedException ex)
            {
                Logging.Debug(ex);
                RaiseCompleted(new DownloadEventArgs(0));
            }
            catch (Exception ex)
            {
                RaiseExceptionOccured(ex);
                RaiseCompleted(new DownloadEventArgs(1));
            }
        }

        /// <summary>
        /// Same flow as DownloadAsync, but output is decoded to text and appended to the builder
        /// handed out here; the builder is only complete once Completed has been raised.
        /// </summary>
        public void Download(out StringBuilder stringvalue)
        {
            Logging.Debug("DownloadToString: " + _source);
            stringvalue = new StringBuilder();
            try
            {
                if (!_client.SshClient.IsConnected)
                {
                    var exception = new SshException("Client not connected");
                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(1));
                    return;
                }

                SshCommand sshCommand = _client.SshClient.CreateCommand(_source);
                IAsyncResult asyncResult = sshCommand.BeginExecute();
                byte[] array = new byte[Buffersize];
                StringWriter stringWriter = new StringWriter(stringvalue);
                // A new decoder per run, from the connection's encoding, so partial-character
                // state from an earlier run is not carried over.
                _decoder = _client.SshClient.ConnectionInfo.Encoding.GetDecoder();
                _dispatcherTimer.Start();
                _stopwatch.Reset();
                _stopwatch.Start();
                _startDateTime = DateTime.Now;
                sshCommand.OutputStream.BeginRead(array, 0, array.Length, Callback,
                    new AsyncStatus(array, stringWriter, sshCommand.OutputStream, sshCommand, asyncResult));
            }
            catch (ObjectDisposedException ex)
            {
                Logging.Debug(ex);
                RaiseCompleted(new DownloadEventArgs(0));
            }
            catch (Exception ex)
            {
                RaiseExceptionOccured(ex);
                RaiseCompleted(new DownloadEventArgs(1));
            }
        }

        /// <summary>
        /// Polls every 100 ms until Completed or ExceptionOccured fires or the client disconnects,
        /// then returns the text on success and an empty string on any error or non-zero exit code.
        /// Each call adds two more handlers to the events.
        /// </summary>
        public string DownloadBlocking()
        {
            bool done = false;
            bool error = false;
            Completed += delegate(object sender, DownloadEventArgs args)
            {
                Logging.Debug("DownloadBlocking Completed");
                // error is set before done, so the waiting thread never sees done without it.
                error = args.ExitCode != 0;
                done = true;
            };
            ExceptionOccured += delegate(object sender, DownloadEventArgs args)
            {
                Logging.Debug("DownloadBlocking ExceptionOccured");
                error = true;
                done = true;
            };
            Download(out var info);
            try
            {
                // A disconnect ends the wait even if no event fired; error then stays false, so
                // whatever text has arrived is returned.
                while (!done && _client.SshClient.IsConnected)
                {
                    Logging.Debug("Waiting for done: " + _source);
                    Thread.Sleep(100);
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed client counts as an error and gives an empty result.
                error = true;
            }

            if (!error)
            {
                return info.ToString();
            }

            return "";
        }

        public void Download()
        {
            // Runs the string download only for its events and exit code; the text is discarded.
            Download(out var _);
        }

        /// <summary>
        /// Speed is bytes since the last tick over elapsed milliseconds times 1000, floored: 131072
        /// bytes in 1024 ms gives 128000 bytes/s. Percentage: 5000000 of 20000000 bytes gives 25.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            lock (_lockObject)
            {
                DownloadedSize = _totalreadbytes;
                // Skips the speed when no time has passed since the reset, avoiding a division by
                // zero.
                if (_stopwatch.ElapsedMilliseconds != 0L)
                {
                    Speed = Math.Floor(_currentreadbytes / (double)_stopwatch.ElapsedMilliseconds * 1000.0);
                }

                if (FileSize.HasValue && FileSize.Value != 0
                                      && _totalreadbytes.HasValue)
                {
                    DownloadedPercentage = (int)(_totalreadbytes.Value / (double)FileSize.Value * 100.0);
                }

                // Resetting both the counter and the stopwatch makes Speed a per-interval rate,
                // not an average over the run.
                _currentreadbytes = 0;
                _stopwatch.Reset();
                _stopwatch.Start();
                RaiseProgressChanged(new DownloadEventArgs(0));
            }
        }

        /// <summary>
        /// Receives each completed read. Anything escaping ReadFromStream, including from its own
        /// catch blocks, is reported as ExceptionOccured and then Completed with exit code 1.
        /// </summary>
        private void Callback(IAsyncResult ar)
        {
            try
            {
                ReadFromStream(ar);
            }
            catch (Exception ex)
            {
                RaiseExceptionOccured(ex);
                RaiseCompleted(new DownloadEventArgs(1));
            }
        }

        /// <summary>
        /// One step of the read chain, running on whichever thread completes the read.
        /// </summary>
        private void ReadFromStream(IAsyncResult ar)
        {
            try
            {
                if (!(ar.AsyncState is AsyncStatus status))
                {
                    var exception = new SshException("Async status is null");
                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(exception, 1));
                    return;
                }

                // These checks come before EndRead, so a dropped connection or timeout abandons
                // the data of the pending read.
                if (!_client.SshClient.IsConnected)
                {
                    CleanUp(status);
                    var exception = new SshException("Client not connected");
                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(exception, 1));
                    return;
                }

                if (!CheckTimeOut())
                {
                    CleanUp(status);
                    var exception = new SshException("TimedOut");
                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(exception, 1));
                    return;
                }

                // Zero bytes is not taken as end of output; the completion check below decides
                // that.
                int read = status.Stream.EndRead(ar);
                if (read != 0)
                {
                    lock (_lockObject)
                    {
                        // Shares the lock with the timer tick, so the tick never sees one counter
                        // updated without the other.
                        _totalreadbytes += (ulong)read;
                        _currentreadbytes += read;
                    }

                    // Copies exactly the bytes read, since a read may fill only part of the
                    // 65536-byte buffer.
                    byte[] data = new byte[read];
                    Array.Copy(status.ByteArray, data, read);
                    if (status.Writer != null)
                    {
                        status.Writer.Write(data);
                        // Flushed after each chunk so the file on disk keeps up with the download.
                        status.Writer.Flush();
                    }

                    if (status.FileStream != null)
                    {
                        status.FileStream.Flush();
                    }

                    if (status.StringWriter != null)
                    {
                        // GetCharCount leaves the decoder state unchanged, so the array it sizes
                        // fits what GetChars then writes, with any trailing partial character held
                        // back.
                        var chars = new char[_decoder.GetCharCount(data, 0, read)];
                        _decoder.GetChars(data, 0, read, chars, 0);
                        status.StringWriter.Write(chars);
                        status.StringWriter.Flush();
                    }
                }

                Array.Clear(status.ByteArray, 0, status.ByteArray.Length);
                // Completes only when the command has finished and nothing is left buffered, so
                // trailing output is still read; a cancelled run ends in the cancel branch below.
                if (status.CommandAsyncResult.IsCompleted && status.Stream.Length == 0)
                {
                    Logging.Debug(string.Format("Completed '{0}' (Cancel: {1}) (ExitCode: {2}): StdOut: '{3}' StdErr: '{4}'",
                        status.Command.CommandText, _canceltoken, status.Command.ExitStatus, status.Command.Result,
                        status.Command.Error));
                    CleanUp(status);
                    // A null exit status is reported as -1. CleanUp runs first, so handlers see
                    // the file closed.
                    RaiseCompleted(new DownloadEventArgs(status.Command.ExitStatus ?? (-1)));
                    // A null exit status also enters this branch, since null compares unequal to
                    // 0.
                    if (status.Command.ExitStatus != 0)
                    {
                        // Removes an empty file left by a failed command and keeps a non-empty
                        // one; with no destination File.Exists is false.
                        if (File.Exists(_destination) && new FileInfo(_destination).Length == 0L)
                        {
                            File.Delete(_destination);
                        }

                        Logging.Error(
                            string.Format(Resources.CommandError, status.Command.CommandText, status.Command.ExitStatus,
                                status.Command.Error.Trim(), status.Command.Result.Trim()), ShowError);
                    }

                    return;
                }

                // Polls every 200 ms while no output is buffered, leaving on data, disconnect,
                // cancel or command end, and still checking the timeout on each pass.
                while (status.Stream.Length == 0L
                       && _client.SshClient.IsConnected
                       && !_canceltoken
                       && !status.CommandAsyncResult.IsCompleted)
                {
                    Logging.Debug("Waiting for Data...");
                    if (!CheckTimeOut())
                    {
                        CleanUp(status);
                        var exception = new SshException("TimedOut");
                        RaiseExceptionOccured(exception);
                        RaiseCompleted(new DownloadEventArgs(exception, 1));
                        return;
                    }

                    Thread.Sleep(200);
                }

                // A cancel is reported as Completed with exit code 0 and a Cancelled exception,
                // without ExceptionOccured. RaiseCompleted therefore does not treat it as success,
                // while DownloadBlocking returns the text read so far.
                if (_canceltoken)
                {
                    Logging.Debug("Cancelled: " + _canceltoken);
                    CleanUp(status);
                    RaiseCompleted(new DownloadEventArgs(new SshException("Cancelled"), 0));
                    return;
                }

                // Continues the chain with the same status and buffer.
                status.Stream.BeginRead(status.ByteArray, 0, status.ByteArray.Length, Callback, status);
            }
            catch (ObjectDisposedException ex)
            {
                // A disposed stream or client ends the run as exit code 0 after releasing
                // resources.
                Logging.Debug(ex);
                CleanUpAfterError(ar);
                RaiseCompleted(new DownloadEventArgs(0));
            }
            catch (Exception ex)
            {
                CleanUpAfterError(ar);
                RaiseExceptionOccured(ex);
                RaiseCompleted(new DownloadEventArgs(1));
            }
        }

        /// <summary>
        /// A failed read chain still releases its command, sinks and timer; the failure reported is
        /// the one that ended the chain.
        /// </summary>
        private void CleanUpAfterError(IAsyncResult ar)
        {
            try
            {
                if (ar.AsyncState is AsyncStatus status)
                {
                    CleanUp(status);
                }
            }
            catch (Exception)
            {
                // Already reported by the caller.
            }
        }

        public void Cancel()
        {
            // Only sets the flag; ReadFromStream checks it while waiting for data and just before
            // issuing the next read.
            _canceltoken = true;
        }

        /// <summary>
        /// Returns true while within the limit. With a 5-minute limit, 4:59 elapsed compares as -1
        /// and passes, and 5:01 compares as 1 and fails; exactly 5:00 still passes.
        /// </summary>
        private bool CheckTimeOut()
        {
            if (!_timeOut.HasValue)
            {
                return true;
            }

            TimeSpan timeSpan = DateTime.Now.Subtract(_startDateTime);
            Logging.Debug($"Timeout for {_source}: {timeSpan.CompareTo(_timeOut.Value)}");
            return timeSpan.CompareTo(_timeOut.Value) <= 0;
        }

        private void CleanUp(AsyncStatus status)
        {
            _dispatcherTimer.Stop();
            _stopwatch.Stop();
            try
            {
                // A command still running is cancelled first, so ending it does not wait for it;
                // a finished one is left as it is.
                status.Command.CancelAsync(false, 500);
                status.Command.EndExecute(status.CommandAsyncResult);
            }
            catch (OperationCanceledException)
            {
                // Cancelled above.
            }
            finally
            {
                // Disposed in finally, so command and sinks are released even when ending the
                // command throws something other than a cancellation; that exception still reaches
                // the caller.
                status.Command.Dispose();
                if (status.Writer != null)
                {
                    status.Writer.Close();
                    status.Writer.Dispose();
                }

                if (status.FileStream != null)
                {
                    status.FileStream.Close();
                    status.FileStream.Dispose();
                }

                if (status.StringWriter != null)
                {
                    status.StringWriter.Close();
                    status.StringWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Always reports exit code 1, whatever code the caller then passes to Completed.
        /// </summary>
        private void RaiseExceptionOccured(Exception exception)
        {
            var handler = ExceptionOccured;
            if (handler != null)
            {
                handler(this, new DownloadEventArgs(exception, 1));
            }
        }

        /// <summary>
        /// Sets the percentage to 100 on every completion, failed and cancelled ones included; only
        /// exit code 0 with no exception also sets DownloadedSize to FileSize and clears Speed.
        /// </summary>
        private void RaiseCompleted(DownloadEventArgs downloadEventArgs)
        {
            // Copying the delegate to a local keeps a handler removed on another thread between
            // the null check and the call from causing a null call.
            var handler = Completed;
            DownloadedPercentage = 100;
            if (downloadEventArgs.Exception == null && downloadEventArgs.ExitCode == 0)
            {
                DownloadedSize = FileSize;
                Speed = null;
            }

            if (handler != null)
            {
                handler(this, downloadEventArgs);
            }
        }

        private void RaiseProgressChanged(DownloadEventArgs downloadEventArgs)
        {
            var handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, downloadEventArgs);
            }
        }

        /// <summary>
        /// Exit code 0 with no exception means success; the single-argument form leaves Exception
        /// null.
        /// </summary>
        internal class DownloadEventArgs
        {
            public DownloadEventArgs(int exitcode)
            {
                ExitCode = exitcode;
            }

            public DownloadEventArgs(Exception exception, int exitcode)
            {
                Exception = exception;
                ExitCode = exitcode;
            }

            public Exception Exception { get; private set; }

            public int ExitCode { get; private set; }
        }

        /// <summary>
        /// Holds one run's state through the read chain. The first constructor sets the file sinks,
        /// the second only the StringWriter, and ReadFromStream and CleanUp act on whichever are
        /// non-null.
        /// </summary>
        public class AsyncStatus
        {
            public AsyncStatus(byte[] array, BinaryWriter writer, Stream stream, FileStream fileStream,
                SshCommand command, IAsyncResult commandAsyncResult)
            {
                ByteArray = array;
                Writer = writer;
                Stream = stream;
                FileStream = fileStream;
                Command = command;
                CommandAsyncResult = commandAsyncResult;
            }

            public AsyncStatus(byte[] array, StringWriter writer, Stream stream, SshCommand command,
                IAsyncResult commandAsyncResult)
            {
                ByteArray = array;
                StringWriter = writer;
                Stream = stream;
                Command = command;
                CommandAsyncResult = commandAsyncResult;
            }

            /// <summary>
            /// The buffer each BeginRead fills; Stream is the command's output stream that is read
            /// from.
            /// </summary>
            public byte[] ByteArray { get; set; }

            public FileStream FileStream { get; set; }

            public BinaryWriter Writer { get; set; }

            public Stream Stream { get; set; }

            public SshCommand Command { get; set; }

            public IAsyncResult CommandAsyncResult { get; set; }

            public StringWriter StringWriter { get; set; }
        }
    }
}
