using System.Collections.Generic;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Implemented by the app so a second launch can hand its command-line args to the running
    /// instance.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Signals the external command line arguments.
        /// </summary>
        /// <param name="args">The args.</param>
        bool SignalExternalCommandLineArgs(IList<string> args);

    }
}
