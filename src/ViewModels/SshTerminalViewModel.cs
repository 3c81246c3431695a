using System;
using System.ComponentModel;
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
        private readonly byte[] _data = new byte[2048];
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
                // Reads IsConnected by reflection, using the property name carried by the event.
                if ((bool) typeof(SshConnection).GetProperty(e.PropertyName).GetValue(con))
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
        /// Each DataReceived event starts one read into the shared 2048-byte buffer. Overlapping
        /// events reuse that same buffer.
        /// </summary>
        private void StartAsyncRead(object sender, EventArgs e)
        {
            try
            {
                var myAsyncInfo = new MyAsyncInfo(_data, _shell);
                _shell.BeginRead(_data, 0, _data.Length, OnReadCompletion, myAsyncInfo);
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

                // Decodes with the connection's encoding. A multibyte character split across two
                // reads may decode wrongly.
                var line = Connection.SshClient.ConnectionInfo.Encoding.GetString(myAsyncInfo.ByteArray, 0, count);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                    new Action(() => Lines += Regex.Replace(line, @"\x1B\[\d*;?\d+m", "")));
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
