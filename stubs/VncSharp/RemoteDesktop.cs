// Stand-in for the VncSharp viewer control, written from the program's callers. A viewer is a
// renderer, so this plain control only opens the connection to the VNC port, goes through the
// server's RFB handshake (security type "None"), raises its events and sends the special keys; it
// draws no picture.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace VncSharp
{
    public enum SpecialKeys
    {
        Ctrl,
        Alt,
        CtrlAltDel,
        CtrlEsc
    }

    public class ConnectEventArgs : EventArgs
    {
        public ConnectEventArgs(int width, int height)
        {
            DesktopWidth = width;
            DesktopHeight = height;
        }

        public int DesktopWidth { get; }

        public int DesktopHeight { get; }
    }

    public delegate void ConnectCompleteHandler(object sender, ConnectEventArgs e);

    public class RemoteDesktop : Control, IDisposable
    {
        private const uint KeyCtrl = 0xffe3;
        private const uint KeyAlt = 0xffe9;
        private const uint KeyDelete = 0xffff;
        private const uint KeyEscape = 0xff1b;

        private TcpClient _client;
        private Stream _stream;
        private bool _viewOnly;

        public event ConnectCompleteHandler ConnectComplete;

        public event EventHandler ConnectionLost;

        public int VncPort { get; set; } = 5900;

        public bool IsConnected => _client != null && _client.Connected;

        public void Connect(string host, bool viewOnly, bool scaled)
        {
            _viewOnly = viewOnly;
            _client = new TcpClient(host, VncPort);
            _stream = _client.GetStream();

            var serverVersion = Encoding.ASCII.GetString(Read(12));
            var minor = serverVersion.StartsWith("RFB 003.00") ? serverVersion[10] - '0' : 8;
            minor = minor >= 8 ? 8 : minor >= 7 ? 7 : 3;
            Write(Encoding.ASCII.GetBytes($"RFB 003.00{minor}\n"));

            if (minor == 3)
            {
                if (ReadUInt32() != 1)
                {
                    throw new VncProtocolException("The server asks for an authentication this viewer does not support.");
                }
            }
            else
            {
                var types = Read(Read(1)[0]);
                if (types.Length == 0)
                {
                    throw new VncProtocolException(Encoding.UTF8.GetString(Read((int)ReadUInt32())));
                }

                if (Array.IndexOf(types, (byte)1) < 0)
                {
                    throw new VncProtocolException("The server asks for an authentication this viewer does not support.");
                }

                Write(new byte[] { 1 });
                if (minor == 8 && ReadUInt32() != 0)
                {
                    throw new VncProtocolException("The server refused the connection.");
                }
            }

            // ClientInit (shared session), then ServerInit: size, pixel format and desktop name (read
            // past).
            Write(new byte[] { 1 });
            var size = Read(4);
            Read(16);
            Read((int)ReadUInt32());

            var stream = _stream;
            new Thread(() => Watch(stream)) { IsBackground = true, Name = "VNC " + host + ":" + VncPort }.Start();
            ConnectComplete?.Invoke(this, new ConnectEventArgs(size[0] << 8 | size[1], size[2] << 8 | size[3]));
        }

        public void Disconnect()
        {
            var client = _client;
            _client = null;
            client?.Close();
        }

        public void Dispose()
        {
            Disconnect();
        }

        public void SetInputMode(bool viewOnly)
        {
            _viewOnly = viewOnly;
        }

        /// <summary>
        /// This viewer draws no picture, so there is nothing to scale.
        /// </summary>
        public void SetScalingMode(bool scaled)
        {
        }

        /// <summary>
        /// Ctrl and Alt are pressed or, with release set, let go; the combinations are pressed and
        /// let go at once.
        /// </summary>
        public void SendSpecialKeys(SpecialKeys keys, bool release)
        {
            if (_viewOnly || !IsConnected)
            {
                return;
            }

            switch (keys)
            {
                case SpecialKeys.Ctrl:
                    SendKey(KeyCtrl, !release);
                    break;
                case SpecialKeys.Alt:
                    SendKey(KeyAlt, !release);
                    break;
                case SpecialKeys.CtrlAltDel:
                    SendCombination(KeyCtrl, KeyAlt, KeyDelete);
                    break;
                case SpecialKeys.CtrlEsc:
                    SendCombination(KeyCtrl, KeyEscape);
                    break;
            }
        }

        private void SendCombination(params uint[] keys)
        {
            foreach (var key in keys)
            {
                SendKey(key, true);
            }

            for (var i = keys.Length - 1; i >= 0; i--)
            {
                SendKey(keys[i], false);
            }
        }

        private void SendKey(uint keysym, bool down)
        {
            Write(new byte[] { 4, (byte)(down ? 1 : 0), 0, 0, (byte)(keysym >> 24), (byte)(keysym >> 16), (byte)(keysym >> 8), (byte)keysym });
        }

        /// <summary>
        /// Reads what the server sends until the connection ends; an end that Disconnect did not
        /// cause raises ConnectionLost.
        /// </summary>
        private void Watch(Stream stream)
        {
            var buffer = new byte[4096];
            try
            {
                while (stream.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (Exception)
            {
                // The end is reported below.
            }

            if (_stream == stream && _client != null)
            {
                Dispatcher.BeginInvoke(new Action(() => ConnectionLost?.Invoke(this, EventArgs.Empty)));
            }
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = _stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new VncProtocolException("The server closed the connection.");
                }

                offset += read;
            }

            return buffer;
        }

        private uint ReadUInt32()
        {
            var b = Read(4);
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        private void Write(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }
    }

    public class VncProtocolException : Exception
    {
        public VncProtocolException(string message) : base(message)
        {
        }
    }
}
