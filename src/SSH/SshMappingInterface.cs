using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using ReSI.Models;
using ReSI.Properties;
using ReSI.ViewModels;

namespace ReSI.SSH;

/// <summary>
///     Because SSH.NET does support neither binding to an interface nor to a specific IP address.
///     Therefore we have to bind it ourself somehow, by setting up some unicast address with netsh
///     and set subnet to 255.255.255.255.
/// </summary>
internal class SshMappingInterface {
	/// <summary>
	/// Addresses added by SetUnicastAddress in this process, shared by all callers; only
	/// SetUnicastAddress adds entries.
	/// </summary>
	private static readonly List<string> SetAddresses = new();


	public static bool AnyAddressSet => SetAddresses.Any();

	/// <summary>
	///     Sets up a new IP Address for given binding interface and adds it to the list
	/// </summary>
	/// <param name="address"></param>
	public static void SetUnicastAddress( string address ) {
		// IPAddress.Parse throws on text that is no address at all; any IPv6 address is rejected
		// here, since the netsh command below takes a dotted IPv4 mask.
		if ( IPAddress.Parse( address ).AddressFamily != AddressFamily.InterNetwork ) {
			Logging.Error( "Sry! IPv4 Only :/", true );
			return;
		}

		// An address the adapter already reports is left alone and is not recorded, so Cleanup
		// will not delete it later.
		if ( AddressExists( address ) ) {
			Logging.Info( "Nothing to ADD. IP {0} does already exist on {1}.", address, GetMappingInterface()
			                .Name );
			return;
		}

		// With a routable IPv4 address present, "add" appends another one; otherwise "set ...
		// static" puts the adapter on a static configuration with this address, e.g. an adapter
		// holding only a 169.254 address.
		var add = HasUnicastAddresses();
		var mapinterface = GetMappingInterface();
		var netShId = GetMappingInterfaceNetShId();

		var exitCode = SshNetSh.Run(
		                            $"interface ip {( add ? "add" : "set" )} address \"{( netShId != null ? netShId : mapinterface.Name )}\" {( add ? "" : "static" )} {address} 255.255.255.255" );

		if ( exitCode != 0 ) {
			Logging.Error( $"Unable to SET IP {address} on {mapinterface.Name} ('{netShId}') (ExitCode: {exitCode})", true );
			return;
		}

		// Recorded only after netsh exits with 0, so a failed add is never cleaned up.
		SetAddresses.Add( address );

		// We ran into the problem, that it takes some moments before the address is ready for use.
		var retries = 0;
		var usable = false;
		while ( !usable && retries < 20 ) {
			if ( AddressUsable( address ) ) { usable = true; } else {
				retries++;
				Thread.Sleep( 500 );
			}
		}
	}

	public static void RemoveUnicastAddress( string address ) {
		var mapinterface = GetMappingInterface();
		// Checks the adapter's live addresses, not SetAddresses, so an address that is already
		// gone is skipped with an info log.
		if ( !AddressExists( address ) ) {
			Logging.Info( "Nothing to DELETE. IP does not exist on {0}.", mapinterface.Name );
			return;
		}

		var netShId = GetMappingInterfaceNetShId();
		var exitCode = SshNetSh.Run( $"interface ip delete address \"{( netShId != null ? netShId : mapinterface.Name )}\" addr={address}" );
		if ( exitCode != 0 ) {
			Logging.Error( $"Unable to DELETE IP {address} on {mapinterface.Name} ({netShId}) (ExitCode: {exitCode})", true );
		}
	}

	public static List<NetworkInterface> GetNetworkInterfaces() {
		// Adapters of every other type are dropped, so GetLoopbackInterface only finds a loopback
		// adapter that reports itself as Ethernet.
		return NetworkInterface.GetAllNetworkInterfaces()
		                       .ToList()
		                       .Where( i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet )
		                       .ToList();
	}

	public static List<string> GetNetworkInterfacesDescription() {
		return GetNetworkInterfaces().Select( n => n.Description ).ToList();
	}

	public static NetworkInterface GetMappingInterface() {
		// Returns null when no Ethernet adapter's description equals the setting; the methods here
		// that dereference it require a match.
		return GetNetworkInterfaces().FirstOrDefault( i => i.Description == Settings.Default.MappingInterface );
	}

	public static string GetMappingInterfaceNetShId() {
		// Win32_NetworkAdapter's NetConnectionID is the connection name that NetworkInterface.Name
		// shows, which joins the two views; InterfaceIndex is what netsh takes as an identifier.
		const string q = "SELECT * FROM Win32_NetworkAdapter";
		using var searcher = new ManagementObjectSearcher { Query = new ObjectQuery( q ) };
		using var query = searcher.Get();
		var objects = query.Cast<ManagementObject>();
		var ifaces = objects.Select( o => new MappingInterface {
			                     Id = (uint)o["InterfaceIndex"],
			                     NetConnectionID = (string)o["NetConnectionID"]
		                     } )
		                    .ToList();

		var mapinterface = GetMappingInterface();
		var netsh = ifaces.FirstOrDefault( i => i.NetConnectionID == mapinterface.Name );

		// Null when no WMI adapter carries that connection name; callers then pass the adapter
		// name to netsh instead.
		return netsh != null ? netsh.Id.ToString() : null;
	}

