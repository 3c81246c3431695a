using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ReSI
{
    /// <summary>
    /// Gives the windowed program a console for the output of command line options.
    /// </summary>
    internal static class ConsoleManager
    {
        public static void Show()
        {
            if (GetConsoleWindow() != IntPtr.Zero)
                return;

            AllocConsole();
            // The streams are opened again, so output written before reaches the new console.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            Console.SetIn(new StreamReader(Console.OpenStandardInput()));
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
    }
}
