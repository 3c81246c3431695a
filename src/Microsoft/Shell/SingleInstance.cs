using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Keeps one instance of the application per user: the first one holds a named mutex and
    /// listens on a named pipe; a later launch hands its command line to it over the pipe and ends.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex _mutex;
        private static string _channel;
        private static volatile bool _listening;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            _channel = uniqueName + ":" + Environment.UserName;
            _mutex = new Mutex(true, _channel, out var first);
            if (first)
            {
                _listening = true;
                new Thread(Listen) { IsBackground = true, Name = "SingleInstance" }.Start();
            }
            else
            {
                SignalFirstInstance(Environment.GetCommandLineArgs());
            }

            return first;
        }

        public static void Cleanup()
        {
            _listening = false;
            if (_mutex == null)
                return;

            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }

        private static void SignalFirstInstance(string[] args)
        {
            using (var pipe = new NamedPipeClientStream(".", _channel, PipeDirection.Out))
            {
                pipe.Connect(5000);
                var writer = new BinaryWriter(pipe);
                writer.Write(args.Length);
                foreach (var arg in args)
                {
                    writer.Write(arg);
                }

                writer.Flush();
            }
        }

        /// <summary>
        /// Each later launch's arguments (the executable first) reach the application on its own
        /// thread.
        /// </summary>
        private static void Listen()
        {
            while (_listening)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(_channel, PipeDirection.In))
                    {
                        pipe.WaitForConnection();
                        var reader = new BinaryReader(pipe);
                        var args = new List<string>();
                        for (var count = reader.ReadInt32(); count > 0; count--)
                        {
                            args.Add(reader.ReadString());
                        }

                        Application.Current?.Dispatcher.BeginInvoke(new Action(() => ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
                    }
                }
                catch (Exception ex)
                {
                    ReSI.Models.Logging.Debug("Single instance channel failed", ex);
                }
            }
        }
    }
}
