using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// An IRoleProvider which uses in-memory collections to store the role assignments, definitions, and rights
    /// </summary>
    public partial class MemoryRoleProvider : IRoleProvider, IDisposable
    {
        #region IRoleProvider

        /// <summary>
        /// Refresh the role assignments from the directory whose ages are older than the maximum age.
        /// </summary>
        /// <param name="maximumAge">Maximum age of data. Maybe TimeSpan.Zero to force a refresh.</param>
        private void RefreshLocalInfoInternal(TimeSpan maximumAge)
        {
            // There is a general lock expectation listed in LoadLocalInfo and we need to follow that
            List<Zone> currentHierarchy;
            // Only the reference is copied under the lock; the slow directory work below runs
            // unlocked against this snapshot, which is why the result must be rechecked before
            // use.
            lock (m_zoneMutex)
            {
                currentHierarchy = m_zoneHierarchy;
            }

            // Get the role assignments from the server
            Dictionary<SerializableSid, RoleAssignmentList> roleAssignments;
            LoadLocalInfo(maximumAge, currentHierarchy, out roleAssignments);

            // A GUID-prefixed temporary name lets the file be written outside the lock without
            // clobbering the live cache or another refresh's temp file; it is only moved into
            // place once the hierarchy check passes.
            String tempCacheFile = Path.Combine(AgentSettings.CacheDirectory,
                Guid.NewGuid().ToString() + FileNames.LocalRoleAssignments);

            CacheUtilities.SaveLocalRoleAssignments(tempCacheFile, roleAssignments.Values);

            // Cache the computer role assignments to the disk
            lock (m_zoneMutex)
            {
                // The snapshot taken under the first lock is compared with the live hierarchy
                // here; if another thread swapped zones while the directory was read, the new
                // assignments belong to the old zones and must not overwrite memory or the cache
                // file.
                if (!Zone.IsZoneHierarchyEqual(currentHierarchy, m_zoneHierarchy))
                {
                    // Our hierarchy changed while we were computing the new assignments.   Do not
                    // replace in memory assignments - they have the wrong zones, and will be replaced
                    // by the code that found the new zone
                    Log.Verbose("Discarding updated joined zone info because our zone has changed");
                }
                else
                {
                    m_localRoleAssignments = roleAssignments;
                    // The in-memory dictionary and the on-disk cache are replaced inside the same
                    // lock so a reader holding m_zoneMutex never sees one updated without the
                    // other.
                    ReplaceFile(tempCacheFile, Path.Combine(AgentSettings.CacheDirectory,
                        FileNames.LocalRoleAssignments));
                }
            }

            Log.Verbose("Completed refresh of local assignments");
        }

        /// <summary>
        /// Build the status entries for the given connectors, keyed by connector GUID.
        /// Returns null if there are no connectors.
        /// </summary>
        private Dictionary<Guid, ConnectorStatus> InitializeConnectorStatus(List<Connector> connectors)
        {
            // A null connector list yields a null status map, not an empty one, so callers must
            // handle null.
            if (connectors != null)
            {
                Dictionary<Guid, ConnectorStatus> connectorStatus = new Dictionary<Guid, ConnectorStatus>(connectors.Count);
                // ToDictionary throws on duplicate connector GUIDs, failing the whole refresh; the
                // presized dictionary from the previous line is discarded.
                connectorStatus = connectors.ToDictionary(c => c.Guid, c => new ConnectorStatus(c));
                return connectorStatus;
            }
            return null;
        }

        private void RefreshConnectorsInternal()
        {
            // There is a general lock expectation listed in LoadLocalInfo and we need to follow that
            List<Zone> currentHierarchy;
            lock (m_zoneMutex)
            {
                currentHierarchy = m_zoneHierarchy;
            }
            
            //Get the list of connectors from server
            List<Connector> connectorsCache = LoadConnectors(currentHierarchy);

            //Save and populate the connecotr status of the connectors
            Dictionary<Guid, ConnectorStatus> connectorsStatus = InitializeConnectorStatus(connectorsCache);


            //Save Connectors in the disk cache
            string tempCacheFile = Path.Combine(AgentSettings.CacheDirectory, Guid.NewGuid().ToString() + FileNames.Connectors);
            CacheUtilities.SaveConnectors(tempCacheFile, connectorsCache);

            //Store the connectors in the in-memory cache
            lock (m_zoneMutex)
            {
                Uri tenant = GetZoneTenant(currentHierarchy);
                // Connectors are compared by tenant rather than by the whole hierarchy, so a zone
                // change within the same tenant still keeps the freshly loaded connector list.
                if (tenant != GetZoneTenant(m_zoneHierarchy))
                {
                    Log.Verbose("Discarding updated connector info because our tenant has changed");
                }
                else
                {
                    // Connector list and status map are swapped together under the lock so their
                    // GUID keys stay consistent with each other.
                    this.m_connectors = connectorsCache;
                    this.m_connectorsStatus = connectorsStatus;
                    ReplaceFile(tempCacheFile, Path.Combine(AgentSettings.CacheDirectory, FileNames.Connectors));
                }
            }
            Log.Verbose("Completed refresh of connectors");
        }

        /// <summary>
        /// Refresh the datastore as required
        /// </summary>
        /// <param name="maximumAge">The maximum age of the object</param>
        /// <param name="zoneHierarchy">Zone hierarchy for the agent</param>
        /// <param name="roleAssignments">(return) Dictionary of role assignments by SID</param>
        private void LoadLocalInfo(TimeSpan maximumAge, List<Zone> zoneHierarchy, out Dictionary<SerializableSid, RoleAssignmentList> roleAssignments)
        {
            // Get the computer name and SID for our zone.
            // Only needed once because we can't change zones on the fly during task execution.
            LoadComputerInfo();

            // Force a refresh of the computer's token groups
            GetAccessTokenInfo(m_machineSid, TimeSpan.Zero, false, true);

            // Get all role assignments for all zones in our hierarchy
            HashSet<String> roleHandles = new HashSet<string>();
            // The result is keyed by assignee SID; assignments from every zone in the hierarchy
            // for the same SID are merged into one list.
            roleAssignments = new Dictionary<SerializableSid, RoleAssignmentList>();

            // For each zone in our list, get the role assignments specific to the zone.
            foreach (Zone zone in zoneHierarchy)
            {
                Log.Verbose("Getting assignments for zone {0}", zone);

                // Get role assignments from the directory (does not retrieve the assignee for domain assignments)
                RoleAssignmentList roleAssignmentsFromDs = m_roleSource.GetAllAssignments(zone.ZoneHandle);

                // Build the list of assignee handles to retrieve
                HashSet<String> assigneeHandles = new HashSet<string>();
                foreach (RoleAssignment mr in roleAssignmentsFromDs)
                {
                    // A null SID marks a domain assignment whose assignee was not read with it;
                    // those handles are resolved in one batch call below rather than one lookup
                    // per assignment.
                    if (mr.Sid == null)
                    {
                        // This is for a domain object - need to fetch the assignee SID
                        assigneeHandles.Add(mr.AssigneeHandle);
                    }
                }

                // Get the assignees for the domain objects
                // Depending on what this zone supports, this might make connections to a server
                List<Result<String, Assignee>> assigneeResults = GetAssignees(zone.ZoneHandle, assigneeHandles, maximumAge, false, true);

                // Pull out successes into a Dictionary so they are easy to look up
                Dictionary<String, Assignee> assigneeMap = new Dictionary<string, Assignee>();
                foreach (Result<String, Assignee> r in assigneeResults)
                {
                    String handle = r.Key;
                    Assignee assignee = r.Value;
                    // Failed lookups are left out of the map, so their assignments are skipped in
                    // the loop below instead of aborting the zone.
                    if (r.Exception == null)
                        assigneeMap[handle] = assignee;
                }

                // Filter membership by only  those used by principals, sorted into different Dictionaries by ADPrincipal SID
                foreach (RoleAssignment mr in roleAssignmentsFromDs)
                {
                    // Errors are caught per assignment so one bad record only drops that record,
                    // not the whole zone or refresh.
                    try
                    {
                        Log.Verbose("Found assignment {0}", mr);

                        // Some of our assignments might be out of scope, e.g. when they are
                        // assigned to another computer
                        if (!IsAssignmentInScope(zoneHierarchy, mr, true))
                        {
                            Log.Verbose("Assignment is not in our scope");
                            continue;
                        }

                        // Fix the assignee for the domain objects we just retrieved
                        if (mr.Sid == null)
                        {
                            Assignee a;
                            // A handle that resolved to a null assignee is treated the same as a
                            // failed lookup.
                            if (!assigneeMap.TryGetValue(mr.AssigneeHandle, out a) || a == null)
                            {
                                // If we couldn't find the assignee, skip this record
                                Log.Verbose("Skipping assignment because the assignee SID can't be located for assignment {0}", mr);
                                continue;
                            }

                            // set the assignee fields
                            mr.Sid = new SerializableSid((SecurityIdentifier)a.Sid);
                            mr.SidIsGroup = a.IsGroup;
                            mr.SidIsLocal = false;
                        }

                        // Add this to the assignment hash table
                        RoleAssignmentList roleAssignmentsForPrincipal;
                        // The first assignment seen for a SID creates its list; later ones, from
                        // any zone, are appended.
                        if (!roleAssignments.TryGetValue(mr.Sid, out roleAssignmentsForPrincipal))
                        {
                            roleAssignmentsForPrincipal = new RoleAssignmentList { Sid = mr.Sid };
                            roleAssignments[mr.Sid] = roleAssignmentsForPrincipal;
                        }
                        roleAssignmentsForPrincipal.Add(mr);

                        // Add this role handle to the list of roles we need to fetch.
                        roleHandles.Add(mr.RoleHandle);
                    }
                    catch (Exception eInternal)
                    {
                        Log.Verbose("Problem updating role assignment {0}: {1}", mr, eInternal);
                    }
                }
            }

            // Get the role definitions.   This will retrieve all the rights for the definitions.
            List<Result<String, RoleDefinition>> roleResults = GetRoleDefinitions(roleHandles, maximumAge, false, true);

            // Get a list of all the right handles we saw while reading the roles.
            HashSet<String> rightHandles = new HashSet<string>();
            foreach (Result<string, RoleDefinition> rr in roleResults)
            {
                string roleHandle = rr.Key;

                RoleDefinition role = rr.Value;
                Exception e = rr.Exception;

                // If we failed to retrieve the next role for some reason, log a message and continue
                if (e != null)
                {
                    // A role that failed to load contributes no right handles, so its rights are
                    // not prefetched; its assignments still stay in the returned dictionary.
                    Log.Verbose("Problem updating role definition {0}: {1}", roleHandle, e);
                    continue;
                }

                // Right handles are gathered across all roles into a set so each right is fetched
                // once even when roles share it.
                foreach (String rightHandle in role.RightHandles)
                    rightHandles.Add(rightHandle);
            }

            // Read all the target right sets and targets we have seen
            GetRights(rightHandles, maximumAge, false, true);
        }

        /// <summary>
        /// Verify the user's active role assignments contains all the Roles
        /// </summary>
        /// <param name="localRoleAssignments">All local role assignments</param>
        /// <param name="userSid">User's SID</param>
        /// <param name="localRoleReferences">Contains the Roles</param>
        /// <param name="isAuditingAvailable">Worker threads should always pass true</param>
        private void VerifyLocalUserRoles(Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments,
            SecurityIdentifier userSid, IEnumerable<RoleReference> localRoleReferences, bool isAuditingAvailable)
        {
            // The user's own SID is widened to its account and builtin groups plus the all-users
            // SID, so assignments made to any of those count for the user.
            List<SecurityIdentifier> userSids = GetUserSids(userSid, AgentSettings.CacheExpiration, true);
            Dictionary<RoleReference, RoleDefinition> activeLocalAssignmentRoles = GetActiveLocalUserRoles(localRoleAssignments, userSids, isAuditingAvailable);

            VerifyUserRoles(userSid, localRoleReferences, activeLocalAssignmentRoles);
        }

        /// <summary>
        /// Verify the user's roles from the network is valid for the requested roles
        /// </summary>
        /// <param name="localRoleAssignments">All local role assignments</param>
        /// <param name="userSid">User's SID</param>
        /// <param name="networkRoleReferences">Contains the Roles</param>
        /// <param name="isAuditingAvailable">Worker threads should always pass true</param>
        private void VerifyNetworkUserRoles(Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments,
            SecurityIdentifier userSid, IEnumerable<RoleReference> networkRoleReferences, bool isAuditingAvailable)
        {
            Dictionary<RoleReference, RoleDefinition> activeNetworkAssignmentRoles = GetActiveNetworkUserRoles(localRoleAssignments, userSid, isAuditingAvailable);

            VerifyUserRoles(userSid, networkRoleReferences, activeNetworkAssignmentRoles);
        }

        /// <summary>
        /// Verify the user has all the roles
        /// </summary>
        /// <param name="userSid">User's SID</param>
        /// <param name="roleReferences"></param>
        /// <param name="roleDefinitions"></param>
        static private void VerifyUserRoles(SecurityIdentifier userSid, IEnumerable<RoleReference> roleReferences,
            Dictionary<RoleReference, RoleDefinition> roleDefinitions)
        {
            // A null request list means no roles were named, so verification passes; an empty list
            // passes the same way.
            if (roleReferences == null)
                return;

            foreach (RoleReference r in roleReferences)
            {
                // Lookup is by RoleReference equality against the active roles only, so an
                // assigned role that is outside its time window or needs unavailable auditing
                // fails here just like an unassigned one.
                if (!roleDefinitions.ContainsKey(r))
                {
                    throw new Exception(SafeFormat.Format("The role {1} is not assigned to user {0} or the role {1} does not exist",
                        userSid, r));
                }
            }
        }

        /// <summary>
        /// Get the active role assignments based on the local assignments.
        /// </summary>
        /// <param name="localRoleAssignments">All the local role assignments</param>
        /// <param name="userSids">The user's SID list</param>
        /// <param name="isAuditingAvailable">Pass true to check availability timing</param>
        /// <param name="checkAuditRequirements">Pass true to check if role requires auditing and it's available</param>
        /// <param name="expectCacheHit">True to expect this will be served from the cache</param>
        /// <returns>The roles the user(SID list) is assigned to</returns>
        private Dictionary<RoleReference, RoleDefinition> GetActiveLocalUserRoles(Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments,
            List<SecurityIdentifier> userSids, bool isAuditingAvailable,
            bool checkAuditRequirements = true, bool expectCacheHit = true)
        {
            // Get the local assignments
            RoleAssignmentList localAssignments = GetLocalRoleAssignments(localRoleAssignments, userSids, expectCacheHit);

            Dictionary<RoleReference, RoleDefinition> activeAssignmentRoles = new Dictionary<RoleReference, RoleDefinition>();

            // Get the current time - we will use this to see if the membership is applicable right now
            DateTime now = DateTime.Now;

            // Each assignment passes through three filters in order: its own start/stop window,
            // the role's available hours, then the audit requirement; failing any one drops it
            // silently.
            foreach (RoleAssignment roleAssignment in localAssignments)
            {
                try
                {
                    Log.Verbose("SID {0} is in role assignment {1}", roleAssignment.Sid, roleAssignment);

                    // Role may have been assigned with a start and stop time.  If so, check it's within this window.
                    if (!IsAssignmentActive(roleAssignment, true))
                    {
                        Log.Verbose("Skipping role assignment because it is not within its start/stop times.");
                        continue;
                    }

                    RoleDefinition assignmentRoleDefinition = GetRoleDefinition(roleAssignment.RoleHandle,
                        AgentSettings.CacheExpiration, expectCacheHit);

                    // If we've got available times check those as well
                    if (assignmentRoleDefinition.AvailableTimes != null
                        && !assignmentRoleDefinition.AvailableTimes.IsEnabled(now))
                    {
                        Log.Verbose("Skipping role assignment because the current time is outside the available hours for the role");
                        continue;
                    }

                    // if audit is required and auditing is not available, skip
                    if (checkAuditRequirements && assignmentRoleDefinition.AuditRequired && !isAuditingAvailable)
                    {
                        Log.Verbose("Skipping role assignment because the role requires auditing, and auditing isn't available");
                        continue;
                    }

                    // Keyed by role reference, so the same role reached through several SIDs or
                    // zones appears once.
                    activeAssignmentRoles[assignmentRoleDefinition.RoleReference] = assignmentRoleDefinition;
                }
                catch (Exception e)
                {
                    // A role definition that cannot be fetched drops only this assignment; the
                    // rest of the user's roles are still returned.
                    Log.Verbose("Problem processing role assignment {0}: {1}", roleAssignment, e);
                }
            }

            return activeAssignmentRoles;
        }

        /// <summary>
        /// Get all local role assignments. (use these to compose user roles)
        /// </summary>
        /// <param name="localRoleAssignments">Dictionary from SID -> definitions</param>
        /// <param name="userSids">The user's SID list</param>
        /// <param name="expectCacheHit">Expect the cache should hit</param>
        /// <returns>The local role assignment list that's matching</returns>
        private RoleAssignmentList GetLocalRoleAssignments(Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments,
            List<SecurityIdentifier> userSids, bool expectCacheHit = true)
        {
            // Null means the cache has never been loaded, which is distinct from an empty
            // dictionary meaning no assignments exist.
            if (localRoleAssignments == null)
                throw new Exception("Local role assignments have not been initialized yet");
            RoleAssignmentList result = new RoleAssignmentList();
            foreach (var userSid in userSids)
            {
                RoleAssignmentList roleAssignments;
                // SIDs with no assignments are simply skipped; a user matching none gets an empty
                // list, not an error.
                if (localRoleAssignments.TryGetValue((SerializableSid)userSid, out roleAssignments))
                    result.AddRange(roleAssignments);
            }

            return result;
        }

        /// <summary>
        /// Get network role assignments.
        /// </summary>
        /// <param name="localRoleAssignments">Dictionary from SID -> definitions</param>
        /// <param name="userSid">SID of the user to verify</param>
        /// <param name="isAuditingAvailable">Whether in-proccess auditing is available - worker threads always tell true for this</param>
        /// <param name="checkAuditRequirements">Should NOT be used directly by worker threads - this checks whether the role is
        /// auditable or whether auditing is available.  The worker threads check this themselves.</param>
        /// <param name="expectCacheHit">True to expect this will be served from the cache (should never be false)</param>
        /// <returns></returns>
        private Dictionary<RoleReference, RoleDefinition> GetActiveNetworkUserRoles(Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments, 
            SecurityIdentifier userSid, bool isAuditingAvailable,
            bool checkAuditRequirements = true, bool expectCacheHit = true)
        {
            // The local path has no matching check; here a null SID fails fast before any lookup.
            if (userSid == null)
                throw new ArgumentNullException("userSid");

            Dictionary<RoleReference, RoleDefinition> activeAssignmentRoles = new Dictionary<RoleReference, RoleDefinition>();

            // Get the current time - we will use this to see if the membership is applicable right now
            DateTime now = DateTime.Now;

            // Network assignments are looked up by the single user SID only; group expansion is
            // left to GetRoleAssignments.
            IEnumerable<RoleAssignment> assignments = GetRoleAssignments(localRoleAssignments, userSid, AgentSettings.CacheExpiration, expectCacheHit);
            foreach (RoleAssignment roleAssignment in assignments)
            {
                try
                {
                    Log.Verbose("SID {0} is in role assignment {1}", roleAssignment.Sid, roleAssignment);

                    // Role may have been assigned with a start and stop time.  If so, check it's within this window.
                    if (!IsAssignmentActive(roleAssignment, true))
                    {
                        Log.Verbose("Skipping role assignment because it is not within its start/stop times.");
                        continue;
                    }

                    RoleDefinition assignmentRoleDefinition = GetRoleDefinition(roleAssignment.RoleHandle,
                        AgentSettings.CacheExpiration, expectCacheHit);

                    // If we've got available times check those as well
                    if (assignmentRoleDefinition.AvailableTimes != null
                        && !assignmentRoleDefinition.AvailableTimes.IsEnabled(now))
                    {
                        Log.Verbose("Skipping role assignment because the current time is outside the available hours for the role");
                        continue;
                    }

                    // if audit is required and auditing is not available, skip
                    if (checkAuditRequirements && assignmentRoleDefinition.AuditRequired && !isAuditingAvailable)
                    {
                        Log.Verbose("Skipping role assignment because the role requires auditing, and auditing isn't available");
                        continue;
                    }

                    // Unlike the local path, network access also requires the role to carry
                    // network rights; roles that pass every other check are still dropped here.
                    if (!assignmentRoleDefinition.HasNetworkRights)
                    {
                        Log.Verbose("Skipping role because it has no network rights");
                        continue;
                    }

                    Log.Verbose("Adding role because it has network rights");
                    activeAssignmentRoles[assignmentRoleDefinition.RoleReference] = assignmentRoleDefinition;
                }
                catch (Exception e)
                {
                    Log.Verbose("Problem processing role assignment {0}: {1}", roleAssignment, e);
                }
            }

            return activeAssignmentRoles;
        }

        /// <summary>
        /// Get the list of SID's where the user is a direct member or indirect member via nested groups or RoleHierarchies.  Optionally
        /// get those for nested groups, and IRoleHierarchies.
        /// </summary>
        /// <param name="userSid">SID of user</param>
        /// <param name="maximumAge">Maximum age of the cache.  Pass TimeSpan.Zero to force a refresh right now.</param>
        /// <param name="expectCacheHit">Specify true to expect this will be server from cache.  If we end up making
        /// new requests this will throw an exceptio n</param>
        /// <returns>A list of SIDs</returns>
        private List<SecurityIdentifier> GetUserSids(SecurityIdentifier userSid, TimeSpan maximumAge, bool expectCacheHit)
        {
            // Get the user's group SIDs
            AccessTokenInfo accessInfo = GetAccessTokenInfo(userSid, maximumAge, expectCacheHit);

            // Make a list of user's SIDs
            List<SecurityIdentifier> userSids = new List<SecurityIdentifier>();

            // Add the user's SID
            userSids.Add(userSid);

            // Add whichever user's groups are local
            if (accessInfo.GroupSids != null)
                foreach (SidAndAttributes sa in accessInfo.GroupSids)
                {
                    // Only account-domain SIDs and builtin S-1-5-32 groups are kept; other token
                    // groups cannot hold local assignments and would only cost lookups.
                    if (sa.Sid.Value.IsAccountSid() || sa.Sid.ToString().StartsWith("S-1-5-32", StringComparison.OrdinalIgnoreCase))
                    {
                        // Might be visible, add it.
                        userSids.Add(sa.Sid.Value);
                    }
                }

            // Might be visible, add it.
            userSids.Add(SidUtilities.GetAllUsersSid(userSid));

            return userSids;
        }

        /// <summary>
        /// This is used to see if a computer role or zone assignment is ok to process.  Role assignments in the current zone
        /// are always in our visibility.  Role assignments in parent zones are visible if they are assignments of type 'User'
        /// or of type 'Computer' to a group we are a member of.  The check for group membership has to occur at every visiblity
        /// level in the hierarchy - DirectAuthorize restricts nested group membership to within the visibility hierarchy.
        /// </summary>
        private bool IsAssignmentInScope(List<Zone> zoneHierarchy, RoleAssignment roleAssignment)
        {
            // The two-argument form uses the current connection state; the refresh passes true
            // explicitly so group lookups may reach the directory.
            return IsAssignmentInScope(zoneHierarchy, roleAssignment, IsConnected);
        }

        /// <summary>
        /// This is used to see if a computer role or zone assignment is ok to process.  Role assignments in the current zone
        /// are always in our visibility.  Role assignments in parent zones are visible if they are assignments of type 'User'
        /// or of type 'Computer' to a group we are a member of.  The check for group membership has to occur at every visiblity
        /// level in the hierarchy - DirectAuthorize restricts nested group membership to within the visibility hierarchy.
        /// </summary>
        private bool IsAssignmentInScope(List<Zone> zoneHierarchy, RoleAssignment roleAssignment, bool isConnected)
        {
            // If the zone isn't in our hierarchy, ignore this assignment
            if (!zoneHierarchy.Any(z => z.ZoneHandle == roleAssignment.ZoneHandle))
            {
                // Assignments from zones outside the hierarchy are dropped before any type check,
                // so even zone role assignments need their zone listed.
                Log.Verbose("Assignment is not in hierarchy");
                return false;
            }

            // Check computer role assignments
            if (roleAssignment is ZoneRoleAssignment)
            {
                Log.Verbose("Assignment is in scope because it is a zone role assignment");
                return true;
            }

            // Check computer role role assignments - is our host a member of the group for this assignment?
            if (roleAssignment is ComputerRoleRoleAssignment)
            {
                // Get the group SID
                String groupUpn = ((ComputerRoleRoleAssignment)roleAssignment).GroupUpn;
                SecurityIdentifier groupSid = LookupAccountName(groupUpn, AgentSettings.CacheExpiration, false, isConnected);
                AccessTokenInfo accessInfo = GetAccessTokenInfo(m_machineSid, AgentSettings.CacheExpiration, false, isConnected);
                // The computer's token groups are compared with the group SID; if the group name
                // does not resolve, groupSid is null and no entry matches, so the assignment is
                // out of scope.
                bool visible = accessInfo.GroupSids.Any(g => g.Sid == groupSid);
                if (visible)
                    Log.Verbose("Assignment is in scope because the computer role role assignment includes our computer");
                else
                    Log.Verbose("Assignment is not in scope because the computer role role assignment doesn't include our computer");

                return visible;
            }

            // Check single-assigned computer role role assignments - is this assignment for us?
            if (roleAssignment is ComputerRoleAssignment)
            {
                // The match is case-insensitive string equality of DNS names against the
                // local host name.
                bool visible = ((ComputerRoleAssignment)roleAssignment).DnsName.Equals(m_localhost, StringComparison.OrdinalIgnoreCase);
                if (visible)
                    Log.Verbose("Assignment is in scope because it is for our computer");
                else
                    Log.Verbose("Assignment is not in scope because it is not for our computer");
                return visible;
            }

            // Any RoleAssignment subtype not handled above throws; during a refresh this is caught
            // per assignment, so that record is just skipped.
            throw new Exception(SafeFormat.Format("Don't know about type of RoleAssignment {0}", roleAssignment.GetType()));
        }

        #endregion
    }
}
