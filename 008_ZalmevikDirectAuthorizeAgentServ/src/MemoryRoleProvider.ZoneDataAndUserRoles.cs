using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public partial class MemoryRoleProvider : IRoleProvider, IDisposable
    {
        #region ZoneData
        List<Connector> LoadConnectors(List<Zone> zoneHierarchy)
        {
            IEnumerable<DirectoryObject> scps = null;
            ADForest forest = null;
            try
            {
                var tenantUri = GetZoneTenant(zoneHierarchy);
                var url = !string.IsNullOrEmpty(AgentSettings.TenantUrlOveride) ? AgentSettings.TenantUrlOveride : (tenantUri != null ? 
                    $"{tenantUri.Scheme}{Uri.SchemeDelimiter}{tenantUri.Host}:{tenantUri.Port}/" : null);
                
                // Only service connection points named "proxy" with HTTPS, IWA and the web proxy
                // all switched on are considered, so connectors missing any of these keywords are
                // never loaded.
                var filter = SearchFilter.And(SearchFilter.IsClass(ClassType.Scp),
                    SearchFilter.EqualityMatch(AttributeType.CommonName, "proxy"),
                    SearchFilter.Contains(AttributeType.Keywords, $"{"zalmevik.core.iwa.usehttps"}:True"),
                    SearchFilter.Contains(AttributeType.Keywords, $"{"zalmevik.core.iwa.enabled"}:True"),
                    SearchFilter.Contains(AttributeType.Keywords, $"{"zalmevik.core.webproxyenabled"}:True"));

                var connectors = new List<Connector>();
                // Without a tenant URL the search is not narrowed by cloud URL, and connectors of
                // any tenant may be found; the final tenant check then decides.
                if (!string.IsNullOrEmpty(url))
                {
                    filter = SearchFilter.And(filter, SearchFilter.Contains(AttributeType.Keywords, $"{"zalmevik.core.cloudurl"}:{url}"));
                }

                // The shared binding cache is preferred; a local forest is created and connected
                // only when the cache is not ready, and that forest is disposed in finally.
                if (BindingCache.IsInitialized())
                {
                    BindingCache.UsingForest(null, (domain, bindingForest) =>
                    {
                        scps = bindingForest.Find(filter, true, AttributeType.Keywords);
                    });
                }
                else
                {
                    forest = Zalmevik.Cfw.DirectoryServices.ActiveDirectory.ADForest.CreateInstance();
                    forest.Connect();
                    scps = forest.Find(filter, true, AttributeType.Keywords);
                    Log.Verbose("Bindings not ready, load connectors from local forest.");
                }

                foreach (var scp in scps)
                {
                    // A failure on one connector is logged and skipped, so one bad SCP does not
                    // stop the rest from loading.
                    try
                    {
                        var fqdn = GetConnectorFqdn(scp);

                        // Basic connector info
                        var connector = new Connector(scp.ObjectGuid);
                        var cloudUrl = AuthorizationStore.GetKeywordValue(scp, AttributeType.Keywords, "zalmevik.core.cloudurl");
                        // An empty cloudurl keyword gives a null tenant rather than letting new
                        // Uri throw.
                        connector.Tenant = string.IsNullOrEmpty(cloudUrl) ? null : new Uri(AuthorizationStore.GetKeywordValue(scp, AttributeType.Keywords, "zalmevik.core.cloudurl"));
                        connector.IsIwaEnabled = true;

                        // IWA proxy info
                        connector.IwaHostName = !string.IsNullOrEmpty(fqdn) ? fqdn : AuthorizationStore.GetKeywordValue(scp, AttributeType.Keywords, "zalmevik.core.iwa.hostname");
                        // TryParse leaves the port at 0 when the keyword is missing or not a
                        // number.
                        uint.TryParse(AuthorizationStore.GetKeywordValue(scp, AttributeType.Keywords, "zalmevik.core.iwa.httpport"), out connector.Port);
                        uint.TryParse(AuthorizationStore.GetKeywordValue(scp, AttributeType.Keywords, "zalmevik.core.iwa.httpsport"), out connector.SecurePort);
                        connector.IsHttpsEnabled = true;

                        // Web Proxy info
                        var proxy = AuthorizationStore.GetKeywordValue(scp, AttributeType.Keywords, "zalmevik.core.webproxy");
                        // 8080 is the port used when the webproxy keyword has no parsable port;
                        // "host:9090" gives 9090, while "host" or "host:x" keeps 8080.
                        int port = 8080;
                        if (!string.IsNullOrEmpty(proxy))
                        {
                            var splits = proxy.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                            // Only a value with exactly one colon is parsed; anything with more
                            // parts keeps the default port.
                            if (splits.Length == 2)
                            {
                                if (Int32.TryParse(splits[1], out var p))
                                {
                                    port = p;
                                }
                            }      
                        }
                        // When the computer FQDN is known it replaces the proxy host but keeps the
                        // parsed port, e.g. "srv.corp.local:9090"; otherwise the raw keyword value
                        // is used unchanged.
                        connector.WebProxy = !string.IsNullOrEmpty(fqdn) ? $"{fqdn}{":"}{port}" : proxy;
                        connector.IsProxyEnable = true;

                        // Mobile proxy info
                        connector.Site = AuthorizationStore.GetKeywordValue(scp, AttributeType.Keywords, "zalmevik.mobile.proxysite");

                        connectors.Add(connector);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed to load connector at {0} : {1}", scp.DN, ex);
                    }
                }

                // First() throws on an empty list, so with no usable SCPs the outer catch logs and
                // the method returns null.
                var uri = connectors.First().Tenant;

                // Connectors are returned only when every one points to the same tenant as the
                // first; any mismatch, including a mix of null and set tenants, yields null.
                return connectors.All(conn => conn.Tenant == uri) ? connectors : null;
            }
            catch (Exception ex)
            {
                Log.Verbose("Failed to find connectors in local forest: {0}", ex);
            }
            finally
            {
                if (scps != null)
                {
                    foreach (var scp in scps)
                    {
                        // Each found directory object is disposed here, whether or not its
                        // connector was built, so connectors must not keep a reference to an scp.
                        scp?.Dispose();
                    }
                    ((IDisposable)scps).Dispose();
                }
                // The forest exists only when bindings were not initialized; when the binding
                // cache was used, the cache still owns its forest and it is left alone.
                if (forest != null)
                {
                    forest.Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the connector host name, preferring the parent computer's dNSHostName and
        /// falling back to the mobile proxy URI; returns null when neither is available.
        /// </summary>
        private string GetConnectorFqdn(DirectoryObject scp)
        {
            // Get hostname from dnsHostname attribute of parent computer object
            string fqdn = null;
            // The parent object is disposed once its host name has been read.
            using (var computer = scp.Parent)
            {
                if (computer != null && computer.Properties.ContainsKey(AttributeType.DnsHostName))
                {
                    fqdn = (string)computer.Properties[AttributeType.DnsHostName];
                    Log.Verbose("Get connector fqdn from dnsHostName: {0}", fqdn);
                }
                else
                {
                    Log.Error("Missing connector computer object: {0}", scp.DN);
                }
            }

            // Get hostname from mobile keyword in case computer account was not found.
            if (string.IsNullOrEmpty(fqdn))
            {
                var mobileUrl = AuthorizationStore.GetKeywordValue(scp, AttributeType.Keywords, "zalmevik.mobile.proxyUri");
                if (!string.IsNullOrEmpty(mobileUrl))
                {
                    var host = string.Empty;
                    var parts = mobileUrl.Split(new[] { "://" }, StringSplitOptions.None);
                    if (parts.Length == 1) { host = parts[0]; }
                    else if (parts.Length > 1) { host = parts[1]; }
                    var index = host.IndexOf(":");
                    // A port after the host is cut off, giving "Host.Corp" and then "host.corp"; a
                    // path with no port stays attached.
                    if (index > 0)
                    {
                        host = host.Substring(0, index);
                    }
                    fqdn = host.ToLower();
                    Log.Verbose("Get connector fqdn from mobile proxy uri: {0}", fqdn);
                }
            }

            return fqdn;
        }

        /// <summary>
        /// Sets the zone hierarchy and role assignments for zone-based role verification.
        /// </summary>
        /// <param name="zoneHierarchy">The zone hierarchy.</param>
        /// <param name="zoneAssignments">The zone role assignments.</param>
        /// <param name="zoneHierarchyFilePath">The zone hierarchy file path where the zone hierarchy was loaded from.</param>
        /// <param name="zoneAssignmentsFilePath">The zone assignments file path where the role assignments were loaded from.</param>
        public void SetZone(List<Zone> zoneHierarchy, Dictionary<SerializableSid, RoleAssignmentList> zoneAssignments, string zoneHierarchyFilePath, string zoneAssignmentsFilePath)
        {
            // Hierarchy, assignments and their cache files are swapped under one lock so readers
            // never see a new hierarchy with old assignments.
            lock (m_zoneMutex)
            {
                // With an unchanged hierarchy the current assignments are kept and only filled in
                // when none were loaded yet, so a later load with the same hierarchy does not
                // replace them.
                if (Zone.IsZoneHierarchyEqual(zoneHierarchy, m_zoneHierarchy))
                {
                    Log.Verbose("Zone hierarchy has not changed");
                    // Replace the zone role assignments if it hadn't been loaded (e.g. zone hierarchy is null).
                    if (m_localRoleAssignments == null && zoneAssignments != null)
                    {
                        // Update the role assignment
                        Log.Verbose("Switching in new zone assignments");
                        m_localRoleAssignments = zoneAssignments;
                        ReplaceFile(zoneAssignmentsFilePath, Path.Combine(AgentSettings.CacheDirectory, FileNames.LocalRoleAssignments));
                    }
                    return;
                }
                Log.Verbose("Zone hierarchy has changed from {0} to {1}",
                    m_zoneHierarchy == null ? "<none>" : m_zoneHierarchy.Select(zone => zone.ZoneHandle).ToArray().ListToString(),
                    zoneHierarchy == null ? "<none>" : zoneHierarchy.Select(zone => zone.ZoneHandle).ToArray().ListToString());

                // Update the zone file
                m_zoneHierarchy = zoneHierarchy;
                // The cache file is replaced along with the in-memory value so the next start
                // loads the same data.
                ReplaceFile(zoneHierarchyFilePath, Path.Combine(AgentSettings.CacheDirectory, FileNames.ZoneHierarchy));

                Log.Verbose("Switching in new zone assignments");
                // Update the role assignment file
                m_localRoleAssignments = zoneAssignments;
                ReplaceFile(zoneAssignmentsFilePath, Path.Combine(AgentSettings.CacheDirectory, FileNames.LocalRoleAssignments));
            }
        }

        /// <summary>
        /// Sets the zone hierarchy and connectors for zone-based role verification.
        /// </summary>
        /// <param name="zoneHierarchy">The zone hierarchy.</param>
        /// <param name="zoneConnectors">The zone connectors.</param>
        /// <param name="zoneHierarchyFilePath">The zone hierarchy file path where the zone hierarchy were loaded from.</param>
        /// <param name="zoneConnectorsFilePath">The zone connectors file path where the zone connectors were loaded from.</param>
        public void SetZoneConnectors(List<Zone> zoneHierarchy, List<Connector> zoneConnectors, string zoneHierarchyFilePath, string zoneConnectorsFilePath)
        {
            lock (m_zoneMutex)
            {
                // The tenant, not the full hierarchy, decides whether connectors are replaced; a
                // hierarchy change within the same tenant keeps the current connectors and
                // hierarchy.
                var currentTenant = GetZoneTenant(m_zoneHierarchy);
                var hierarchyTenant = GetZoneTenant(zoneHierarchy);
                // Comparison is by reference through ==; two separately built Uri objects for the
                // same tenant would count as different only if Uri equality were not used, since
                // Uri overloads == to compare values.
                if (currentTenant == hierarchyTenant)
                {
                    Log.Verbose("Zone tenant has not changed");
                    // Replace the zone connectors if it hadn't been loaded (e.g. zone hierarchy is null).
                    if (m_connectors == null && zoneConnectors != null)
                    {
                        Log.Verbose("Switching in new zone connectors");
                        m_connectors = zoneConnectors;
                        // Connector status is rebuilt every time the connector list is switched so
                        // it always matches the list in use.
                        m_connectorsStatus = InitializeConnectorStatus(m_connectors);
                        ReplaceFile(zoneConnectorsFilePath, Path.Combine(AgentSettings.CacheDirectory, FileNames.Connectors));
                    }

                    return;
                }

                Log.Verbose("Zone tenant has changed from {0} to {1}",
                    currentTenant == null ? "<none>" : $"{currentTenant.Scheme}{Uri.SchemeDelimiter}{currentTenant.Host}:{currentTenant.Port}/",
                    hierarchyTenant == null ? "<none>" : $"{hierarchyTenant.Scheme}{Uri.SchemeDelimiter}{hierarchyTenant.Host}:{hierarchyTenant.Port}/");

                // Update the connectors file
                Log.Verbose("Switching in new zone connectors");
                m_connectors = zoneConnectors;
                m_connectorsStatus = InitializeConnectorStatus(m_connectors);
                ReplaceFile(zoneConnectorsFilePath, Path.Combine(AgentSettings.CacheDirectory, FileNames.Connectors));

                // Update the zone file
                m_zoneHierarchy = zoneHierarchy;
                ReplaceFile(zoneHierarchyFilePath, Path.Combine(AgentSettings.CacheDirectory, FileNames.ZoneHierarchy));
            }
        }

        /// <summary>
        /// Gets whether the role data has been loaded.
        /// </summary>
        public bool HasZoneData
        {
            get
            {
                lock (m_zoneMutex)
                {
                    // Data counts as loaded only once role assignments are set; a hierarchy or
                    // connectors alone do not make this true.
                    return m_localRoleAssignments != null;
                }
            }
        }
        #endregion

        #region IRoleProvider Members

        /// <summary>
        /// If userSid belongs to at least one of the roles specified by rolesRef, returns.
        /// Otherwise, throws VerifyException.
        /// </summary>
        /// <param name="userSid">The user to verify.</param>
        /// <param name="localRoleReference">The local role names for the user, or null otherwise.</param>
        /// <param name="networkRoleReferences">The network roles the user must belong to</param>
        /// <param name="isAuditingAvailable">Whether auditing is available</param>
        /// <exception cref="VerifyException">The user is not authorized.</exception>
        public void VerifyUserRoles(SecurityIdentifier userSid, RoleReference localRoleReference, IEnumerable<RoleReference> networkRoleReferences, bool isAuditingAvailable)
        {
            if (userSid == null)
                throw new ArgumentNullException(nameof(userSid));

            Log.Verbose("Verifying that {0} is a member of local role='{1}', and network roles={2}", userSid,
                localRoleReference == null ? "<none>" : localRoleReference.ToString(),
                networkRoleReferences == null ? "<none>" : new List<RoleReference>(networkRoleReferences).ListToString());
            ThrowIfDisposed();

            // Take a reference to the zone assignments
            Dictionary<SerializableSid, RoleAssignmentList> zoneAssignments;
            // A reference is copied under the lock and then used outside it; since SetZone swaps
            // in whole new dictionaries, the check works on one consistent snapshot.
            lock (m_zoneMutex)
            {
                zoneAssignments = m_localRoleAssignments;
            }

            // Local and network roles are checked separately; either may throw VerifyException,
            // and when both references are null nothing is checked.
            if (localRoleReference != null)
                VerifyLocalUserRoles(zoneAssignments, userSid, new RoleReference[] { localRoleReference }, isAuditingAvailable);
            if (networkRoleReferences != null)
                VerifyNetworkUserRoles(zoneAssignments, userSid, networkRoleReferences, isAuditingAvailable);
        }

        /// <summary>
        /// Filter user roles. The return value is a subset of the first parameter, roleReferences. The
        /// return value will not be null.
        /// </summary>
        /// <param name="userSid">The user Sid</param>
        /// <param name="roleReferences">The roles to be filtered</param>
        /// <returns></returns>
        public IEnumerable<RoleReference> FilterUserRoles(SecurityIdentifier userSid, IEnumerable<RoleReference> roleReferences)
        {
            if (userSid == null)
                throw new ArgumentNullException(nameof(userSid));

            ThrowIfDisposed();

            // Take a reference to the zone assignments.
            Dictionary<SerializableSid, RoleAssignmentList> zoneAssignments;
            lock (m_zoneMutex)
            {
                zoneAssignments = m_localRoleAssignments;
            }

            var result = new List<RoleReference>();
            if (roleReferences != null)
            {
                // Group SIDs of the user are included, so roles given through group membership
                // also count.
                var sids = GetUserSids(userSid, AgentSettings.CacheExpiration, true);
                // Get all active local user roles for the client. Get the roles only
                // Including the ones whose names can be resolved.
                var roles = GetActiveLocalUserRoles(zoneAssignments, sids, ServerAudit.IsAuditingAvailable());
                foreach (var roleReference in roleReferences)
                {
                    // If the client roles contains the role reference we are interested in,
                    // we will keep the role reference.
                    if (roles.ContainsKey(roleReference))
                    {
                        result.Add(roleReference);
                    }
                    else
                    {
                        // If not, it might be a server role reference without
                        // RoleDn set and the version is different. For example,
                        // client has DirectAuthorize for Windows 18.8 (version 2) and
                        // the server is still running older version 1.x of DirectAuthorize.
                        // In this case, the role reference will be composed including
                        // RoleDn set. We check if the first role reference if one of this
                        // kind and in order to keep the role reference.
                        var clientOldVersion = string.Equals(roleReference
                            .ZoneName, roleReference.ZoneDn, StringComparison.OrdinalIgnoreCase);
                        var serverOldVersion = roles.Keys
                            .Any(r => string.Equals(r.ZoneName, r.ZoneDn, StringComparison.OrdinalIgnoreCase));

                        // Only when client and server use different role name formats is a looser
                        // match by zone name and role name tried; the role added is the server's
                        // own reference, not the caller's.
                        if (clientOldVersion != serverOldVersion)
                        {
                            Log.Warning(
                                "Different version of role names found in client and server: ClientIsVersion1={0}, ServerIsVersion1={1}",
                                clientOldVersion, serverOldVersion);

                            // Find the role references with the same ZoneName and RoleName to keep because
                            // we expect them to be semantically equivalent.
                            var role = roles.Keys.FirstOrDefault(r => r.ZoneName.Equals(roleReference.ZoneName, StringComparison.OrdinalIgnoreCase) &&
                                    r.RoleName.Equals(roleReference.RoleName, StringComparison.OrdinalIgnoreCase));

                            if (role != null) result.Add(role);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Get all DirectAuthorize app roles that match the current application.
        /// </summary>
        /// <param name="userSid"></param>
        /// <param name="application"></param>
        /// <param name="arguments"></param>
        /// <param name="isAuditingAvailable"></param>
        /// <param name="applicationRolesOut"></param>
        /// <param name="networkRolesOut"></param>
        public void GetApplicationRoles(SecurityIdentifier userSid, string application, string arguments, bool isAuditingAvailable, 
            out IEnumerable<RoleDefinition> applicationRolesOut, out IEnumerable<RoleDefinition> networkRolesOut)
        {
            if (userSid == null)
                throw new ArgumentNullException(nameof(userSid));

            // The application is checked before anything else so a bad value fails before roles
            // are read.
            VerifyApplication(application);

            ThrowIfDisposed();

            Log.Verbose("Getting app roles for {0}, application '{1}'", userSid, application);

            // Take a reference to the zone assignments
            Dictionary<SerializableSid, RoleAssignmentList> zoneAssignments;
            lock (m_zoneMutex)
            {
                zoneAssignments = m_localRoleAssignments;
            }
            var applicationRoles = new List<RoleDefinition>();
            var networkRoles = new List<RoleDefinition>();

            // Get all local roles
            var sids = GetUserSids(userSid, AgentSettings.CacheExpiration, true);
            // Only roles that grant local access are considered for application rights.
            var localRoles = GetActiveLocalUserRoles(zoneAssignments, sids, isAuditingAvailable).Values;

            ApplicationHelper.GetAssociateCommand(application, arguments, out var associateExe, out var associatePath);
            var matchingRoles = GetMatchingRoles(localRoles, application, arguments, associateExe, associatePath);
            foreach(var role in matchingRoles)
            {
                applicationRoles.Add(role);
            }

            // CAM-66088, exclude local account
            if (!Account.IsSidLocalAccount(userSid))
            {
                var allNetworkRoles = GetActiveNetworkUserRoles(zoneAssignments, userSid, isAuditingAvailable).Values;
                // A network role is kept only if it carries some network right.
                var networkRolesWithLogOn = allNetworkRoles.Where(r => GetBestNetworkRightInRole(r) != null);

                foreach (var role in networkRolesWithLogOn)
                {
                    networkRoles.Add(role);
                }
            }

            applicationRolesOut = applicationRoles;
            networkRolesOut = networkRoles;
        }

        /// <summary>
        /// Get all DirectAuthorize desktop roles of the user.
        /// </summary>
        /// <param name="userSid"></param>
        /// <param name="isAuditingAvailable"></param>
        /// <param name="desktopRolesOut"></param>
        /// <param name="networkRolesOut"></param>
        public void GetDesktopRoles(SecurityIdentifier userSid, bool isAuditingAvailable,
            out IEnumerable<RoleDefinition> desktopRolesOut, out IEnumerable<RoleDefinition> networkRolesOut)
        {
            if (userSid == null)
                throw new ArgumentNullException(nameof(userSid));

            ThrowIfDisposed();

            Log.Verbose("Getting desktop roles for {0}", userSid);

            // Take a reference to the zone assignments
            Dictionary<SerializableSid, RoleAssignmentList> zoneAssignments;
            lock (m_zoneMutex)
            {
                zoneAssignments = m_localRoleAssignments;
            }
            var desktopRoles = new List<RoleDefinition>();
            var networkRoles = new List<RoleDefinition>();

            // Get all local roles
            var sids = GetUserSids(userSid, AgentSettings.CacheExpiration, true);
            var localRoles = GetActiveLocalUserRoles(zoneAssignments, sids, isAuditingAvailable).Values;

            foreach (var role in localRoles)
            {
                // A local role is returned as a desktop role only when it carries a desktop right.
                var desktopRight = GetBestDesktopRightInRole(role);
                if (desktopRight != null)
                {
                    desktopRoles.Add(role);
                }
            }

            // CAM-66088, exclude local account
            if (!Account.IsSidLocalAccount(userSid))
            {
                var allNetworkRoles = GetActiveNetworkUserRoles(zoneAssignments, userSid, isAuditingAvailable).Values;
                var networkRolesWithLogOn = allNetworkRoles.Where(r => GetBestNetworkRightInRole(r) != null);

                foreach (var role in networkRolesWithLogOn)
                {
                    networkRoles.Add(role);
                }
            }

            desktopRolesOut = desktopRoles;
            networkRolesOut = networkRoles;
        }
        
        #endregion
    }
}
