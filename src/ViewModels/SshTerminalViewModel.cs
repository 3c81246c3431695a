using System;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    class SshTerminalViewModel : NotifyModel
    {
        private string _lines;
        private string _title;
        private ShellStream _shell;
        private const int Buffersize = 2048;
        private readonly object _readLock = new object();
        private Decoder _decoder;
        public SshConnection Connection { get; set; }

        public string Title
        {
            get => _title;
            set => Set(ref _title, value, root: true);
        }

        public string Lines
        {
            get => _lines;
            set => Set(ref _lines, value, root: false);
        }

        /// <summary>
        /// The shell is created now if the connection is already up. Otherwise it is created later,
        /// when IsConnected becomes true.
        /// </summary>
        public SshTerminalViewModel(SshConnection connection)
        {
            Lines = "";
            Connection = connection;
            Title = $"SSH: {connection.Username}@{connection.Address} ({connection.Port})";

            if (connection.IsConnected)
                Task.Factory.StartNew(() =>
                {
                    Logging.Debug("Waiting for shell");
                    try
                    {
                        // The shell is 80x24 characters (800x600 pixels) with a 1024-byte buffer.
                        _shell = Connection.SshClient.CreateShellStream("xterm", 80, 24, 800, 600, 1024);
                        _shell.DataReceived += StartAsyncRead;
                        Logging.Debug("Done");
                    }
                    catch (Exception e)
                    {
                        Logging.Error(e);
                    }
                });
            Connection.PropertyChanged += Connection_PropertyChanged;
        }

        /// <summary>
        /// Reconnecting creates a new shell stream. Disconnecting closes the stream and appends a
        /// notice to the terminal text.
        /// </summary>
        private void Connection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName != "IsConnected") return;
                var con = sender as SshConnection;
                if (null == con) return;
                if (con.IsConnected)
                    Task.Factory.StartNew(() =>
                    {
                        Logging.Debug("Waiting for Shell");
                        try
                        {
                            _shell = Connection.SshClient.CreateShellStream("xterm", 80, 24, 800, 600, 1024);
                            _shell.DataReceived += StartAsyncRead;
                            Logging.Debug("Done");
                        }
                        catch (Exception shellexception)
                        {
                            Logging.Error(shellexception);
                        }
                    });
                else
                {
                    _shell?.Close();
                    Application.Current?.Dispatcher.Invoke(DispatcherPriority.Background,
                        new Action(() => Lines += "\nDisconnected\n"));
                }
            }
            catch (Exception exp)
            {
                Logging.Debug(exp);
            }
        }

        /// <summary>
        /// A newline is appended so the remote shell runs the command.
        /// </summary>
        public void SendCommand(string command)
        {
            try
            {
                if (!Connection.IsConnected)
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                        new Action(() => Lines += "\nError: Not Connected\n"));
                    return;
                }

                Logging.Debug("Sending Command: " + command);
                if (_shell != null && _shell.CanWrite) _shell.Write(command + "\n");
            }
            catch (ObjectDisposedException e)
            {
                // A stream disposed by a disconnect is dropped, so later commands skip the write.
                Logging.Debug(e);
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                    new Action(() => Lines += "\nError: Not Connected\n"));
                _shell = null;
            }
            catch (Exception e)
            {
                Logging.Error(e);
            }
        }

        /// <summary>
        /// Each DataReceived event starts one read into a 2048-byte buffer of its own, so
        /// overlapping events do not write into each other's data.
        /// </summary>
        private void StartAsyncRead(object sender, EventArgs e)
        {
            try
            {
                var myAsyncInfo = new MyAsyncInfo(new byte[Buffersize], _shell);
                _shell.BeginRead(myAsyncInfo.ByteArray, 0, myAsyncInfo.ByteArray.Length, OnReadCompletion, myAsyncInfo);
            }
            catch (Exception exception)
            {
                Logging.Error(exception);
            }
        }

        private void OnReadCompletion(IAsyncResult ar)
        {
            try
            {
                var myAsyncInfo = (MyAsyncInfo) ar.AsyncState;
                var count = myAsyncInfo.Stream.EndRead(ar);

                // Decodes with the connection's encoding, one read after the other, so a multibyte
                // character split across two reads is kept whole.
                lock (_readLock)
                {
                    _decoder ??= Connection.SshClient.ConnectionInfo.Encoding.GetDecoder();
                    var chars = new char[_decoder.GetCharCount(myAsyncInfo.ByteArray, 0, count)];
                    _decoder.GetChars(myAsyncInfo.ByteArray, 0, count, chars, 0);
                    var line = new string(chars);

                    // Control sequences (colours, cursor moves, erasing) are not shown.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                        new Action(() => Lines += Regex.Replace(line, @"\x1B\[[0-?]*[ -/]*[@-~]", "")));
                }
            }
            catch (Exception e)
            {
                Logging.Error(e);
            }
        }

        /// <summary>
        /// The handler is unhooked before the stream is closed, so no read starts on a closed
        /// stream.
        /// </summary>
        internal void Close()
        {
            if (_shell != null)
            {       
                _shell.DataReceived -= StartAsyncRead;
                _shell.Close();
                _shell.Dispose();
            }
            Connection.PropertyChanged -= Connection_PropertyChanged;
            Connection = null;
        }
    }

    /// <summary>
    /// Carries the buffer and the stream through BeginRead to OnReadCompletion.
    /// </summary>
    public class MyAsyncInfo
    {
        public MyAsyncInfo(byte[] array, ShellStream stream)
        {
            ByteArray = array;
            Stream = stream;
        }

        public byte[] ByteArray { get; set; }
        public ShellStream Stream { get; set; }
    }
}
