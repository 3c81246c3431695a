/*
 * Applies a relay server's XML description of sites (FBZ elements) and their forwardings to a live
 * SshConnection. Parse returns early when the client is disconnected or the XML is unchanged.
 * Outside read-only mode it first calls GetChanges, which compares the XML with the locally
 * configured sites, SSH connections and forwardings of the same maintainer and relay, and reports
 * additions and removals through RaiseChanged. GetChanges takes a configurator lock on every
 * affected maintainer beforehand and releases them all afterwards. Parse then finds this
 * connection's own site in the XML and copies health-check, access, naming, binding and port
 * values onto the matching local forwardings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using ReSI.Configurators;
using ReSI.Models;
using ReSI.Utilities;
using ReSI.ViewModels;
using Action = System.Action;
using MessageBox = System.Windows.MessageBox;

namespace ReSI.SSH
{
    public class SshMaintainerShell
    {
        /// <summary>
        /// Applies the relay server's site XML to the live forwardings of this connection. With
        /// isInitial set, errors are rethrown to the caller. Otherwise they are logged, every
        /// forwarding's RemoteStatus is cleared, and the connection is stopped.
        /// </summary>
        public static void Parse(SshConnection sshConnection, bool isInitial)
        {
            try
            {
                Logging.Debug("ParseMaintainerXmlShell");

                // This test reads SshClient.IsConnected directly. The later check, after a failed
                // XML fetch, covers a connection that dropped or lost its client in the meantime:
                // Parse then returns quietly instead of logging an error and stopping.
                if (!sshConnection.SshClient.IsConnected)
                {
                    Logging.Debug("Not connected, returning...");
                    return;
                }

                if (!sshConnection.XmlChanged())
                {
                    Logging.Debug("No XML Change, returning...");
                    return;
                }

                var overallxml = sshConnection.GetXml(true);

                if (overallxml == null || overallxml.Root == null)
                {
                    if (!sshConnection.IsConnected || sshConnection.SshClient == null)
                    {
                        return;
                    }
                    
                    Logging.Error(string.Format(ReSI_Resources.Properties.Resources.UnableToGetXmlData, "Rendezvousbox"));
                    sshConnection.Stop();

                    return;
                }

                // In read-only mode the configuration is not compared or changed, but the live
                // forwardings below are still updated.
                if (!AppEnvironment.IsReadOnly())
                {
                    GetChanges(overallxml, sshConnection);
                }
                



                // A site matches when its ID attribute equals the parent's CenterID or its NAME
                // equals the parent's Name. Since && binds tighter than ||, each side is a
                // separate test, and the first matching FBZ wins.
                var fbz = overallxml.Root.Descendants("FBZ").Where(d =>
                {
                    XElement fbzname = d.Element("NAME");
                    XAttribute centerid = d.Attribute("ID");
                    return centerid != null && centerid.Value == sshConnection.ParentConnection.CenterID ||
                           fbzname != null && fbzname.Value == sshConnection.ParentConnection.Name;
                }).FirstOrDefault();

                if (fbz == null)
                {
                    Logging.Debug("FbzIsNull");
                    return;
                }

                // When HEALTHCHECK is absent, the previous HealthCheck value is kept. bool.Parse
                // accepts only "true" or "false" in any case; any other text throws and ends up in
                // the catch block below.
                var healthcheck = overallxml.Root.Element("HEALTHCHECK");
                if (healthcheck != null)
                {
                    sshConnection.HealthCheck = bool.Parse(healthcheck.Value);
                }

                // Throwing sends the failure down the usual error path: rethrown on the initial
                // call, otherwise statuses are cleared and the connection is stopped.
                if (sshConnection.HealthCheck && !sshConnection.WscHealthOk())
                {
                    throw new Renci.SshNet.Common.SshException(string.Format(ReSI_Resources.Properties.Resources.HealthError, WscApiHelper.ErrorString()));
                }

                XElement requestaccess = fbz.Element("REQUEST_ACCESS");
                if (requestaccess != null)
                {
                    sshConnection.RequestAccessStatus = requestaccess.Value;
                }

                XElement xmlfbzname = fbz.Element("NAME");
                XAttribute xmlfbzid = fbz.Attribute("ID");
                if (xmlfbzname != null && xmlfbzid != null)
                {
                    Logging.Debug("Found FBZ: {0} ({1})", xmlfbzname.Value, xmlfbzid.Value);
                }

                // The local site name follows the server's NAME, so a rename on the server shows
                // up locally.
                if (xmlfbzname != null)
                {
                    sshConnection.ParentConnection.Name = xmlfbzname.Value;
                }


                // Descendants finds FORWARDING elements at any depth under the site, not only
                // direct children.
                foreach (XElement forwarding in fbz.Descendants("FORWARDING"))
                {

                    XElement remoteStatusNode = forwarding.Element("OPEN");
                    XElement remotePortNode = forwarding.Element("PORT");
                    XElement recordingNode = forwarding.Element("RECORDING");
                    XElement shareNode = forwarding.Element("SHARE");
                    XElement nameNode = forwarding.Element("NAME");
                    XElement fUserNameNode = forwarding.Element("FUSERNAME");
                    XElement fUserDescNode = forwarding.Element("FUSERDESC");
                    XElement boundNode = forwarding.Element("S7ADDR");
                    XElement boundPortNode = forwarding.Element("S7PORT");
                    XElement accessNode = forwarding.Element("ACCESS");
                    XElement destNode = forwarding.Element("ADDR");


                    XAttribute centerid = forwarding.Attribute("ID");
                    // Only this forwarding is skipped; the later FORWARDING elements are still read.
                    if (remotePortNode == null)
                    {
                        Logging.Debug("FwPortIsNull");
                        continue;
                    }

                    // Several local forwardings can share one ID, such as one SOCKS forwarding per
                    // DYNAMIC port, and each of them is updated from the same element.
                    var fws = sshConnection.Forwardings.Where(f => f.CenterID == centerid.Value);

                    if (fws.Any())
                    {
                        foreach (SshForwarding forw in fws)
                        {

                            // From API version 1.1 on, the ACCESS value decides recording: "vnc" gives
                            // true, and anything else gives null, meaning not applicable. Older
                            // APIs send RECORDING directly.
                            if (sshConnection.ApiVersion >= ApiVersion.Version11)
                            {
                                // With API 1.1 or later and no ACCESS element, Recording, Share
                                // and Shared are left unchanged.
                                if (accessNode != null)
                                {
                                    if (accessNode.Value.ToLower() == "vnc")
                                    {
                                        forw.Recording = true;
                                    }
                                    else
                                    {
                                        forw.Recording = null;
                                    }

                                    forw.Share = shareNode?.Value;
                                    forw.Shared = !string.IsNullOrEmpty(forw.Share);

                                }
                            }
                            else if (recordingNode != null)
                            {
                                forw.Recording = bool.Parse(recordingNode.Value);
                                forw.Share = shareNode?.Value;
                                forw.Shared = !string.IsNullOrEmpty(forw.Share);
                            }



                            if (remoteStatusNode != null)
                            {
                                forw.RemoteStatus = bool.Parse(remoteStatusNode.Value);
                            }

                            if (nameNode != null)
                            {
                                // SOCKS forwardings get their target port appended so that names
                                // stay distinct per port: NAME "Panel" with TargetPort 1080
                                // becomes "Panel - 1080". FuserName falls back to this name only
                                // while empty, and a FUSERNAME element below overrides it.
                                forw.Name = forw.IsSocks ? $"{nameNode.Value} - {forw.TargetPort}" : nameNode.Value;

                                if (string.IsNullOrEmpty(forw.FuserName))
                                {
                                    forw.FuserName = forw.Name;
                                }

                            }

                            if (fUserDescNode != null)
                            {
                                forw.Description = fUserDescNode.Value;
                                forw.FuserDescription = fUserDescNode.Value;
                            }

                            if (fUserNameNode != null)
                            {
                                forw.FuserName = forw.IsSocks ? $"{fUserNameNode.Value} - {forw.TargetPort}" : fUserNameNode.Value;
                            }

                            // An S7ADDR value becomes the local bind address. Without one, a bind
                            // address equal to ADDR is reset to 127.0.0.1. The two branches cannot
                            // both apply, because the reset requires boundNode to be null.
                            if (boundNode != null)
                            {
                                forw.LocalBound = boundNode.Value;
                            }

                            if (destNode != null && forw.LocalBound == destNode.Value && boundNode == null)
                            {
                                forw.LocalBound = "127.0.0.1";
                            }

                            // S7PORT is ignored for SOCKS forwardings. uint.Parse throws on empty,
                            // negative or non-numeric text, which reaches the catch block.
                            if (boundPortNode != null && !forw.IsSocks)
                            {
                                forw.LocalPort = uint.Parse(boundPortNode.Value);
                            }

                            // A forwarding counts as S7 as soon as either S7ADDR or S7PORT is
                            // present.
                            forw.IsS7 = boundNode != null || boundPortNode != null;

                            if (destNode != null)
                            {
                                forw.TargetAddr = destNode.Value;
                            }



                            
                            // The remote port is assigned only when it differs, so an unchanged
                            // port leaves the property untouched.
                            uint remoteport = uint.Parse(remotePortNode.Value);
                            if (forw.RemotePort != remoteport)
                            {
                                forw.RemotePort = remoteport;
                            }

                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // On the initial call the exception goes to the caller, and forwarding statuses
                // and the connection are left as they were.
                if (isInitial)
                {
                    throw;
                }

                Logging.Error(ex);

                // RemoteStatus is set to null, not false, for every forwarding of the connection
                // before it is stopped.
                foreach (SshForwarding forw in sshConnection.Forwardings)
                {
                    forw.RemoteStatus = null;
                }

                sshConnection.Stop();
            }
        }

        /// <summary>
        /// Collects changes in a dictionary keyed by object. A key is either a bare site (add or
        /// remove), [site, maintainer] (remove both), [site, ssh connection], or [site, ssh
        /// connection, forwarding]. Array keys compare by reference, so every new array is a
        /// separate key even when its contents repeat. Nothing is applied here; the dictionary is
        /// handed to RaiseChanged.
        /// </summary>
        private static void GetChanges(XDocument xml, SshConnection sshConnection)
        {
            Logging.Debug("Checking for Changes");

            var changes = new Dictionary<object,SshChangeAction>();

            MainWindowViewModel vm = null;

            if (Application.Current == null || Application.Current.Dispatcher == null)
            {
                //is closing?
                return;
            }

            // Invoke runs synchronously on the UI thread, so vm is set, or left null, before the
            // next line runs.
            Application.Current.Dispatcher.Invoke(() =>
            {

                if (Application.Current == null || Application.Current.MainWindow == null)
                {
                    return;
                }

                vm = Application.Current.MainWindow.DataContext as MainWindowViewModel;

            }, DispatcherPriority.Normal);


            if (vm == null)
            {
                Logging.Debug("MainWindowViewModel is null");
                return;
            }



            // Picks the local sites of the same maintainer login that have a connection to this
            // relay. For a cluster connection the host lists must match in sequence; otherwise
            // address and port must match. The local connection's IsCluster flag decides which
            // test applies.
            RendezvousConnection[] localrCons = vm.RendezvousConnections.Where(rcon => rcon.SshConnections.Any(sshcon
                    =>  sshcon.IsCluster ?
                        sshcon.SerializableSshConnectionHosts.SequenceEqual(sshConnection.SerializableSshConnectionHosts) :
                        sshcon.Address == sshConnection.Address && sshcon.Port == sshConnection.Port)  //cluster-hostcheck
                    && rcon.Maintainer.Loginname == sshConnection.ParentConnection.Maintainer.Loginname).ToArray();


            // Locking is all or nothing. The loop stops at the first maintainer whose lock cannot
            // be taken, releases the locks already taken, and returns without looking for changes.
            var maintlocked = new List<Maintainer>();
            var alllocked = true;

            foreach (Maintainer rconmaintainer in localrCons.Select(r => r.Maintainer))
            {
                if (!XmlConfigurator.GetLock(rconmaintainer))
                {
                    alllocked = false;
                    break;
                }

                maintlocked.Add(rconmaintainer);
            }

            Logging.Debug("Alllocked: {0}", alllocked);


            if (!alllocked)
            {

                foreach (Maintainer maintainer in maintlocked)
                {
                    XmlConfigurator.ReleaseLock(maintainer);
                }

                Logging.Debug("Unable to lock all maintainers, returning...");
                return;
            }

            XElement[] fbzs = xml.Root.Descendants("FBZ").ToArray();
            try
            {
                foreach (RendezvousConnection rendezvousConnection in localrCons)
                {
                    Logging.Debug("Checking Local RCON: {0}", rendezvousConnection.Name);

                    // Sites are matched by ID attribute only, unlike Parse, which also accepts a
                    // matching NAME.
                    XElement xmlfbz = fbzs.FirstOrDefault(fbz => fbz.Attribute("ID").Value == rendezvousConnection.CenterID);

                    if (xmlfbz == null)
                    {
                        //FBZ removed - flag connections for deletion
                        Logging.Debug("REMOVABLE FBZ/SshConnection: {0}", rendezvousConnection.Name);

                        // When a site has only one connection, the whole site goes. If no other site
                        // of that maintainer remains, the maintainer is removed with it.
                        if (rendezvousConnection.SshConnections.Count() == 1)
                        {

                            // If other sites of the same maintainer remain, only this site is
                            // removed. Otherwise the site and its maintainer are queued together
                            // under one key.
                            if (vm.RendezvousConnections.Any(r => r != rendezvousConnection && r.MaintainerId == rendezvousConnection.MaintainerId))
                            {
                                changes.Add(rendezvousConnection, SshChangeAction.Remove);
                            }
                            else
                            {
                                changes.Add(new object[]{rendezvousConnection,rendezvousConnection.Maintainer}, SshChangeAction.Remove);                                
                            }
                        }
                        else
                        {

                            // First cannot fail here, because localrCons holds only sites with at
                            // least one connection passing this same test.
                            var sshcon = rendezvousConnection.SshConnections.First(s => s.IsCluster ?
                                    s.SerializableSshConnectionHosts.SequenceEqual(sshConnection.SerializableSshConnectionHosts) :
                                    s.Address == sshConnection.Address && s.Port == sshConnection.Port);  //cluster-hostcheck


                            changes.Add(new object[] { rendezvousConnection, sshcon }, SshChangeAction.Remove);
                        }

                    }
                    else
                    {

                        var sshcon = rendezvousConnection.SshConnections.First(s => s.IsCluster ?
                                s.SerializableSshConnectionHosts.SequenceEqual(sshConnection.SerializableSshConnectionHosts) :
                                s.Address == sshConnection.Address && s.Port == sshConnection.Port);  //cluster-hostcheck

                        XElement[] xmlfws = xmlfbz.Descendants("FORWARDING").ToArray();

                        var removeableForwardings = new List<SshForwarding>();

                        // Each local forwarding is checked against the XML. A SOCKS forwarding is
                        // removable when its element is gone or no DYNAMIC value equals its
                        // TargetPort: with DYNAMIC values 1080 and 1081, a forwarding on 1082 is
                        // removed. All is true on an empty set, so an element with no DYNAMIC
                        // children also removes it.
                        foreach (SshForwarding sshForwarding in sshcon.Forwardings)
                        {
                            Logging.Debug("Checking Local sshForwarding: {0} {1} {2}", rendezvousConnection.Name, sshForwarding.CenterID, sshForwarding.RemotePort);

                            XElement fw = xmlfws.FirstOrDefault(xmlfw => { return xmlfw.Attribute("ID").Value == sshForwarding.CenterID; });

                            if (sshForwarding.IsSocks)
                            {
                                bool isremSocks = fw == null || fw.Descendants("DYNAMIC").All(xmlsocks =>
                                {
                                    return uint.Parse(xmlsocks.Value) != sshForwarding.TargetPort;
                                });

                                if (isremSocks)
                                {
                                    Logging.Debug("REMOVABLE SOCKS FORWARDING:  {0} {1} {2}", rendezvousConnection.Name, sshForwarding.CenterID, sshForwarding.TargetPort);
                                    changes.Add(new object[] {rendezvousConnection, sshcon, sshForwarding}, SshChangeAction.Remove);
                                    removeableForwardings.Add(sshForwarding);
                                }


                            }
                            else
                            {
                                // A non-SOCKS forwarding is removed only when no FORWARDING with
                                // its ID remains.
                                if (fw == null)
                                {
                                    //Forwarding removed - flag it for deletion
                                    Logging.Debug("REMOVABLE FORWARDING:  {0} {1} {2}", rendezvousConnection.Name, sshForwarding.CenterID, sshForwarding.RemotePort);
                                    changes.Add(new object[] {rendezvousConnection, sshcon, sshForwarding}, SshChangeAction.Remove);
                                    removeableForwardings.Add(sshForwarding);
                                }
                            }
                        }

                        foreach (XElement forwarding in xmlfws)
                        {
                            XAttribute centerid = forwarding.Attribute("ID");

                            Logging.Debug("Checking XML sshForwarding: {0}", centerid.Value);

                            // Local forwardings already queued for removal are left out, so their
                            // ID counts as absent and the XML element is treated as new.
                            SshForwarding[] fws = sshcon.Forwardings.Where(f => f.CenterID == centerid.Value &&
                                removeableForwardings.All(rf => rf.CenterID != f.CenterID)).ToArray();

                            if (!fws.Any())
                            {

                                Logging.Debug("NEW FORWARDING: {0}", centerid.Value);

                                // Only forwardings not already present with the same ID and target
                                // port are added. Each gets the first configured command, or null
                                // when there are none.
                                var newForwardings = SshForwarding.FromXml(forwarding).Where(newfw =>
                                {
                                    return sshcon.Forwardings.Any(fw =>
                                     {
                                         return fw.CenterID == newfw.CenterID && fw.TargetPort == newfw.TargetPort;
                                     }) == false;
                                });

                                foreach (SshForwarding newforwarding in newForwardings)
                                {
                                    newforwarding.Command = vm.Commands.FirstOrDefault();

                                    Logging.Debug("Adding new Forwarding to Config: {0} {1} ({2})", newforwarding.CenterID, newforwarding.RemotePort, newforwarding.TargetPort);

                                    changes.Add(new object[] {rendezvousConnection, sshcon, newforwarding }, SshChangeAction
                                        .Add);
                                }

                            }
                            else
                            {

                                // Each DYNAMIC port is handled separately. When a non-SOCKS
                                // forwarding still holds this ID, it is queued for removal once,
                                // guarded by Contains, and a SOCKS forwarding for the port is
                                // added with the old command. For example, a plain forwarding with
                                // DYNAMIC ports 1080 and 1081 gives one removal and two additions.
                                // Otherwise a port without a local forwarding gets a new one with
                                // the default command.
                                foreach (XElement forwardingsport in forwarding.Descendants("DYNAMIC").ToArray())
                                {
                                    uint sport = uint.Parse(forwardingsport.Value);

                                    SshForwarding sshsocks = fws.FirstOrDefault(fw => !fw.IsSocks && fw.CenterID == centerid.Value);

                                    if (sshsocks != null)
                                    {
                                        //changeing nomral sshForwarding into socks

                                        Logging.Debug("Changing Forwarding to SOCKS");

                                        if (!removeableForwardings.Contains(sshsocks))
                                        {
                                            changes.Add(new object[] {rendezvousConnection, sshcon, sshsocks},
                                                SshChangeAction.Remove);
                                            removeableForwardings.Add(sshsocks);

                                        }

                                        var newsshforw = SshForwarding.FromXml(forwarding).First(fw => fw.TargetPort == sport);
                                        newsshforw.Command = sshsocks.Command;

                                        changes.Add(new object[] { rendezvousConnection, sshcon, newsshforw }, SshChangeAction.Add);


                                    }
                                    else if (fws.All(fw => fw.TargetPort != sport))
                                    {
                                        Logging.Debug("NEW SOCKS FORWARDING:  {0} {1} {2}", rendezvousConnection.Name, centerid.Value, sport);
                                        var sshForwarding = SshForwarding.FromXml(forwarding).First(fw => fw.TargetPort == sport);

                                        sshForwarding.Command = vm.Commands.FirstOrDefault();//use first command per default

                                        changes.Add(new object[] { rendezvousConnection, sshcon, sshForwarding }, SshChangeAction.Add);
                                    }

                                }
                            }
                        }
                    }
                }

                //checking for new fbz


            var newconn = new List<RendezvousConnection>();

            // Any XML site whose ID matches none of localrCons is new to this maintainer and
            // relay. It gets a fresh SSH connection with the relay's address, port and cluster
            // hosts, and all its forwardings.
            foreach (XElement remFBZ in fbzs)
            {
                var xmlfbzid = remFBZ.Attribute("ID").Value;

                Logging.Debug("Checking XMLFBZ: {0}", xmlfbzid);

                if (localrCons.All(rcon => rcon.CenterID != xmlfbzid))
                {
                    //FBZ is new
                    Logging.Debug("NEW FBZ: {0}", xmlfbzid);

                    var newsshcon = new SshConnection(sshConnection.Address, sshConnection.Port);

                    if (sshConnection.IsCluster)
                    {
                        foreach (SshConnectionHost connectionHost in sshConnection.SerializableSshConnectionHosts)
                        {
                            newsshcon.SshConnectionHosts.Add(connectionHost);
                        }
                    }

                    foreach (XElement forwarding in remFBZ.Descendants("FORWARDING"))
                    {
                        foreach (SshForwarding sshForwarding in SshForwarding.FromXml(forwarding))
                        {
                            sshForwarding.Command = vm.Commands.FirstOrDefault();
                            newsshcon.Forwardings.Add(sshForwarding);

                        }
                    }

                    // The existing-site lookup searches every site by CenterID, regardless of
                    // maintainer. newconn collects the sites created in this pass and is passed to
                    // GetFreeRendezvousId.
                    RendezvousConnection rendconn = vm.RendezvousConnections.FirstOrDefault(rcon => rcon.CenterID == xmlfbzid) ?? 
                        new RendezvousConnection
                    {
                        ID = vm.GetFreeRendezvousId(newconn),
                        Name = remFBZ.Element("NAME").Value,
                        CenterID = remFBZ.Attribute("ID").Value,
                        Maintainer = sshConnection.ParentConnection.Maintainer
                    };

                    // A brand new site is queued with its connection already attached. An existing
                    // site only receives the connection as a paired change, but its Name is
                    // overwritten right away rather than through the change dictionary.
                    if (!vm.RendezvousConnections.Contains(rendconn))
                    {

                        Logging.Debug("Adding a brand new FBZ: {0} ({1})", rendconn.Name, rendconn.CenterID);

                        rendconn.SshConnections.Add(newsshcon);

                        changes.Add(rendconn, SshChangeAction.Add);

                        newconn.Add(rendconn);
                        

                    }
                    else
                    {
                    

                        Logging.Debug("Adding a new Sshconnection ({0}:{1}) to {2} ({3})", newsshcon.Address, newsshcon.Port, rendconn.Name, rendconn.CenterID);
                        rendconn.Name = remFBZ.Element("NAME").Value;

                        changes.Add(new object[] {rendconn, newsshcon}, SshChangeAction.Add);
                    }
                }
            }


            // RaiseChanged runs inside the try block, so the maintainer locks are still held while
            // the changes are handled.
            if (changes.Any())
            {
                sshConnection.RaiseChanged(changes);
            }

            }
            finally
            {
                // The locks are released also when an exception is thrown above.
                foreach (Maintainer rconmaintainer in maintlocked)
                {
                    XmlConfigurator.ReleaseLock(rconmaintainer);
                }
            }

            Logging.Debug("Checking for Changes Done");


        }

    }
}
