/*
 * Keeps the agent's authorization data (access token info, SID and name mappings, assignees, role
 * assignments, role definitions, rights, zone hierarchy and connectors) in caches under the
 * agent's cache directory, and answers zone, tenant and connector queries from them. The
 * constructor restores that state from disk only when the computer's domain, DN, SAM and SID
 * settings are all present, and otherwise empties the cache; a load failure also empties it unless
 * the settings demand failing. Zone loading writes new hierarchy and assignment files under fresh
 * GUID-prefixed names and hands their paths back to the caller. Tenant lookup walks from the last
 * zone of a hierarchy up through parent zones fetched from the role source. m_zoneMutex guards
 * reads of the zone hierarchy and updates to connector status.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Security.Principal;
using System.DirectoryServices;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Agent.Common;
using System.IO;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Net;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public partial class MemoryRoleProvider: IRoleProvider, IDisposable
    {
        private readonly SecurityIdentifier NetworkSid = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);

        /// <summary>
        /// Flag set combining enabled, mandatory and enabled-by-default, fixed at compile time as a
        /// constant.
        /// </summary>
        private const GroupAttributes DefaultGroupAttributes = GroupAttributes.Enabled
            | GroupAttributes.Mandatory
            | GroupAttributes.EnabledByDefault;

        private const string AllAdAccounts = "All Active Directory accounts";
        private const string AllLocalWindowsAccounts = "All local Windows accounts";

        private bool m_disposed = false;
        /// <summary>
        /// The PersistentCacheDictionary fields below are each backed by one file in the cache
        /// directory and are opened only in the constructor's loading branch.
        /// </summary>
        private PersistentCacheDictionary<AccessTokenInfo> m_accessTokenInfo;
        private PersistentCacheDictionary<SamName> m_sids;
        private PersistentCacheDictionary<SerializableSid> m_names;
        private PersistentCacheDictionary<Assignee> m_assignees;
        /// <summary>
        /// Null means the computer was not joined to a zone when the cache was last saved; the
        /// constructor also sets it to null when the local role assignments file is missing.
        /// </summary>
        private List<Zone> m_zoneHierarchy;
        private PersistentCacheDictionary<RoleAssignmentList> m_roleAssignments;
        private PersistentCacheDictionary<RoleDefinition> m_roleDefinitions;
        /// <summary>
        /// In-memory reverse index of m_roleDefinitions, mapping a role reference back to the cache
        /// key it is stored under; it is not persisted and is rebuilt in the constructor.
        /// </summary>
        private Dictionary<RoleReference, string> m_roleHandles;
        private PersistentCacheDictionary<Right> m_rights;
        /// <summary>
        /// Keyed by each assignment list's own Sid; null when no zone was joined or when the file
        /// on disk had an incompatible version.
        /// </summary>
        private Dictionary<SerializableSid, RoleAssignmentList> m_localRoleAssignments;
        /// <summary>
        /// Keyed by connector Guid; UpdateConnectorStatus only replaces existing entries, so the
        /// set of keys comes from InitializeConnectorStatus.
        /// </summary>
        private Dictionary<Guid, ConnectorStatus> m_connectorsStatus;
        private List<Connector> m_connectors;
        private string m_domain;
        private string m_machineDN;
        private string m_localhost;
        private string m_machineSam;
        private string m_machineName;
        private SecurityIdentifier m_machineSid;

        private readonly IRoleSource m_roleSource;
        private readonly IAgentState m_agentState;
        private readonly object m_zoneMutex = new object();

        /// <summary>
        /// The provider counts as connected only while the agent state is Connected.
        /// </summary>
        private bool IsConnected
        {
            get { return m_agentState.GetAgentState() == AgentState.Connected; }
        }

        public MemoryRoleProvider(IAgentState agentState, IRoleSource roleSource)
        {
            // Both dependencies are checked before any directory or file on disk is touched.
            if (agentState == null)
                throw new ArgumentNullException("agentState");
            if (roleSource == null)
                throw new ArgumentNullException("roleSource");

            m_agentState = agentState;
            m_roleSource = roleSource;

            // CreateDirectory does nothing when the folder already exists, so these calls are safe
            // to repeat and run before any cache path is used.
            Directory.CreateDirectory(AgentSettings.CacheDirectory);
            Directory.CreateDirectory(AgentSettings.CorruptCacheDirectory);

            // All four settings are needed together; if any one is missing, the stored cache
            // cannot be tied to this computer and is discarded.
            if (String.IsNullOrEmpty(AgentSettings.Domain) ||
                String.IsNullOrEmpty(AgentSettings.ComputerDn) ||
                String.IsNullOrEmpty(AgentSettings.ComputerSam) ||
                AgentSettings.ComputerSid == null)
            {
                Log.Verbose("Computer registry entries are not set.");
                EmptyCache(false);
            }
            else
            {
                var localRoleAssignmentsFilePath = Path.Combine(AgentSettings.CacheDirectory, FileNames.LocalRoleAssignments);
                try
                {
                    m_domain = AgentSettings.Domain;
                    m_machineDN = AgentSettings.ComputerDn;
                    m_machineSam = AgentSettings.ComputerSam;
                    m_machineSid = AgentSettings.ComputerSid;
                    m_machineName = Environment.MachineName;
                    // Resolving an empty host name returns the local machine's entry; a DNS
                    // failure throws into the outer catch and leads to the empty-cache path.
                    m_localhost = System.Net.Dns.GetHostEntry(String.Empty).HostName.ToLower();

                    // A null result is read as not joined to any zone.
                    m_zoneHierarchy = CacheUtilities.LoadZoneHierarchy(Path.Combine(AgentSettings.CacheDirectory, FileNames.ZoneHierarchy));
                    if (m_zoneHierarchy == null)
                    {
                        m_localRoleAssignments = null;
                        Log.Verbose("Not joined to zone last time cache was saved");
                    }
                    else
                    {
                        Log.Verbose("Last time cache was saved the computer was joined to {0}",
                            m_zoneHierarchy.Select(zone => zone.ZoneHandle).ToArray().ListToString());
                        // The hierarchy is kept only if its local role assignments file also
                        // exists; otherwise both are treated as absent and the hierarchy file is
                        // deleted, so the two never survive apart.
                        if (File.Exists(localRoleAssignmentsFilePath))
                        {
                            try
                            {
                                // If two loaded lists carry the same Sid, the later one overwrites
                                // the earlier.
                                m_localRoleAssignments = new Dictionary<SerializableSid, RoleAssignmentList>();
                                foreach (var assignment in CacheUtilities.LoadLocalRoleAssignments(localRoleAssignmentsFilePath))
                                {
                                    m_localRoleAssignments[assignment.Sid] = assignment;
                                }
                                Log.Verbose("Loaded local role assignments from disk");
                            }
                            catch (IncompatibleVersionException e)
                            {
                                // Only a version mismatch is handled here: the file is deleted and
                                // assignments become null while the zone hierarchy is kept; any
                                // other error reaches the outer catch.
                                Log.Verbose("Removing incompatible cache file {0}: {1}", localRoleAssignmentsFilePath, e);
                                m_localRoleAssignments = null;
                                File.Delete(localRoleAssignmentsFilePath);
                            }
                        }
                        else
                        {
                            Log.Verbose("Missing local role assignments.  Ignoring zone hierarchy data");
                            m_zoneHierarchy = null;
                            File.Delete(Path.Combine(AgentSettings.CacheDirectory, FileNames.ZoneHierarchy));
                        }
                    }

                    // load connectors
                    var connectorsFilePath = Path.Combine(AgentSettings.CacheDirectory, FileNames.Connectors);
                    // Without this file, m_connectors and m_connectorsStatus stay null, and
                    // GetConnectorStatus then calls RefreshCloudInfo.
                    if (File.Exists(connectorsFilePath))
                    {
                        m_connectors = CacheUtilities.LoadConnectors(Path.Combine(AgentSettings.CacheDirectory, FileNames.Connectors));
                        m_connectorsStatus = InitializeConnectorStatus(m_connectors);
                        Log.Verbose("Loaded connectors from disk: count={0}", m_connectors != null ? m_connectors.Count : 0);
                    }

                    // FileMode.OpenOrCreate lets a missing cache file start as an empty cache
                    // instead of raising an error.
                    m_accessTokenInfo = new PersistentCacheDictionary<AccessTokenInfo>(Path.Combine(AgentSettings.CacheDirectory, FileNames.Tokens), FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength);
                    m_sids = new PersistentCacheDictionary<SamName>(Path.Combine(AgentSettings.CacheDirectory, FileNames.Sids), FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength);
                    m_names = new PersistentCacheDictionary<SerializableSid>(Path.Combine(AgentSettings.CacheDirectory, FileNames.Names), FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength);
                    m_assignees = new PersistentCacheDictionary<Assignee>(Path.Combine(AgentSettings.CacheDirectory, FileNames.Assignees), FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength);
                    m_roleAssignments = new PersistentCacheDictionary<RoleAssignmentList>(Path.Combine(AgentSettings.CacheDirectory, FileNames.RoleAssignments), FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength);
                    m_roleDefinitions = new PersistentCacheDictionary<RoleDefinition>(Path.Combine(AgentSettings.CacheDirectory, FileNames.RoleDefinitions), FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength);
                    m_rights = new PersistentCacheDictionary<Right>(Path.Combine(AgentSettings.CacheDirectory, FileNames.Rights), FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength);
                    m_roleHandles = new Dictionary<RoleReference, string>();
                    // Each key is read back on its own, and a failure on one entry is swallowed so
                    // that a single unreadable definition does not abort the whole load; if two
                    // definitions share a RoleReference, the handle enumerated last wins.
                    foreach (var handle in m_roleDefinitions.Keys)
                    {
                        try
                        {
                            RoleDefinition roleDefinition;
                            if (m_roleDefinitions.TryGetValue(handle, out roleDefinition))
                                m_roleHandles[roleDefinition.RoleReference] = handle;
                        }
                        catch (Exception)
                        {
                            // Silently ignored.
                        }
                    }
                }
                catch (Exception e)
                {
                    // A bare throw rethrows with the original stack, so the constructor fails;
                    // otherwise the error is logged and everything is reset.
                    if (AgentSettings.FailOnCorruptCache)
                        throw;
                    Log.Error("Unable to load cache from disk.  Cache will be reloaded from Active Directory.  Details: {0}", e);
                    EmptyCache(true);
                }
            }
        }

        public List<Zone> GetZoneHierarchy()
        {
            // The caller receives the shared list itself, not a copy.
            lock (m_zoneMutex)
            {
                return m_zoneHierarchy;
            }
        }

        public List<ConnectorStatus> GetConnectorStatus()
        {
            // FirstOrDefault returns null for an empty list too, so an empty or missing connector
            // list triggers RefreshCloudInfo before status is read.
            if (m_connectors == null || m_connectors.FirstOrDefault() == null)
            {
                RefreshCloudInfo();
            }

            // Entries are cloned so callers cannot change the stored status objects; a missing
            // status map yields an empty list, never null.
            return m_connectorsStatus == null ? new List<ConnectorStatus>()
                : m_connectorsStatus
                    .Select(e => e.Value.Clone())
                    .ToList();
        }

        public void UpdateConnectorStatus(List<ConnectorStatus> status)
        {
            // With no status map there is nothing to update, so incoming status is dropped.
            if (status == null || m_connectorsStatus == null)
                return;

            lock (m_zoneMutex)
            {
                foreach (var connectorStatus in status)
                {
                    // Status for a Guid not already present is ignored, and a clone is stored
                    // instead of the caller's object.
                    if (m_connectorsStatus.ContainsKey(connectorStatus.Connector.Guid))
                    {
                        m_connectorsStatus[connectorStatus.Connector.Guid] = connectorStatus.Clone();
                    }
                }
            }
        }

        /// <summary>
        /// With a null hierarchy all three outputs are null. Otherwise LoadLocalInfo builds the
        /// assignments, and both the hierarchy and the assignments are written to new files named
        /// with a fresh GUID followed by the usual file name, so existing cache files are never
        /// overwritten here; the caller gets the paths.
        /// </summary>
        public void LoadZoneHierarchy(List<Zone> zoneHierarchy,
                                      out Dictionary<SerializableSid, RoleAssignmentList> zoneAssignments,
                                      out string zoneHierarchyFilePath,
                                      out string zoneAssignmentsFilePath)
        {
            Log.Verbose("Loading zone data for zone hierarchy {0}",
                        zoneHierarchy == null ? "<none>" : zoneHierarchy.ListToString());

            if (zoneHierarchy == null)
            {
                zoneHierarchyFilePath = null;
                zoneAssignments = null;
                zoneAssignmentsFilePath = null;
            }
            else
            {
                Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments = null;
                LoadLocalInfo(AgentSettings.CacheRefreshAge, zoneHierarchy, out localRoleAssignments);

                zoneHierarchyFilePath = Path.Combine(AgentSettings.CacheDirectory, Guid.NewGuid().ToString() + FileNames.ZoneHierarchy);
                zoneAssignmentsFilePath = Path.Combine(AgentSettings.CacheDirectory, Guid.NewGuid().ToString() + FileNames.LocalRoleAssignments);
                try
                {
                    CacheUtilities.SaveZoneHierarchy(zoneHierarchyFilePath, zoneHierarchy);
                    CacheUtilities.SaveLocalRoleAssignments(zoneAssignmentsFilePath, localRoleAssignments.Values);

                    zoneAssignments = localRoleAssignments;
                }
                catch
                {
                    // File.Delete does not throw when a file was never created, so both deletions
                    // run even if the first save failed; the original exception is then rethrown.
                    File.Delete(zoneHierarchyFilePath);
                    File.Delete(zoneAssignmentsFilePath);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads domain, DN, SAM and SID, preferring live sources and writing each value found back
        /// to AgentSettings; when a source fails, the value stored earlier in the settings is used
        /// instead.
        /// </summary>
        private void LoadComputerInfo()
        {
            m_machineName = Environment.MachineName;
            // ADSystemInfo is created as a COM object from its class ID; its properties can throw
            // COMException, which is handled per property below.
            Type type = Type.GetTypeFromCLSID(ADSystemInfo.Clsid);
            IADsADSystemInfo adSystemInfo = (IADsADSystemInfo)Activator.CreateInstance(type);
            try
            {
                m_domain = adSystemInfo.DomainDnsName;
                AgentSettings.Domain = m_domain;
            }
            catch (COMException e)
            {
                Log.Verbose("Getting machine domain from registry: {0}", e);
                m_domain = AgentSettings.Domain;
            }
            try
            {
                m_machineDN = adSystemInfo.ComputerName;
                AgentSettings.ComputerDn = m_machineDN;
            }
            catch (COMException e)
            {
                Log.Verbose("Getting machine DN from registry: {0}", e);
                m_machineDN = AgentSettings.ComputerDn;
            }
            m_localhost = System.Net.Dns.GetHostEntry(String.Empty).HostName.ToLower();
            
            try
            {
                var dn = DistinguishedName.Get(m_machineDN);
                // The SAM and SID come from the computer's AD object, bound by its distinguished
                // name within the domain.
                BindingCache.UsingDomain(
                   m_domain,
                   (ADDomain domain) =>
                   {
                       ADValueCollection values = domain.GetBoundObject(dn).Attributes["sAMAccountName"].Values;
                       m_machineSam = (String)values[0];
                       AgentSettings.ComputerSam = m_machineSam;

                       // The first objectSid value is a binary SID that is parsed starting at
                       // offset 0.
                       byte[] sid = (byte[])(values = domain.GetBoundObject(dn).Attributes["objectSid"].Values)[0];
                       m_machineSid = new SecurityIdentifier(sid, 0);
                       AgentSettings.ComputerSid = m_machineSid;
                   });
                if (! string.IsNullOrEmpty(m_machineSam))
                    AgentSettings.ComputerSam = m_machineSam;
                if (m_machineSid != null)
                    AgentSettings.ComputerSid = m_machineSid;
            }
            catch (Exception e)
            {
                // Any failure here, including an empty attribute collection, falls back to the
                // stored SAM and SID.
                Log.Verbose("Problem getting computer SID and SAM from AD: {0}", e);
                m_machineSam = AgentSettings.ComputerSam;
                m_machineSid = AgentSettings.ComputerSid;
            }

            // After all fallbacks, a value that is still missing makes the method throw, checked
            // in the order domain, DN, SAM, SID.
            if (String.IsNullOrEmpty(m_domain))
                throw new Exception("Unable to determine computer's domain");
            if (String.IsNullOrEmpty(m_machineDN))
                throw new Exception("Unable to determine computer's DN");
            if (String.IsNullOrEmpty(m_machineSam))
                throw new Exception("Unable to determine our computer SAM");
            if (m_machineSid == null)
                throw new Exception("Unable to determine our computer SID");
        }

        /// <summary>
        /// Only the path is made up here; no file is written, and the connectors come from
        /// LoadConnectors.
        /// </summary>
        public void LoadZoneConnectors(List<Zone> zoneHierarchy,
                                       out List<Connector> zoneConnectors,
                                       out string zoneConnectorsFilePath)
        {
            zoneConnectorsFilePath = Path.Combine(AgentSettings.CacheDirectory, Guid.NewGuid().ToString() + FileNames.Connectors);
            zoneConnectors = LoadConnectors(zoneHierarchy);
        }

        /// <summary>
        /// With no zone, the zoneless tenant setting is used, and a malformed URI is logged and
        /// returns null. Otherwise the search starts from the last zone in the list and follows
        /// ParentZoneHandle until a zone has a Tenant. Example: if the last zone C has no tenant
        /// and its parent B has tenant T, T is returned.
        /// </summary>
        public Uri GetZoneTenant(List<Zone> zoneHierarchy)
        {
            Uri tenantUrl = null;
            if(zoneHierarchy == null)
            {
                // not part of a zone
                // check if default setting is present
                try
                {
                    if (!string.IsNullOrEmpty(AgentSettings.ZonelessTenantUrl))
                        tenantUrl = new Uri(AgentSettings.ZonelessTenantUrl);
                }
                catch (UriFormatException e)
                {
                    Log.Error("Invalid tenant uri string: {0} : {1}", AgentSettings.ZonelessTenantUrl, e);
                }

                return tenantUrl;
            }

            // Last() throws InvalidOperationException on an empty list; the null test cannot be
            // true here because null was handled above.
            var zone = (zoneHierarchy == null) ? null : zoneHierarchy.Last();
            if(zone != null)
            {
                // Getting a fresh copy of the zone
                try
                {
                    // The zone is fetched again from the role source so its tenant and parent
                    // reflect current data; if the fetch fails, the method returns null.
                    zone = m_roleSource.GetZone(zone.ZoneHandle);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to get the zone - '{0}'. Reason: {1}",
                              zone.ZoneHandle, e);
                    zone = null;
                }
            }

            while (zone != null)
            {
                if(zone.Tenant != null)
                {
                    tenantUrl = zone.Tenant;
                    break;
                }

                try
                {
                    // An empty parent handle ends the walk, and the method returns null when no
                    // zone in the chain has a tenant.
                    zone = String.IsNullOrEmpty(zone.ParentZoneHandle) ? null : m_roleSource.GetZone(zone.ParentZoneHandle);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to get the zone - '{0}'. Reason: {1}",
                              zone.ParentZoneHandle, e);
                    zone = null;
                }
            }

            return tenantUrl;
        }
    }

}