	public static string GetMappingInterfaceDescription() {
		var iface = GetMappingInterface();
		if ( iface != null ) { return iface.Description; }

		// Falls back to a loopback adapter's description, or null when neither is found.
		return GetLoopbackInterface()?.Description;
	}

	public static NetworkInterface GetLoopbackInterface() {
		// A case-insensitive substring match on the description; the first hit wins.
		var loopback = GetNetworkInterfacesDescription().FirstOrDefault(
		                                                                i => i.ToLowerInvariant()
		                                                                      .Contains( "loopback" ) );

		if ( string.IsNullOrEmpty( loopback ) ) { return null; }

		return GetNetworkInterfaces().FirstOrDefault( i => i.Description == loopback );
	}

	/// <summary>
	///     Just throw away all set up IP addresses for one could remain on failures
	/// </summary>
	public static void Cleanup() {
		Logging.Debug( "Cleanup SshMappingInterface" );
		// RemoveUnicastAddress does not change SetAddresses, so the loop can enumerate it
		// directly; addresses already removed are just logged.
		foreach ( var ip in SetAddresses ) { RemoveUnicastAddress( ip ); }
	}


	public static bool InstallDriver() {
		try {
			// "runas" needs UseShellExecute and asks for elevation; the call blocks until the
			// child exits, and only exit code 0 counts as success.
			var startInfo = new ProcessStartInfo( Assembly.GetExecutingAssembly().Location, "/install-loopback" ) { Verb = "runas", UseShellExecute = true };
			Logging.Info( "Running '{0}' '{1}'", startInfo.FileName, startInfo.Arguments );
			var p = new Process { StartInfo = startInfo };
			p.Start();
			p.WaitForExit();

			if ( p.ExitCode == 0 ) {
				// Update interfaces
				if ( Application.Current.MainWindow.DataContext is MainWindowViewModel viewModel ) {
					Logging.Info( "Refreshing Mapping Interfaces" );
					viewModel.Interfaces = GetNetworkInterfacesDescription();
					viewModel.MappingInterface = GetLoopbackInterface()?.Description;
				}

				return true;
			}

			Logging.Error( $"Install Loopback Driver failed with Exitcode {p.ExitCode}", false, false );
			return false;
		} catch ( Exception ex ) { Logging.Error( ex, false, false ); }

		// Reached after any exception, such as the one Process.Start throws when the elevation
		// prompt is declined.
		return false;
	}

	/// <summary>
	///     One has to bind to the address to know if it's "READY".
	/// </summary>
	private static bool AddressUsable( string address ) {
		try {
			// Binding and listening on a fixed port only succeed once the OS accepts the address
			// as local; ReuseAddress lets repeated probes bind that port again.
			var endPoint = new IPEndPoint( IPAddress.Parse( address ), 11111 );
			using ( var s = new Socket( endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp ) ) {
				s.Blocking = true;
				s.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true );
				s.Bind( endPoint );
				s.Listen( 1 );
				s.Close();
			}

			return true;
		} catch ( Exception ex ) {
			Logging.Debug( ex );
			return false;
		}
	}

	private static bool AddressExists( string address ) {
		var mapinterface = GetMappingInterface();
		var unicastAddresses = mapinterface.GetIPProperties().UnicastAddresses;
		// The text form must match exactly what the adapter's address prints as.
		return unicastAddresses.Any( ua => ua.Address.ToString() == address );
	}

	/// <summary>
	///     Checks whether the mapping interface has an IPv4 address outside of 169.x.x.x
	/// </summary>
	private static bool HasUnicastAddresses() {
		var mapinterface = GetMappingInterface();
		var unicast = mapinterface.GetIPProperties().UnicastAddresses;
		// The "169." prefix excludes link-local 169.254.x.x addresses, along with any other
		// address starting 169.
		return unicast.Any( ip => ip.Address.AddressFamily == AddressFamily.InterNetwork &&
		                          !ip.Address.ToString()
		                             .StartsWith( "169." ) );
	}

	/// <summary>
	/// Pairs a WMI InterfaceIndex with its connection name; GetMappingInterfaceNetShId never fills
	/// NetworkInterface.
	/// </summary>
	internal class MappingInterface {
		public NetworkInterface NetworkInterface { get; set; }
		public uint Id { get; set; }
		public string NetConnectionID { get; set; }
	}
}
