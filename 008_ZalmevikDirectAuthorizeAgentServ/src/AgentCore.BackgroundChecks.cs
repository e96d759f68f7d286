using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service.Properties;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Mfa;
using Zalmevik.DirectAuthorize.Session.Common;
using Newtonsoft.Json.Linq;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// This class holds the core state and features of the agent.
    /// </summary>
    public partial class AgentCore : IDisposable, IAgentState
    {
        /// <summary>
        /// Writes "agentVersion:&lt;version&gt;" and, when known, "operatingSystem:&lt;os&gt;"
        /// keywords to the computer SCP. Other keyword values are kept as they are. For example,
        /// with version 5.1 and os "Windows Server", the values "tag1" and "agentVersion:5.0"
        /// become "tag1", "agentVersion:5.1" and "operatingSystem:Windows Server".
        /// </summary>
        private void UpdateComputerScpSettings(DirectoryObject computerScp)
        {
            // First check if we have access to update SCP.
            if (!computerScp.CanWrite(AttributeType.Keywords))
            {
                Log.Verbose("Insufficient permission to update computer SCP settings.");
                return;
            }

            Log.Verbose("Updating SCP settings for {0}", computerScp.CanonicalName);
            // First, query the zone object DN.
            string operatingSystem = null;
            Type adsType = Type.GetTypeFromCLSID(Zalmevik.Cfw.DirectoryServices.ADSystemInfo.Clsid);
            IADsADSystemInfo adsInfo = (IADsADSystemInfo)Activator.CreateInstance(adsType);
            string computerNameDn = adsInfo.ComputerName;
            DistinguishedName computerDn = DistinguishedName.Get(computerNameDn);
            BindingCache.UsingDomain(m_domain,
                domain =>
                {
                    ADComputer computer = domain.FindComputerByDn(computerDn);
                    operatingSystem = computer.OperatingSystem;
                });

            List<string> prefixes = new List<string>();
            List<string> keywords = new List<string>();

            string agentVersionPrefix = SafeFormat.Format("{0}:", "agentVersion");
            string agentVersionKeyword = SafeFormat.Format("{0}:{1}", "agentVersion", m_version);
            prefixes.Add(agentVersionPrefix);
            keywords.Add(agentVersionKeyword);
            // With an empty OS name, no operatingSystem prefix is added to the list, so an
            // existing operatingSystem keyword is preserved.
            if (!string.IsNullOrEmpty(operatingSystem))
            {
                string operatingSystemPrefix = SafeFormat.Format("{0}:", "operatingSystem");
                string operatingSystemKeyword = SafeFormat.Format("{0}:{1}", "operatingSystem", operatingSystem);
                prefixes.Add(operatingSystemPrefix);
                keywords.Add(operatingSystemKeyword);
            }

            bool needUpdate = false;
            // If any keyword is missing or different, we will update our keyword list.
            var existing = computerScp.Properties[AttributeType.Keywords];
            foreach (string entry in keywords)
            {
                // Presence is checked by exact match, so any difference in version or os text
                // triggers a rewrite.
                if (!existing.Contains(entry))
                {
                    needUpdate = true;
                    break;
                }
            }
            if (needUpdate)
            {
                // To update the keyword list, we need to preserve other values not prefixed by dzagent
                var preservedValues = new List<string>();
                foreach (string existingValue in existing)
                {
                    bool prefixed = false;
                    foreach (string prefix in prefixes)
                    {
                        // Old values are matched by prefix, ignoring case, so every earlier
                        // version of the agent's own keywords is replaced rather than added to. A
                        // value with any other prefix is kept.
                        if (existingValue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            prefixed = true;
                            break;
                        }
                    }
                    if (!prefixed)
                        preservedValues.Add(existingValue);
                }
                // Add updated keyword list
                preservedValues.AddRange(keywords);
                // Finally updated the SCP.
                computerScp.Properties[AttributeType.Keywords].Set(preservedValues.ToArray());
                computerScp.Commit();
                Log.Verbose("Update scp settings done, os = '{0}', version = '{1}'", operatingSystem, m_version);
            }
            else
            {
                Log.Verbose("SCP is up-to-date, nothing changed");
            }
        }

        /// <summary>
        /// Try to reconnect to Active Directory.
        /// </summary>
        private void Reconnect(object state)
        {
            // These paths are filled in by the loads below and deleted after the try block on
            // every path that gets that far. The early returns all happen before any of them is
            // assigned, so nothing is left behind there.
            string zonePipe = null;
            string zoneRolesFile = null;
            string zoneConnectorsFile = null;
            try
            {
                AdGuid initialComputerScp;
                List<Zone> initialZone;
                bool initialHasZoneData;
                bool initialBindingsInitialized;

                // Be sure the reconnect thread can exit if the agent is stopping.
                //
                lock (m_stateMutex)
                {
                    if (CurrentState == AgentState.StopPending || CurrentState == AgentState.Stopped)
                    {
                        Log.Verbose("Stopping reconnect thread because we are stopping the agent");
                        return;
                    }

                    if (string.IsNullOrEmpty(AgentSettings.Version))
                    {
                        // configuration key may be there, but has no content.
                        m_reconnectTimer.Change(AgentSettings.ZoneCheckInterval, Utilities.TimeSpanInfinite);
                        return;
                    }

                    // Remember the starting values
                    initialComputerScp = AgentSettings.ComputerScp;
                    initialZone = m_roleProvider.GetZoneHierarchy();
                    initialHasZoneData = m_roleProvider.HasZoneData;
                    initialBindingsInitialized = m_areBindingsInitialized;
                    // Copy the list so the later comparison with the new hierarchy uses the values
                    // from this moment, even if the role provider replaces or changes its own list
                    // in the meantime.
                    if (initialZone != null)
                        initialZone = new List<Zone>(initialZone);
                }

                //
                // Check if we are joined to an Active Directory domain
                //
                bool joined = ADForest.IsJoined();
                if (!joined || initialComputerScp == null)
                {
                    lock (m_stateMutex)
                    {
                        // Record the new state.
                        CurrentStateDescription = joined ?
                            string.Empty :
                            "Computer is not joined to an Active Directory domain";
                        if (CurrentState != AgentState.Provisioning)
                        {
                            CurrentState = AgentState.Provisioning;

                            // We are changing from running (presumably because the user left the domain) to provisioning,
                            // so we need to clear the cached zone information in the event
                            // logs, the ccs and drive letter background activities.
                            m_refreshLocalInfoTimer.Change(0, Timeout.Infinite);
                            m_refreshCloudInfoTimer.Change(0, Timeout.Infinite);
                        }
                        CurrentComputerScp = null;
                        CurrentZoneCanonicalName = string.Empty;
                        AgentSettings.RescueUserSids = null;
                        m_roleProvider.SetZone(null, null, null, null);
                        // With zoneless MFA enabled, the connector data is kept even without a
                        // zone.
                        if (!AgentSettings.ZonelessMfaEnabled)
                            m_roleProvider.SetZoneConnectors(null, null, null, null);
                        m_reconnectTimer.Change(AgentSettings.ZoneCheckInterval, Utilities.TimeSpanInfinite);
                    }
                    return;
                }

                Log.Verbose("Attempting to connect to joined domain");
                bool joinedConnected = TryConnectDomain();
                AdGuid zoneComputerScp = null;
                List<Zone> zoneHierarchy = null;
                List<Connector> zoneConnectors = null;
                ZoneStatus computerZoneStatus = ZoneStatus.Unknown;
                string zoneConnectionError = string.Empty;
                Dictionary<SerializableSid, RoleAssignmentList> newZoneAssignments = null;
                if (joinedConnected)
                {
                    Log.Verbose("Connected to joined domain");

                    //
                    // Check if our zone is local and if not, whether we can connect to it.
                    //
                    computerZoneStatus = TryConnectZone(initialComputerScp, out zoneComputerScp, out zoneHierarchy, out zoneConnectionError);

                    // If we are connected to the zone, load new data.  First load the roles, then the zone definition.
                    if (computerZoneStatus == ZoneStatus.Connected && zoneHierarchy != null)
                    {
                        // Roles are reloaded only when the hierarchy differs from the snapshot or
                        // no zone data was loaded yet. Otherwise newZoneAssignments stays null and
                        // the provider keeps the data it already has.
                        if (!Zone.IsZoneHierarchyEqual(initialZone, zoneHierarchy) ||
                            !initialHasZoneData)
                        {
                            try
                            {
                                m_roleProvider.LoadZoneHierarchy(zoneHierarchy, out newZoneAssignments, out zoneRolesFile, out zonePipe);
                            }
                            catch (Exception e)
                            {
                                Log.Verbose("Unable to load new zone hierarchy: {0}", e);
                                newZoneAssignments = null;
                            }
                        }

                        Uri tenant = m_roleProvider.GetZoneTenant(zoneHierarchy);
                        AgentSettings.CurrentTenantUrl = tenant == null ? string.Empty : tenant.OriginalString;

                        // Also load the zone connectors, but only when it's tenant has changed
                        if (m_roleProvider.GetZoneTenant(initialZone) != tenant)
                        {
                            try
                            {
                                m_roleProvider.LoadZoneConnectors(zoneHierarchy, out zoneConnectors, out zoneConnectorsFile);
                            }
                            catch (Exception e)
                            {
                                Log.Verbose("Unable to load new zone connectors: {0}", e);
                                zoneConnectors = null;
                            }
                        }
                    }
                }

                lock (m_stateMutex)
                {
                    // The reason we load the zone assignments first and then
                    // check and set the state is to avoid potential deadlock problem in
                    // CheckLogonRequest().
                    Log.Verbose("Updating agent state");
                    Log.Verbose("Binding were initialized: {0}", initialBindingsInitialized);
                    Log.Verbose("Bindings are initialized: {0}", m_areBindingsInitialized);
                    Log.Verbose("Current agent state: {0}", CurrentState);
                    Log.Verbose("Domain connected: {0}", joinedConnected);
                    Log.Verbose("Zone connection status: {0}", computerZoneStatus);
                    Log.Verbose("Configured computer SCP: {0}", AgentSettings.ComputerScp);
                    Log.Verbose("Current computer SCP: {0}", CurrentComputerScp);
                    Log.Verbose(newZoneAssignments == null ? "Do not have new zone assignments" : "Have new zone assignments");

                    //
                    // Change the state information.
                    //
                    if (AgentSettings.ComputerScp == null ||
                        computerZoneStatus == ZoneStatus.NotJoined)
                    {
                        Log.Verbose("Zone is not configured or is invalid");
                        // Zone is not configured or not valid.  We go to provisioning state.
                        m_roleProvider.SetZone(null, null, null, null);
                        m_roleProvider.SetZoneConnectors(null, null, null, null);
                        CurrentComputerScp = null;
                        CurrentZoneCanonicalName = String.Empty;
                        CurrentState = AgentState.Provisioning;
                        // The error text is shown only when an SCP is configured; with no SCP,
                        // being unprovisioned is the expected state.
                        CurrentStateDescription = AgentSettings.ComputerScp == null ? String.Empty : zoneConnectionError;
                        StopBackgroundActivities();

                        // Recheck zone frequently, as a user might arrive to rescue because
                        // they are joining a domain.
                        m_reconnectTimer.Change(AgentSettings.ZoneCheckInterval, Utilities.TimeSpanInfinite);
                    }
                    else if (!joinedConnected || computerZoneStatus == ZoneStatus.NotConnected)
                    {
                        Log.Verbose("Not able to connect to joined domain or zone hierarchy");
                        // Not able to connect to zone, we go to rescue or start mode (if we still have authorization data).
                        if (!object.Equals(CurrentComputerScp, AgentSettings.ComputerScp))
                        {
                            // First make sure zone assignments are cleared, if we change zones.
                            Log.Verbose("Zone has changed, but we don't have zone data yet");
                            m_roleProvider.SetZone(null, null, null, null);
                            m_roleProvider.SetZoneConnectors(null, null, null, null);
                            CurrentComputerScp = AgentSettings.ComputerScp;
                            CurrentZoneCanonicalName = string.Empty;
                        }

                        if (m_roleProvider.HasZoneData)
                        {
                            Log.Verbose("Agent has zone data");
                            // If we already have zone assignments loaded, we can run.
                            CurrentState = AgentState.Disconnected;
                            // If we have completed first-try Ad binding generation.
                            if (m_areBindingsInitialized)
                                CurrentStateDescription = string.Empty;
                            else
                                CurrentStateDescription = "Active Directory bindings are still being initialized";
                        }
                        else
                        {
                            // Rescue is entered only after the binding check had finished before
                            // this pass began. Until then, the current state is left as it is.
                            if(initialBindingsInitialized)
                            {
                                Log.Verbose("Starting rescue mode because we weren't able to load authorization data for the zone");
                                //
                                // Unable to connect to zone and we did not have previous authorization data loaded, go to rescue state.
                                //
                                CurrentStateDescription = "Unable to reach Active Directory domains needed to load authorization data";
                                CurrentState = AgentState.Rescue;
                                CurrentZoneCanonicalName = String.Empty;
                            }
                            else
                            {
                                // staying at current state if we are initializing bindings.
                                Log.Verbose("Still waiting for binding initialization to complete");
                            }
                        }
                        StopBackgroundActivities();

                        // Recheck connection before zone "check" frequently, as a user might arrive to rescue because
                        // the network has become disconnected, or maybe because we haven't completed
                        // our initial connection attempt yet.
                        m_reconnectTimer.Change(AgentSettings.ConnectInterval, Utilities.TimeSpanInfinite);
                    }
                    else
                    {
                        Log.Verbose("Connected to zone domains");
                        //
                        // We are connected to our zone domains.
                        //
                        CurrentZoneCanonicalName = zoneHierarchy.Last().Name;
                        AgentSettings.Zone = zoneComputerScp.ToString();
                        //
                        // If we were able to load new zone assignments, update our role provider with the
                        // new assignments.
                        //
                        if (newZoneAssignments != null)
                        {
                            // CurrentComputerScp is updated only when new assignments were
                            // actually installed. If the reload failed, the old value still marks
                            // the zone whose data is loaded.
                            m_roleProvider.SetZone(zoneHierarchy, newZoneAssignments, zoneRolesFile, zonePipe);
                            CurrentComputerScp = AgentSettings.ComputerScp;
                        }
                        if (zoneConnectors != null)
                        {
                            m_roleProvider.SetZoneConnectors(zoneHierarchy, zoneConnectors, zoneRolesFile, zoneConnectorsFile);
                        }

                        if (!m_roleProvider.HasZoneData)
                        {
                            Log.Verbose("Starting rescue mode because we weren't able to load zone authorization data");
                            //
                            // We were able to connect but didn't load zone assignments and didn't
                            // have prior zone assignments.
                            // Go to rescue state.
                            //
                            CurrentStateDescription = "Unable to reach Active Directory domains needed to load authorization data";
                            CurrentState = AgentState.Rescue;
                            StopBackgroundActivities();
                            // Recheck connection before zone "check" frequently, as a user might arrive to rescue because
                            // the network has become disconnected, or maybe because we haven't completed
                            // our initial connection attempt yet.
                            m_reconnectTimer.Change(AgentSettings.ConnectInterval, Utilities.TimeSpanInfinite);
                        }
                        else
                        {
                            //
                            // We had zone assignments before or were able to load them.
                            // Go to started state (if we weren't already there).
                            //
                            if (CurrentState != AgentState.Connected)
                            {
                                CurrentState = AgentState.Connected;
                                CurrentStateDescription = string.Empty;
                                StartBackgroundActivities();
                            }

                            // Recheck zone less frequently, as the domain is relatively stable.
                            m_reconnectTimer.Change(AgentSettings.ZoneCheckInterval, Utilities.TimeSpanInfinite);
                        }
                    }
                }
                // The SPN is synced after the lock is released, and on every path that reaches
                // this point, including disconnected and rescue.
                if (computerZoneStatus == ZoneStatus.NotJoined)
                    SyncComputerSPN(ChangeZone.RemoveServicePrincipalName);
                else
                    SyncComputerSPN(ChangeZone.AddServicePrincipalName);
            }
            catch (Exception e)
            {
                Log.Verbose("Problem in checking network connections.  Will try again later. {0}", e);
                // Will try again later.
                m_reconnectTimer.Change(AgentSettings.ZoneCheckInterval, Utilities.TimeSpanInfinite);
            }

            // We can clean cache, because we don't use it.
            if (!string.IsNullOrEmpty(zoneRolesFile))
                File.Delete(zoneRolesFile);
            if (!string.IsNullOrEmpty(zonePipe))
                File.Delete(zonePipe);
            if (!string.IsNullOrEmpty(zoneConnectorsFile))
                File.Delete(zoneConnectorsFile);
        }

        /// <summary>
        /// Maps the computer SCP to a zone status and, when the zone is reachable, the chain of
        /// zones from the root down to the computer's zone. It never throws: any unexpected failure
        /// is reported as NotConnected, so the caller goes to rescue or disconnected mode rather
        /// than provisioning.
        /// </summary>
        private ZoneStatus TryConnectZone(AdGuid computerScpGuid, out AdGuid zoneAdGuid, out List<Zone> zoneHierarchy, out string zoneStatusDescription)
        {
            zoneStatusDescription = string.Empty;
            try
            {
                if (computerScpGuid == null)
                {
                    // No ComputerScp => X
                    Log.Verbose("Not joined because ComputerScp is not set");
                    zoneAdGuid = null;
                    zoneHierarchy = null;
                    return ZoneStatus.NotJoined;
                }

                Log.Verbose("Attempting to connect zone");

                // Get machine SAM account name, so we can add it to any request for authentication
                // that we forward to zone domain.
                if (string.IsNullOrEmpty(m_machineSamName) || string.IsNullOrEmpty(m_machineUpn))
                {
                    Type adsType = Type.GetTypeFromCLSID(Zalmevik.Cfw.DirectoryServices.ADSystemInfo.Clsid);
                    IADsADSystemInfo adsInfo = (IADsADSystemInfo)Activator.CreateInstance(adsType);
                    m_machineSamName = NameFormats.TranslateName(adsInfo.ComputerName, NameFormats.ExtendedNameFormat.Distinguished, NameFormats.ExtendedNameFormat.NT4);
                    // For example, "DOMAIN\HOST$" gives "DOMAIN\HOST" in m_machineSamNameWithoutDollar. A name
                    // without a trailing '$' leaves that field unchanged.
                    if (m_machineSamName.Last() == '$')
                    {
                        m_machineSamNameWithoutDollar = m_machineSamName.Substring(0, m_machineSamName.Length - 1);
                    }
                    BindingCache.UsingDomain(m_domain,
                        domain =>
                        {
                            ADComputer computer = domain.FindComputerByDn(DistinguishedName.Get(adsInfo.ComputerName));
                            m_machineUpn = SafeFormat.Format("{0}@{1}", computer.Sam, domain.Name);
                        });
                }


                    //
                    // Try to connect to computer's zone
                    //
                    ZoneStatus computerZoneStatus = GetComputerZone(computerScpGuid, out zoneAdGuid);
                    if (computerZoneStatus == ZoneStatus.NotConnected)
                    {
                        // "No Connection" == X
                        zoneHierarchy = null;
                    }
                    else if (computerZoneStatus == ZoneStatus.NotJoined)
                    {
                        // Not Joined => Provisioning
                        zoneHierarchy = null;
                    }
                    else
                    {
                        // Local => Running
                        try
                        {
                            // The out parameter cannot be captured by the lambda, so its value is
                            // copied into a local first.
                            AdGuid zoneGuid = zoneAdGuid;
                            ADZoneHandle zoneHandle = null;
                            BindingCache.UsingDomain(
                                zoneAdGuid.DomainName, zoneDomain => zoneHandle = zoneDomain.FindGuid(zoneGuid));
                            Zone zone = m_roleSource.GetZone(zoneHandle);

                            // Walk up the zone hierarchy to find out if this zone
                            // or any of its parents are inactive.
                            zoneHierarchy = new List<Zone>();
                            Zone parentZone = zone;
                            while (true)
                            {
                                // Inserting at index 0 while walking upward leaves the root first
                                // and the computer's zone last. For example, with child C, parent
                                // B and root A, the list is [A, B, C]. The walk ends at the first
                                // zone with an empty parent handle.
                                zoneHierarchy.Insert(0, parentZone);
                                if (string.IsNullOrEmpty(parentZone.ParentZoneHandle))
                                {
                                    break;
                                }
                                parentZone = m_roleSource.GetZone(parentZone.ParentZoneHandle);
                            }
                        }
                        catch (ZoneNotFoundException e)
                        {
                            Log.Verbose("Zone not found: {0}", e);
                            zoneHierarchy = null;
                            computerZoneStatus = ZoneStatus.NotJoined;
                            zoneStatusDescription = Resources.ZoneOrAncestorsNotFound;
                        }
                    }

                return computerZoneStatus;
            }
            catch (Exception e)
            {
                //
                // No connection, return null to trigger rescue
                //
                Log.Verbose("Unable to connect to the zone.  Will try again later. {0}", e);
                zoneAdGuid = null;
                zoneHierarchy = null;
                return ZoneStatus.NotConnected;
            }
        }

        private event Action<bool> CacheRefreshDone;

        // Refresh role source cache.
        private void CacheRefresh(object state)
        {
            Log.Verbose("Refreshing cached authorization information");

            IRoleProvider roleProvider;
            lock (m_stateMutex)
            {
                if (CurrentState != AgentState.Connected)
                {
                    Log.Verbose("Stopping cache refresh because we're not in running state");
                    // Don't schedule another run, obviously...
                    return;
                }
                roleProvider = GetRoleProvider();
            }

            bool succeed = false;
            try
            {
                // Create a private copy of recent logons
                List<SecurityIdentifier> sidsCopy;
                lock (m_recentLogons)
                {
                    sidsCopy = new List<SecurityIdentifier>(m_recentLogons.Sids);
                }
                roleProvider.RefreshCache(sidsCopy, AgentSettings.CacheRefreshAge);
                succeed = true;
                Log.Verbose("Completed refreshing cached authorization information");
            }
            catch(Exception e)
            {
                Log.Verbose("Problem refreshing cache: {0}", e);
            }
            finally
            {
                try
                {
                    lock (m_stateMutex)
                    {
                        // Only reschedule if we are still in Running state.
                        if (CurrentState == AgentState.Connected)
                            m_cacheRefreshTimer.Change(AgentSettings.CacheRefreshInterval, Utilities.TimeSpanInfinite);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Unable to set cache refresh timer: {0}", e);
                }
            }

            // The event is raised after rescheduling and outside the state lock, on both success
            // and failure. The argument says which one it was.
            if (CacheRefreshDone != null)
            {
                CacheRefreshDone(succeed);
            }
        }

        /// <summary>
        /// Removes cached request, token and pipe data older than CleanStaleDataAge. The timer is
        /// rescheduled even if the cleanup throws.
        /// </summary>
        private void CleanStaleData(object state)
        {
            try
            {
                Log.Verbose("Cleaning up stale data");

                TimeSpan cleanAge = AgentSettings.CleanStaleDataAge;

                // Clean expired requests and pipes.
                lock (m_pendingServerRequests) { m_pendingServerRequests.Clean(cleanAge); }
                lock (m_loopBackInfo) { m_loopBackInfo.Clean(cleanAge); }
                lock (m_accessTokenInfo) { m_accessTokenInfo.Clean(cleanAge); }
                lock (m_processInfo) { m_processInfo.Clean(cleanAge); }
                lock (m_redirectPipes)
                {
                    // ToList takes a copy of the keys, so entries can be removed while looping.
                    foreach (int processId in m_redirectPipes.Keys.ToList())
                    {
                        try
                        {
                            // GetProcessById throws ArgumentException when no process has that id.
                            // The process is only opened to test whether it exists.
                            using (Process p = Process.GetProcessById(processId))
                            {
                            }
                        }
                        catch (ArgumentException)
                        {
                            // Process is already dead.
                            foreach (PipeStream stream in m_redirectPipes[processId])
                            {
                                stream.Close();
                                stream.Dispose();
                            }
                            m_redirectPipes.Remove(processId);
                        }
                    }
                }

                // Clean suspend process token
                lock (m_suspendedAppSid)
                {
                    foreach (int threadId in m_suspendedAppSid.Keys.ToList())
                    {
                        IntPtr openThreadToken = IntPtr.Zero;
                        try
                        {
                            // THREAD_QUERY_INFORMATION is 0x40
                            openThreadToken = OpenThread(0x40, false, (UInt32) threadId);
                            // Any failure to open the thread is treated as the thread having
                            // ended, and its entry is removed.
                            if ( openThreadToken == IntPtr.Zero )
                            {
                                // Thread already dead, remove it from cache
                                m_suspendedAppSid.Remove(threadId);
                                continue;
                            }
                        }
                        finally
                        {
                            // The handle is opened only to test whether the thread exists, so it
                            // is always closed, including on the continue path.
                            if (openThreadToken != IntPtr.Zero)
                                CloseHandle(openThreadToken);
                        }
                    }
                }

                // Clean dz enabled targets.
                this.m_dzEnabledTargets.CleanCache(cleanAge);

                Log.Verbose("Completed cleanup of stale data");
            }
            catch(Exception e)
            {
                Log.Verbose("Problem cleaning up stale data: {0}", e);
            }

            try
            {
                m_cleanStaleDataTimer.Change(AgentSettings.CleanStaleDataInterval, Utilities.TimeSpanInfinite);
            }
            catch (Exception e)
            {
                Log.Error("Unable to set clean stale data timer: {0}", e);
            }
        }

        // Check domain bindings and local host DS (if DC) periodically.
        // Local host DS is used for RunAs user/group authorization fetching.
        private void CheckBindings(object state)
        {
            try
            {
                // Check if we are joined to Active Directory, in case we have just joined.
                if (!m_isJoined)
                {
                    m_isDomainController = DomainController.IsLocalMachineDomainController();
                    if (!m_isDomainController && !ADForest.IsJoined())
                    {
                        Log.Verbose("This machine is not joined to Active Directory");
                        lock (m_stateMutex)
                        {
                            m_bindingCheckTimer.Change(AgentSettings.BindingCheckInterval, Utilities.TimeSpanInfinite);
                        }
                        return;
                    }
                }
                m_isJoined = true;

                if (m_isDomainController)
                {
                    // Try to connect to the local host ADS domain
                    string dn = SafeFormat.Format("LDAP://{0}/RootDSE", m_localhost);
                    try
                    {
                        using (var entry = DirectoryEntryHelper.GetDirectoryEntry(dn, null, null, System.DirectoryServices.AuthenticationTypes.Secure))
                        {
                            BindingCache.TryBindDirectoryEntry(entry);
                            Log.Verbose("Local directory services are available");
                        }
                    }
                    catch (Exception e)
                    {
                        // Unable to connect, must wait for local DS to complete starting.
                        throw new Exception(SafeFormat.Format("Not able to connect to local directory services yet: {0}", e));
                    }
                }

                // The stopwatch is not running on the first pass, so the first check always does a
                // full Reload. After that, a Reload happens only once ForestTrustsExpiration has
                // passed; otherwise a cheaper Refresh is done.
                if (!m_forestTrustsAge.IsRunning || m_forestTrustsAge.Elapsed > AgentSettings.ForestTrustsExpiration)
                {
                    Log.Verbose("Reloading bindings");
                    BindingCache.Reload();
                    m_forestTrustsAge.Reset();
                    m_forestTrustsAge.Start();
                }
                else
                {
                    Log.Verbose("Refreshing bindings");
                    BindingCache.Refresh();
                }

                Log.Verbose("Done checking bindings");
                // Reconnect reads this flag to choose between rescue mode and waiting. It is set
                // only after a check succeeds.
                m_areBindingsInitialized = true;
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to check bindings: {0}", e);
            }

            try
            {
                lock (m_stateMutex)
                {
                    m_bindingCheckTimer.Change(AgentSettings.BindingCheckInterval, Utilities.TimeSpanInfinite);
                }
            }
            catch (Exception e)
            {
                Log.Error("Unable to set binding check timer: {0}", e);
            }
        }
    }
}
