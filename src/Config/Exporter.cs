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

	private PasswordNeededEventArgs _secret;

	private SshKnownHostsFile _knownHostsFile;

	public event PasswordNeededEventHandler PasswordNeeded;

	public void Dispose()
	{
	}

	public bool Export(string filename, RendezvousConnection rendezvousConnection, SshKnownHostsFile sshKnownHostsFile)
	{
		Logging.Debug("Exporting Config to : " + filename);
		// Operator takes precedence: when both roles are set, the operator's identity is exported
		// and the service-box layout is written.
		Role role = rendezvousConnection.Operator ?? rendezvousConnection.Maintainer;
		_knownHostsFile = sshKnownHostsFile;
		// The passphrase must be obtained before any element is built, because the SSH key and
		// every host key are encrypted with it while the document is assembled.
		_secret = RaisePasswordNeeded();
		// With no subscriber the event args come back unchanged, so whatever Cancel and Passphrase
		// default to is what is used.
		if (_secret.Cancel)
		{
			Logging.Debug("Cancelled Export");
			return false;
		}
		XmlDocument xmlDocument = new XmlDocument();
		XmlDeclaration newChild = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
		xmlDocument.AppendChild(newChild);
		XmlElement xmlElement = xmlDocument.CreateElement("fbzconf");
		xmlElement.SetAttribute("version", XmlConfigurator.LatestConfigVersion.ToString());
		xmlDocument.AppendChild(xmlElement);
		XmlElement xmlElement2 = xmlDocument.CreateElement("fuser");
		xmlElement.AppendChild(xmlElement2);
		XmlElement xmlElement3 = xmlDocument.CreateElement("name");
		xmlElement3.InnerText = role.Name;
		xmlElement2.AppendChild(xmlElement3);
		XmlElement xmlElement4 = xmlDocument.CreateElement("loginname");
		xmlElement4.InnerText = role.Loginname;
		xmlElement2.AppendChild(xmlElement4);
		SshPrivateKey privateKey = role.PrivateKey;
		// A key without clear text is left out instead of writing an empty or unencrypted value.
		if (privateKey != null && !string.IsNullOrEmpty(privateKey.ClearKey))
		{
			XmlElement xmlElement5 = xmlDocument.CreateElement("sshkey");
			xmlElement5.InnerText = ConfigCrypto.Encrypt(privateKey.ClearKey, _secret.Passphrase, XmlConfigurator.LatestConfigVersion);
			xmlElement2.AppendChild(xmlElement5);
		}
		if (role.IsLdap)
		{
			XmlElement xmlElement6 = xmlDocument.CreateElement("ldap");
			xmlElement6.InnerText = role.IsLdap.ToString();
			xmlElement2.AppendChild(xmlElement6);
		}
		if (role.IsOidc)
		{
			XmlElement xmlElement7 = xmlDocument.CreateElement("oidcauthendpoint");
			xmlElement7.InnerText = role.OidcAuthEndpoint;
			xmlElement2.AppendChild(xmlElement7);
			XmlElement xmlElement8 = xmlDocument.CreateElement("oidcclientid");
			xmlElement8.InnerText = role.OidcClientId;
			xmlElement2.AppendChild(xmlElement8);
		}
		if (rendezvousConnection.Operator != null)
		{
			CreateOperatorPart(xmlElement, xmlDocument, rendezvousConnection);
		}
		else
		{
			CreateMaintainerPart(xmlElement, xmlDocument, rendezvousConnection);
		}
		// The file is written only after the whole document is built, so a cancel or an exception
		// earlier leaves no file behind.
		xmlDocument.Save(filename);
		return true;
	}

	private void CreateOperatorPart(XmlElement rootNode, XmlDocument doc, RendezvousConnection rendezvousConnection)
	{
		XmlElement xmlElement = doc.CreateElement("serviceboxes");
		rootNode.AppendChild(xmlElement);
		foreach (SshConnection sshConnection in rendezvousConnection.SshConnections)
		{
			XmlElement xmlElement2 = doc.CreateElement("servicebox");
			xmlElement.AppendChild(xmlElement2);
			XmlElement xmlElement3 = doc.CreateElement("name");
			// Every service box takes the connection's name, not a per-host name.
			xmlElement3.InnerText = rendezvousConnection.Name;
			xmlElement2.AppendChild(xmlElement3);
			XmlElement xmlElement4 = doc.CreateElement("addr");
			xmlElement4.InnerText = sshConnection.Address;
			xmlElement2.AppendChild(xmlElement4);
			string hostKey = GetHostKey(sshConnection.Address, sshConnection.Port);
			if (!string.IsNullOrEmpty(hostKey))
			{
				XmlElement xmlElement5 = doc.CreateElement("hostkey");
				xmlElement5.InnerText = hostKey;
				xmlElement2.AppendChild(xmlElement5);
			}
			// The port is written only when it differs from the default; a reader must assume the
			// default when "sshport" is absent.
			if (sshConnection.Port != SshConnection.DefaultPort)
			{
				XmlElement xmlElement6 = doc.CreateElement("sshport");
				xmlElement6.InnerText = sshConnection.Port.ToString(CultureInfo.InvariantCulture);
				xmlElement2.AppendChild(xmlElement6);
			}
		}
	}

	private void CreateMaintainerPart(XmlElement rootNode, XmlDocument doc, RendezvousConnection rendezvousConnection)
	{
		XmlElement xmlElement = doc.CreateElement("fbzs");
		rootNode.AppendChild(xmlElement);
		XmlElement xmlElement2 = doc.CreateElement("fbz");
		xmlElement2.SetAttribute("id", rendezvousConnection.CenterID);
		xmlElement.AppendChild(xmlElement2);
		XmlElement xmlElement3 = doc.CreateElement("name");
		xmlElement3.InnerText = rendezvousConnection.Name;
		xmlElement2.AppendChild(xmlElement3);
		List<Command> list = new List<Command>();
		// Set when any connection that has forwardings disables shell parsing; it is written once
		// for the whole "fbz" element, not per forwarding.
		bool flag = false;
		foreach (SshConnection sshConnection in rendezvousConnection.SshConnections)
		{
			List<string> list2 = new List<string>();
			foreach (SshForwarding sshForwarding in sshConnection.Forwardings)
			{
				// Only the first forwarding per CenterID within one connection gets a "forwarding"
				// element; later ones with the same id are skipped. The set is reset for each
				// connection, so the same id on two connections is written twice.
				if (list2.Contains(sshForwarding.CenterID))
				{
					continue;
				}
				XmlElement xmlElement4 = doc.CreateElement("forwarding");
				xmlElement4.SetAttribute("id", sshForwarding.CenterID);
				xmlElement2.AppendChild(xmlElement4);
				XmlElement xmlElement5 = doc.CreateElement("port");
				xmlElement5.InnerText = sshForwarding.RemotePort.ToString(CultureInfo.InvariantCulture);
				xmlElement4.AppendChild(xmlElement5);
				XmlElement xmlElement6 = doc.CreateElement("addr");
				xmlElement6.InnerText = sshConnection.Address;
				xmlElement4.AppendChild(xmlElement6);
				XmlElement xmlElement7 = doc.CreateElement("name");
				// Name and description go into CDATA so free text need not be escaped as markup. A
				// SOCKS forwarding is named after its port on import, so the name it was expanded
				// from is written.
				string portSuffix = " - " + sshForwarding.TargetPort.ToString(CultureInfo.InvariantCulture);
				xmlElement7.AppendChild(doc.CreateCDataSection(sshForwarding.IsSocks && sshForwarding.FuserName.EndsWith(portSuffix) ? sshForwarding.FuserName.Substring(0, sshForwarding.FuserName.Length - portSuffix.Length) : sshForwarding.FuserName));
				xmlElement4.AppendChild(xmlElement7);
				XmlElement xmlElement8 = doc.CreateElement("fuserdesc");
				xmlElement8.AppendChild(doc.CreateCDataSection(sshForwarding.FuserDescription));
				xmlElement4.AppendChild(xmlElement8);
				string hostKey = GetHostKey(sshConnection.Address, sshConnection.Port);
				if (!string.IsNullOrEmpty(hostKey))
				{
					XmlElement xmlElement9 = doc.CreateElement("hostkey");
					xmlElement9.InnerText = hostKey;
					xmlElement4.AppendChild(xmlElement9);
				}
				// "remoteaddr" is written only when it differs from the default bind address, so a
				// reader must fall back to the default.
				if (sshForwarding.RemoteBound != SshConnection.DefaultRemoteBound)
				{
					XmlElement xmlElement10 = doc.CreateElement("remoteaddr");
					xmlElement10.InnerText = sshForwarding.RemoteBound;
					xmlElement4.AppendChild(xmlElement10);
				}
				if (sshForwarding.Command != null)
				{
					XmlElement xmlElement11 = doc.CreateElement("command");
					xmlElement11.InnerText = sshForwarding.Command.Name;
					xmlElement4.AppendChild(xmlElement11);
					if (sshForwarding.AutostartCommand)
					{
						XmlElement xmlElement12 = doc.CreateElement("autostartcommand");
						xmlElement12.InnerText = "true";
						xmlElement4.AppendChild(xmlElement12);
					}
					// Commands are collected across all forwardings and written once each in the
					// "commands" block, which forwardings reference by name.
					list.Add(sshForwarding.Command);
				}
				if (sshConnection.NoShellParsing)
				{
					flag = true;
				}
				if (sshConnection.Port != SshConnection.DefaultPort)
				{
					XmlElement xmlElement13 = doc.CreateElement("sshport");
					xmlElement13.InnerText = sshConnection.Port.ToString(CultureInfo.InvariantCulture);
					xmlElement4.AppendChild(xmlElement13);
				}
				if (sshConnection.IsCluster)
				{
					XmlElement xmlElement14 = doc.CreateElement("sshconnections");
					xmlElement4.AppendChild(xmlElement14);
					foreach (SshConnectionHost serializableSshConnectionHost in sshConnection.SerializableSshConnectionHosts)
					{
						XmlElement xmlElement15 = doc.CreateElement("sshconnection");
						xmlElement15.SetAttribute("id", serializableSshConnectionHost.CenterID);
						xmlElement14.AppendChild(xmlElement15);
						XmlElement xmlElement16 = doc.CreateElement("addr");
						xmlElement16.InnerText = serializableSshConnectionHost.Address;
						xmlElement15.AppendChild(xmlElement16);
						if (serializableSshConnectionHost.Port != SshConnection.DefaultPort)
						{
							XmlElement xmlElement17 = doc.CreateElement("sshport");
							xmlElement17.InnerText = serializableSshConnectionHost.Port.ToString(CultureInfo.InvariantCulture);
							xmlElement15.AppendChild(xmlElement17);
						}
						hostKey = GetHostKey(serializableSshConnectionHost.Address, serializableSshConnectionHost.Port);
						if (!string.IsNullOrEmpty(hostKey))
						{
							XmlElement xmlElement18 = doc.CreateElement("hostkey");
							xmlElement18.InnerText = hostKey;
							xmlElement15.AppendChild(xmlElement18);
						}
					}
				}
				if (sshForwarding.IsS7)
				{
					XmlElement xmlElement19 = doc.CreateElement("s7addr");
					xmlElement19.InnerText = sshForwarding.LocalBound;
					xmlElement4.AppendChild(xmlElement19);
					XmlElement xmlElement20 = doc.CreateElement("s7port");
					xmlElement20.InnerText = sshForwarding.LocalPort.ToString(CultureInfo.InvariantCulture);
					xmlElement4.AppendChild(xmlElement20);
				}
				if (!string.IsNullOrEmpty(sshForwarding.TargetAddr))
				{
					XmlElement xmlElement21 = doc.CreateElement("targetaddr");
					xmlElement21.InnerText = sshForwarding.TargetAddr;
					xmlElement4.AppendChild(xmlElement21);
				}
				if (sshForwarding.IsSocks)
				{
					// For a SOCKS forwarding, every SOCKS forwarding on this connection with the
					// same CenterID contributes one "dynamic" element, so a box with two SOCKS
					// ports gets two; the duplicate check above keeps them from being written
					// again.
					foreach (SshForwarding item in sshConnection.Forwardings.Where((SshForwarding fw) => fw.CenterID == sshForwarding.CenterID && fw.IsSocks))
					{
						XmlElement xmlElement22 = doc.CreateElement("dynamic");
						xmlElement22.InnerText = item.TargetPort.ToString(CultureInfo.InvariantCulture);
						xmlElement4.AppendChild(xmlElement22);
					}
				}
				list2.Add(sshForwarding.CenterID);
			}
		}
		if (flag)
		{
			XmlElement xmlElement23 = doc.CreateElement("noshellparsing");
			xmlElement23.InnerText = "true";
			xmlElement2.AppendChild(xmlElement23);
		}
		if (list.Any())
		{
			XmlElement xmlElement24 = doc.CreateElement("commands");
			// Distinct relies on Command equality, so two instances with the same name can both be
			// written unless Command defines equality by value.
			foreach (Command item2 in list.Distinct())
			{
				XmlElement xmlElement25 = doc.CreateElement("command");
				xmlElement25.SetAttribute("id", item2.Name);
				XmlElement xmlElement26 = doc.CreateElement("filename");
				xmlElement26.InnerText = item2.FileName;
				xmlElement25.AppendChild(xmlElement26);
				XmlElement xmlElement27 = doc.CreateElement("arguments");
				xmlElement27.InnerText = item2.Arguments;
				xmlElement25.AppendChild(xmlElement27);
				xmlElement24.AppendChild(xmlElement25);
			}
			// The "commands" block hangs off the root, not off "fbz", and is appended only when at
			// least one forwarding has a command.
			rootNode.AppendChild(xmlElement24);
		}
	}

	private string GetHostKey(string address, int port)
	{
		string hostname = address;
		if (port != SshConnection.DefaultPort)
		{
			hostname = string.Format("[{0}]:{1}", hostname, port);
		}
		// The first entry whose host list contains the name wins; further entries for the same
		// host are ignored.
		SshKnownHostsFileEntry sshKnownHostsFileEntry = _knownHostsFile.KnownHostsEntries.FirstOrDefault((SshKnownHostsFileEntry k) => k.Hostnames.Contains(hostname));
		if (sshKnownHostsFileEntry == null)
		{
			// An empty string means no known key, and callers then omit the "hostkey" element.
			return "";
		}
		// Host keys are written as "keytype key" and encrypted with the same passphrase and config
		// version as the SSH key, so one passphrase unlocks the whole file.
		return ConfigCrypto.Encrypt($"{sshKnownHostsFileEntry.KeyType} {sshKnownHostsFileEntry.Key}", _secret.Passphrase, XmlConfigurator.LatestConfigVersion);
	}

	private PasswordNeededEventArgs RaisePasswordNeeded()
	{
		PasswordNeededEventArgs e = new PasswordNeededEventArgs();
		if (this.PasswordNeeded != null)
		{
			this.PasswordNeeded(this, e);
		}
		return e;
	}
}
