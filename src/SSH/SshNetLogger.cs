/*
 * Passes SSH.NET log messages into the program's debug log, for every level, but only while the
 * SshDebug setting is on.
 */
using System;
using Microsoft.Extensions.Logging;
using ReSI.Models;
using ReSI.Properties;

namespace ReSI.SSH;

public class SshNetLogger : ILogger {
	/// <summary>
	/// There is no scope support; callers get null to dispose.
	/// </summary>
	public IDisposable BeginScope<TState>( TState state ) { return null; }

	public bool IsEnabled( LogLevel logLevel ) { return Settings.Default.SshDebug; }

	public void Log<TState>( LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter ) {
		if ( !IsEnabled( logLevel ) ) { return; }

		Logging.Debug( "SSH.NET: " + formatter( state, exception ) );
	}
}
