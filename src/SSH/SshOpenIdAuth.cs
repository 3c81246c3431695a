/*
 * Runs an OpenID Connect authorization-code login with PKCE in the system browser and returns the
 * ID token as a password. StartAuth reads the provider's discovery document, stores a pending
 * state under the caller's id, opens the browser and blocks for up to five minutes.
 * InstallCallbackUri registers the resi-oidc URL scheme so that the browser's redirect launches
 * this program with the URL as an argument. HandleCallback matches that URL's state to the pending
 * entry, trades the code for a token, and wakes StartAuth through the entry's callback. The locked
 * static Callbacks dictionary is the only link between the two sides.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ReSI.Models;

namespace ReSI.SSH;

[Localizable( false )]
internal static class SshOpenIdAuth {
	/// <summary>
	/// Sent as redirect_uri in both the authorization and the token request; the scheme must match
	/// the registry key below.
	/// </summary>
	public const string CallbackUri = "resi-oidc://oidc-callback/";
	private static readonly char[] Padding = { '=' };

	/// <summary>
	/// Pending logins, keyed by the id that travels as the OAuth state parameter.
	/// </summary>
	private static readonly Dictionary<string, SshOpenIdAuthState> Callbacks = new();

	public static void InstallCallbackUri() {
		try {
			// Under HKCU\Software\Classes, the scheme is registered for the current user without
			// elevation.
			using ( var key = Registry.CurrentUser.OpenSubKey( "Software\\Classes", true ) ) {
				if ( key == null ) { throw new Exception( "Unable to open Registry" ); }

				using var cb = key.CreateSubKey( "resi-oidc" );
				if ( cb == null ) { throw new Exception( "Unable to create registry key for OIDC registration" ); }

				// An empty "URL Protocol" value marks the key as a URL scheme; the shell replaces
				// %1 in the command with the full callback URL.
				cb.SetValue( "", "URL:resi-oidc" );
				cb.SetValue( "URL Protocol", "" );
				using var command = cb.CreateSubKey( @"shell\open\command" );
				if ( command == null ) { throw new Exception( "Unable to create registry key for OIDC command" ); }

				command.SetValue( "", "\"" + Assembly.GetEntryAssembly()?.Location + "\" \"%1\"" );
				Logging.Info( "Installed OIDC Callback URI: " + cb.Name );
			}
		} catch ( Exception ex ) { Logging.Error( ex, true ); }
	}

	public static void RemoveCallbackUri() {
		using ( var key = Registry.CurrentUser.OpenSubKey( "Software\\Classes", true ) ) {
			// With false as the second argument, a missing key raises no error; a null key skips
			// the deletion.
			key?.DeleteSubKeyTree( "resi-oidc", false );
			Logging.Info( "Removed OIDC Callback URI: " + key?.Name );
		}
	}

	public static string StartAuth( string id, Role role ) {
		// Set once the stored callback runs, from HandleCallback or CancelCallback.
		var authWaitHandle = new AutoResetEvent( false );
		var password = string.Empty;
		SshOpenIdAuthState state = null;

		try {
			using ( var client = new WebClient() ) {
				var webconfig = client.DownloadString( role.OidcAuthEndpoint + "/.well-known/openid-configuration" );
				Logging.Debug( "OIDC JSON Config: {0}", webconfig );
				var authUrl = (string)JObject.Parse( webconfig )[ "authorization_endpoint" ];
				if ( !UriIsValid( authUrl ) ) { throw new Exception( "Authorization Endpoint URL invalid: " + authUrl ); }

				var tokenUrl = (string)JObject.Parse( webconfig )[ "token_endpoint" ];
				if ( !UriIsValid( tokenUrl ) ) { throw new Exception( "Token Endpoint URL Invalid: " + tokenUrl ); }

				var secureRandom = RandomNumberGenerator.Create();
				// 32 bytes encode to 44 base64 characters; with the single "=" trimmed, the
				// verifier has 43 characters, the shortest length PKCE allows.
				var randomBytes = new byte[ 32 ];
				secureRandom.GetBytes( randomBytes );
				var codeVerifier = UrlSafeBase64( randomBytes );
				using ( var sha256 = SHA256.Create() ) {
					var codeChallenge = UrlSafeBase64( sha256.ComputeHash( Encoding.Default.GetBytes( codeVerifier ) ) );
					// The state parameter carries id and comes back in the callback URL to find
					// this entry; prompt=login asks the provider to authenticate again.
					authUrl += "?client_id=" + role.OidcClientId +
					           $"&redirect_uri={CallbackUri}" +
					           "&scope=openid%20profile&state=" + id +
					           "&response_type=code" +
					           "&prompt=login" +
					           "&code_challenge_method=S256" +
					           "&code_challenge=" + codeChallenge;
					Logging.Debug( "OIDC Auth-URL: " + authUrl );
					Logging.Debug( "OIDC Token-URL: " + tokenUrl );

					// The assignment runs before Add, so on a duplicate id Add throws while state
					// already points to the new unstored object, and the finally leaves the
					// existing entry in place.
					lock ( Callbacks ) {
						Callbacks.Add( id,
						               state = new SshOpenIdAuthState {
			                               Role = role, CodeVerifier = codeVerifier, TokenUrl = new Uri( tokenUrl ),
			                               Callback = s => {
				                               password = s;
				                               authWaitHandle.Set();
			                               }
		                               } );
					}

					Process.Start( new ProcessStartInfo {
			                       FileName = authUrl, UseShellExecute = true
		                       } );

					// A timeout throws, is logged below, and the method returns the empty string.
					if ( !authWaitHandle.WaitOne( TimeSpan.FromMinutes( 5 ) ) ) { throw new TimeoutException( "Timeout waiting for OIDC Authentication" ); }
				}
			}
		} catch ( Exception ex ) { Logging.Error( ex, true ); } finally {
			// Always removes this login's entry so a late callback for it is rejected; another
			// login pending under the same id keeps its entry.
			lock ( Callbacks ) {
				if ( Callbacks.TryGetValue( id, out var pending ) && pending == state ) { Callbacks.Remove( id ); }
			}
		}

		// The ID token on success; empty after an error, a timeout or a failed exchange; null
		// after CancelCallback.
		return password;
	}

	public static void HandleCallback( string args ) {
		Logging.Info( "Received OIDC Callback: " + args );

		try {
			// The whole exchange, HTTP request included, runs under the lock, so any registration
			// or other callback waits for it.
			lock ( Callbacks ) {
				var uri = new Uri( args );
				var code = HttpUtility.ParseQueryString( uri.Query ).Get( "code" );
				var id = HttpUtility.ParseQueryString( uri.Query ).Get( "state" );
				// A missing code or state is logged without calling back, so StartAuth keeps
				// waiting until its timeout.
				if ( string.IsNullOrEmpty( id ) || string.IsNullOrEmpty( code ) ) { throw new Exception( "OIDC or Code empty: " + args ); }

				if ( !Callbacks.ContainsKey( id ) ) { throw new Exception( "Could not find OIDC Callback for ID: " + id ); }

				var callback = Callbacks[ id ];
				var password = string.Empty;
				// The finally calls back even when the request throws, so StartAuth wakes with an
				// empty string, and the exception still reaches the handlers below.
				try {
					// The verifier is already base64url and needs no encoding; redirect_uri must
					// equal the one sent in the authorization request.
					var payload = $"grant_type=authorization_code&code={HttpUtility.UrlEncode( code )}" + "&code_verifier=" +
					              callback.CodeVerifier + "&client_id=" + callback.Role.OidcClientId +
					              $"&redirect_uri={CallbackUri}";
					Logging.Debug( "OIDC Token Request: " + callback.TokenUrl );

					using ( var wc = new WebClient() ) {
						wc.Headers[ HttpRequestHeader.ContentType ] = "application/x-www-form-urlencoded";
						var response = wc.UploadString( callback.TokenUrl, "POST", payload );
						Logging.Debug( "OIDC Token Response received" );
						// The id_token field, not the access token, becomes the password; a
						// missing field casts to null.
						password = (string)JObject.Parse( response )[ "id_token" ];
						Logging.Debug( "Received OIDC Token" );
					}
				} finally { callback.Callback( password ); }
			}
		} catch ( WebException ex ) {
			Logging.Error( ex, false );
			// Failures with no response, e.g. no connection, have no body to read.
			if ( ex.Response == null ) { return; }

			using ( var reader = new StreamReader( ex.Response.GetResponseStream() ) ) {
				var content = reader.ReadToEnd();
				if ( !string.IsNullOrEmpty( content ) ) {
					Logging.Debug( content );
					try {
						// The error_description field of an OAuth error body is logged as its own
						// error.
						var msg = (string)JObject.Parse( content )[ "error_description" ];
						if ( !string.IsNullOrEmpty( msg ) ) { Logging.Error( msg, true ); }
					} catch ( Newtonsoft.Json.JsonReaderException ) {
						// A body that is no JSON, such as an error page, has no description to show.
					}
				}
			}
		} catch ( Exception ex ) { Logging.Error( ex, false ); }
	}

	public static void CancelCallback( string id ) {
		lock ( Callbacks ) {
			// The id must be pending, or the indexer throws KeyNotFoundException; a null result
			// wakes StartAuth, which then returns null.
			Callbacks[ id ].Callback( null );
			Callbacks.Remove( id );
		}
	}

	/// <summary>
	/// Converts to base64url without padding; e.g. "ab+/" becomes "ab-_", and a trailing "=" is
	/// removed.
	/// </summary>
	private static string UrlSafeBase64( byte[] data ) { return Convert.ToBase64String( data ).TrimEnd( Padding ).Replace( '+', '-' ).Replace( '/', '_' ); }

	/// <summary>
	/// Rejects null, empty and relative URIs.
	/// </summary>
	private static bool UriIsValid( string uri ) { return !string.IsNullOrEmpty( uri ) && Uri.TryCreate( uri, UriKind.Absolute, out _ ); }
}

/// <summary>
/// One pending login: the role supplies the client id, the verifier and token URL serve the code
/// exchange, and the callback returns the token.
/// </summary>
internal class SshOpenIdAuthState {
	public Role Role { get; set; }
	public Action<string> Callback { get; set; }
	public Uri TokenUrl { get; set; }
	public string CodeVerifier { get; set; }
}
