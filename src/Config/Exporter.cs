/*
 * Writes one rendezvous connection's settings to an XML file under an "fbzconf" root. Export first
 * raises PasswordNeeded to get a passphrase and stops if a handler cancels. It then writes a
 * "fuser" block from the operator role, or from the maintainer role when there is no operator, and
 * builds either the operator part or the maintainer part. The private key and every host key are
 * encrypted with that passphrase. Export sets _secret and _knownHostsFile before the part builders
 * and GetHostKey read them, so those helpers rely on Export running first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using ReSI.Configurators;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.SSH;

namespace ReSI.Config;

internal class Exporter : IDisposable
{
	public delegate void PasswordNeededEventHandler(object sender, PasswordNeededEventArgs e);

	/// <summary>
	/// Arguments returned from the last PasswordNeeded raise; GetHostKey reads its Passphrase, so
	/// it is replaced on each Export call.
	/// </summary>
	private PasswordNeededEventArgs _secret;

	/// <summary>
	/// Known-hosts source for the current export, searched by GetHostKey for each host key it
	/// writes.
	/// </summary>
	private SshKnownHostsFile _knownHostsFile;

	/// <summary>
	/// Handlers run synchronously and either fill in Passphrase or set Cancel on the shared
	/// arguments.
	/// </summary>
	public event PasswordNeededEventHandler PasswordNeeded;

	public void Dispose()
	{
	}

	/// <summary>
	/// Returns false only when the password prompt is cancelled, and true once the document has
	/// been saved.
	/// </summary>
	public bool Export(string filename, RendezvousConnection rendezvousConnection, SshKnownHostsFile sshKnownHostsFile)
	{
		Logging.Debug("Exporting Config to : " + filename);
		// Operator wins over Maintainer, and the same test below decides which part is written.
		Role role = rendezvousConnection.Operator ?? rendezvousConnection.Maintainer;
		_knownHostsFile = sshKnownHostsFile;
		// Must run before any element is encrypted, because GetHostKey and the key encryption read
		// _secret.Passphrase.
		_secret = RaisePasswordNeeded();
		if (_secret.Cancel)
		{
			Logging.Debug("Cancelled Export");
			return false;
		}
		XmlDocument xmlDocument = new XmlDocument();
		XmlDeclaration declaration = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
		xmlDocument.AppendChild(declaration);
		XmlElement rootElement = xmlDocument.CreateElement("fbzconf");
		// This version is the same one passed to every Encrypt call in this class.
		rootElement.SetAttribute("version", XmlConfigurator.LatestConfigVersion.ToString());
		xmlDocument.AppendChild(rootElement);
		XmlElement fuserElement = xmlDocument.CreateElement("fuser");
		rootElement.AppendChild(fuserElement);
		XmlElement nameElement = xmlDocument.CreateElement("name");
		nameElement.InnerText = role.Name;
		fuserElement.AppendChild(nameElement);
		XmlElement loginnameElement = xmlDocument.CreateElement("loginname");
		loginnameElement.InnerText = role.Loginname;
		fuserElement.AppendChild(loginnameElement);
		SshPrivateKey privateKey = role.PrivateKey;
		// A missing key, or one with no clear text, leaves out the sshkey element entirely.
		if (privateKey != null && !string.IsNullOrEmpty(privateKey.ClearKey))
		{
			XmlElement sshkeyElement = xmlDocument.CreateElement("sshkey");
			sshkeyElement.InnerText = ConfigCrypto.Encrypt(privateKey.ClearKey, _secret.Passphrase, XmlConfigurator.LatestConfigVersion);
			fuserElement.AppendChild(sshkeyElement);
		}
		if (role.IsLdap)
		{
			XmlElement ldapElement = xmlDocument.CreateElement("ldap");
			// Only reached when IsLdap is true, so this always writes the Boolean's true text.
			ldapElement.InnerText = role.IsLdap.ToString();
			fuserElement.AppendChild(ldapElement);
		}
		// The endpoint and client ID are written only for OIDC roles.
		if (role.IsOidc)
		{
			XmlElement oidcAuthEndpointElement = xmlDocument.CreateElement("oidcauthendpoint");
			oidcAuthEndpointElement.InnerText = role.OidcAuthEndpoint;
			fuserElement.AppendChild(oidcAuthEndpointElement);
			XmlElement oidcClientIdElement = xmlDocument.CreateElement("oidcclientid");
			oidcClientIdElement.InnerText = role.OidcClientId;
			fuserElement.AppendChild(oidcClientIdElement);
		}
		if (rendezvousConnection.Operator != null)
		{
			CreateOperatorPart(rootElement, xmlDocument, rendezvousConnection);
		}
		else
		{
			CreateMaintainerPart(rootElement, xmlDocument, rendezvousConnection);
		}
		xmlDocument.Save(filename);
		return true;
	}

	/// <summary>
	/// Writes one servicebox per SSH connection, and each one carries the rendezvous connection's
	/// name, so all of them share that name.
	/// </summary>
	private void CreateOperatorPart(XmlElement rootNode, XmlDocument doc, RendezvousConnection rendezvousConnection)
	{
		XmlElement serviceboxesElement = doc.CreateElement("serviceboxes");
		rootNode.AppendChild(serviceboxesElement);
		foreach (SshConnection sshConnection in rendezvousConnection.SshConnections)
		{
			XmlElement serviceboxElement = doc.CreateElement("servicebox");
			serviceboxesElement.AppendChild(serviceboxElement);
			XmlElement nameElement = doc.CreateElement("name");
			nameElement.InnerText = rendezvousConnection.Name;
			serviceboxElement.AppendChild(nameElement);
			XmlElement addrElement = doc.CreateElement("addr");
			addrElement.InnerText = sshConnection.Address;
			serviceboxElement.AppendChild(addrElement);
			string hostKey = GetHostKey(sshConnection.Address, sshConnection.Port);
			if (!string.IsNullOrEmpty(hostKey))
			{
				XmlElement hostkeyElement = doc.CreateElement("hostkey");
				hostkeyElement.InnerText = hostKey;
				serviceboxElement.AppendChild(hostkeyElement);
			}
			// The default port is left out, and GetHostKey uses the same default-port rule to
			// build its lookup name.
			if (sshConnection.Port != SshConnection.DefaultPort)
			{
				XmlElement sshportElement = doc.CreateElement("sshport");
				sshportElement.InnerText = sshConnection.Port.ToString(CultureInfo.InvariantCulture);
				serviceboxElement.AppendChild(sshportElement);
			}
		}
	}

	/// <summary>
	/// Writes one fbz element for the connection's CenterID holding the forwardings of every SSH
	/// connection. It gathers their commands and the no-shell-parsing flag on the way and writes
	/// those after the loop.
	/// </summary>
	private void CreateMaintainerPart(XmlElement rootNode, XmlDocument doc, RendezvousConnection rendezvousConnection)
	{
		XmlElement fbzsElement = doc.CreateElement("fbzs");
		rootNode.AppendChild(fbzsElement);
		XmlElement fbzElement = doc.CreateElement("fbz");
		fbzElement.SetAttribute("id", rendezvousConnection.CenterID);
		fbzsElement.AppendChild(fbzElement);
		XmlElement nameElement = doc.CreateElement("name");
		nameElement.InnerText = rendezvousConnection.Name;
		fbzElement.AppendChild(nameElement);
		List<Command> commands = new List<Command>();
		bool noShellParsing = false;
		foreach (SshConnection sshConnection in rendezvousConnection.SshConnections)
		{
			// Reset for each SSH connection, so the same CenterID under two connections gives two
			// forwarding elements. For IDs A, A, B in one connection, only the first A and then B
			// are written.
			List<string> writtenCenterIds = new List<string>();
			foreach (SshForwarding sshForwarding in sshConnection.Forwardings)
			{
				if (writtenCenterIds.Contains(sshForwarding.CenterID))
				{
					continue;
				}
				XmlElement forwardingElement = doc.CreateElement("forwarding");
				forwardingElement.SetAttribute("id", sshForwarding.CenterID);
				fbzElement.AppendChild(forwardingElement);
				XmlElement portElement = doc.CreateElement("port");
				portElement.InnerText = sshForwarding.RemotePort.ToString(CultureInfo.InvariantCulture);
				forwardingElement.AppendChild(portElement);
				XmlElement addrElement = doc.CreateElement("addr");
				addrElement.InnerText = sshConnection.Address;
				forwardingElement.AppendChild(addrElement);
				XmlElement forwardingNameElement = doc.CreateElement("name");
				// Name and description go into CDATA so free text need not be escaped as markup. A
				// SOCKS forwarding is named after its port on import, so the name it was expanded
				// from is written.
				string portSuffix = " - " + sshForwarding.TargetPort.ToString(CultureInfo.InvariantCulture);
				// With TargetPort 1080, a SOCKS name "Proxy - 1080" is written as "Proxy".
				// Non-SOCKS names, and names without that suffix, are written whole.
				forwardingNameElement.AppendChild(doc.CreateCDataSection(sshForwarding.IsSocks && sshForwarding.FuserName.EndsWith(portSuffix) ? sshForwarding.FuserName.Substring(0, sshForwarding.FuserName.Length - portSuffix.Length) : sshForwarding.FuserName));
				forwardingElement.AppendChild(forwardingNameElement);
				XmlElement fuserdescElement = doc.CreateElement("fuserdesc");
				fuserdescElement.AppendChild(doc.CreateCDataSection(sshForwarding.FuserDescription));
				forwardingElement.AppendChild(fuserdescElement);
				// The lookup is repeated for every forwarding element of the connection, so each
				// carries its own encrypted copy.
				string hostKey = GetHostKey(sshConnection.Address, sshConnection.Port);
				if (!string.IsNullOrEmpty(hostKey))
				{
					XmlElement hostkeyElement = doc.CreateElement("hostkey");
					hostkeyElement.InnerText = hostKey;
					forwardingElement.AppendChild(hostkeyElement);
				}
				// remoteaddr appears only when the bound address differs from the default.
				if (sshForwarding.RemoteBound != SshConnection.DefaultRemoteBound)
				{
					XmlElement remoteaddrElement = doc.CreateElement("remoteaddr");
					remoteaddrElement.InnerText = sshForwarding.RemoteBound;
					forwardingElement.AppendChild(remoteaddrElement);
				}
				if (sshForwarding.Command != null)
				{
					XmlElement commandElement = doc.CreateElement("command");
					commandElement.InnerText = sshForwarding.Command.Name;
					forwardingElement.AppendChild(commandElement);
					if (sshForwarding.AutostartCommand)
					{
						XmlElement autostartcommandElement = doc.CreateElement("autostartcommand");
						autostartcommandElement.InnerText = "true";
						forwardingElement.AppendChild(autostartcommandElement);
					}
					commands.Add(sshForwarding.Command);
				}
				// Set only while one of the connection's forwardings is being written, so a
				// connection with no forwardings never raises the flag.
				if (sshConnection.NoShellParsing)
				{
					noShellParsing = true;
				}
				if (sshConnection.Port != SshConnection.DefaultPort)
				{
					XmlElement sshportElement = doc.CreateElement("sshport");
					sshportElement.InnerText = sshConnection.Port.ToString(CultureInfo.InvariantCulture);
					forwardingElement.AppendChild(sshportElement);
				}
				// A cluster lists each host with its own ID, address, optional non-default port
				// and host key. The host key reuses the hostKey variable.
				if (sshConnection.IsCluster)
				{
					XmlElement sshconnectionsElement = doc.CreateElement("sshconnections");
					forwardingElement.AppendChild(sshconnectionsElement);
					foreach (SshConnectionHost host in sshConnection.SerializableSshConnectionHosts)
					{
						XmlElement sshconnectionElement = doc.CreateElement("sshconnection");
						sshconnectionElement.SetAttribute("id", host.CenterID);
						sshconnectionsElement.AppendChild(sshconnectionElement);
						XmlElement hostAddrElement = doc.CreateElement("addr");
						hostAddrElement.InnerText = host.Address;
						sshconnectionElement.AppendChild(hostAddrElement);
						if (host.Port != SshConnection.DefaultPort)
						{
							XmlElement sshportElement = doc.CreateElement("sshport");
							sshportElement.InnerText = host.Port.ToString(CultureInfo.InvariantCulture);
							sshconnectionElement.AppendChild(sshportElement);
						}
						hostKey = GetHostKey(host.Address, host.Port);
						if (!string.IsNullOrEmpty(hostKey))
						{
							XmlElement hostkeyElement = doc.CreateElement("hostkey");
							hostkeyElement.InnerText = hostKey;
							sshconnectionElement.AppendChild(hostkeyElement);
						}
					}
				}
				// S7 forwardings add their local bound address and local port.
				if (sshForwarding.IsS7)
				{
					XmlElement s7addrElement = doc.CreateElement("s7addr");
					s7addrElement.InnerText = sshForwarding.LocalBound;
					forwardingElement.AppendChild(s7addrElement);
					XmlElement s7portElement = doc.CreateElement("s7port");
					s7portElement.InnerText = sshForwarding.LocalPort.ToString(CultureInfo.InvariantCulture);
					forwardingElement.AppendChild(s7portElement);
				}
				if (!string.IsNullOrEmpty(sshForwarding.TargetAddr))
				{
					XmlElement targetaddrElement = doc.CreateElement("targetaddr");
					targetaddrElement.InnerText = sshForwarding.TargetAddr;
					forwardingElement.AppendChild(targetaddrElement);
				}
				if (sshForwarding.IsSocks)
				{
					// Every SOCKS forwarding in this connection with this CenterID adds a dynamic
					// element, the current one included. For SOCKS forwardings with ID X and
					// target ports 1080 and 1081, one forwarding element gets dynamic 1080 and
					// dynamic 1081.
					foreach (SshForwarding socksForwarding in sshConnection.Forwardings.Where(fw => fw.CenterID == sshForwarding.CenterID && fw.IsSocks))
					{
						XmlElement dynamicElement = doc.CreateElement("dynamic");
						dynamicElement.InnerText = socksForwarding.TargetPort.ToString(CultureInfo.InvariantCulture);
						forwardingElement.AppendChild(dynamicElement);
					}
				}
				// Recording the ID here makes the check at the top of the loop skip later
				// forwardings with the same ID, which are already covered by the dynamic entries.
				writtenCenterIds.Add(sshForwarding.CenterID);
			}
		}
		// Written once on fbz if any forwarding came from a connection with NoShellParsing.
		if (noShellParsing)
		{
			XmlElement noshellparsingElement = doc.CreateElement("noshellparsing");
			noshellparsingElement.InnerText = "true";
			fbzElement.AppendChild(noshellparsingElement);
		}
		if (commands.Any())
		{
			XmlElement commandsElement = doc.CreateElement("commands");
			// Distinct drops repeats by Command's own equality, so a command shared by several
			// forwardings is listed once when the instances compare equal. The commands block is
			// added to the root after fbzs.
			foreach (Command command in commands.Distinct())
			{
				XmlElement commandElement = doc.CreateElement("command");
				commandElement.SetAttribute("id", command.Name);
				XmlElement filenameElement = doc.CreateElement("filename");
				filenameElement.InnerText = command.FileName;
				commandElement.AppendChild(filenameElement);
				XmlElement argumentsElement = doc.CreateElement("arguments");
				argumentsElement.InnerText = command.Arguments;
				commandElement.AppendChild(argumentsElement);
				commandsElement.AppendChild(commandElement);
			}
			rootNode.AppendChild(commandsElement);
		}
	}

	private string GetHostKey(string address, int port)
	{
		string hostname = address;
		if (port != SshConnection.DefaultPort)
		{
			hostname = string.Format("[{0}]:{1}", hostname, port);
		}
		SshKnownHostsFileEntry entry = _knownHostsFile.KnownHostsEntries.FirstOrDefault(k => k.Hostnames.Contains(hostname));
		if (entry == null)
		{
			return "";
		}
		return ConfigCrypto.Encrypt($"{entry.KeyType} {entry.Key}", _secret.Passphrase, XmlConfigurator.LatestConfigVersion);
	}

	/// <summary>
	/// Creates fresh arguments on every call. With no subscribers they come back exactly as
	/// constructed.
	/// </summary>
	private PasswordNeededEventArgs RaisePasswordNeeded()
	{
		PasswordNeededEventArgs e = new PasswordNeededEventArgs();
		if (PasswordNeeded != null)
		{
			PasswordNeeded(this, e);
		}
		return e;
	}
}
