/*
 * Runs netsh elevated and hidden, blocks until it exits, and returns its exit code, logging the
 * command and the result.
 */
using System.Diagnostics;
using ReSI.Models;

namespace ReSI.SSH;

internal class SshNetSh {
	public static int Run( string args ) {
		// "runas" only takes effect with UseShellExecute; args go through verbatim, so callers
		// quote names themselves.
		var startInfo = new ProcessStartInfo( "netsh", args ) {
			Verb = "runas",
			UseShellExecute = true,
			CreateNoWindow = true,
			WindowStyle = ProcessWindowStyle.Hidden
		};

		Logging.Info( "Running '{0}' '{1}'", startInfo.FileName, startInfo.Arguments );
		var p = new Process { StartInfo = startInfo };
		p.Start();
		p.WaitForExit();

		Logging.Info( "ExitCode of '{0}' '{1}': {2}", startInfo.FileName, startInfo.Arguments, p.ExitCode );
		return p.ExitCode;
	}
}
