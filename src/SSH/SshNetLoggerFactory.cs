/*
 * Hands SSH.NET a new SshNetLogger for every category and ignores added providers.
 */
using Microsoft.Extensions.Logging;

namespace ReSI.SSH;

public class SshNetLoggerFactory : ILoggerFactory {
	public void AddProvider( ILoggerProvider provider ) { }

	public ILogger CreateLogger( string categoryName ) { return new SshNetLogger(); }

	public void Dispose() { }
}
