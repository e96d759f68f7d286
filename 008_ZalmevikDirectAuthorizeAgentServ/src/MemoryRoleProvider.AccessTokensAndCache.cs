using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// Snapshot of role assignments and rights.
    /// </summary>
    public partial class MemoryRoleProvider : IRoleProvider
    {
        /// <summary>
        /// Get the information needed for run as operation on an application.
        /// </summary>
        /// <param name="userSid">Sid of user.</param>
        /// <param name="application">Application to run (must begin with /).</param>
        /// <param name="arguments">Arguments for application</param>
        /// <param name="bestRight">Best application right in matching role. Null if specifying role directly.</param>
        /// <param name="roleReference">Local Role to apply (may be null).</param>
        /// <param name="networkRoleReferences">Network Roles to apply (may be null).</param>
        /// <param name="isAuditingAvailable">Specifies whether the auditing is currently - would be false if starting the auditing engine.</param>
        /// <param name="accessTokenInfo">Access token info for everything but groups.</param>
        /// <param name="groups">Net group memberships to add for roaming users.</param>
        /// <param name="elevatedAccount">Elevated account sid and authenticity.</param>
        /// <param name="shouldAuditOut">True if the specified roles imply that the action should be audited.</param>
        /// <param name="associateApplication">Application specifed by /associate for audit data.</param>
        /// <param name="associateArguments">Arguments specifed by /associate for audit data.</param>
        /// <param name="useDefaultStartIn">Option to skip sending StartIn to the driver when creating a new process. This only pertains to driver usage.</param>
        public void GetRunAsAccessTokenInfo(
            SecurityIdentifier userSid,
            string application, string arguments,
            Right bestRight,
            RoleReference roleReference,
            IEnumerable<RoleReference> networkRoleReferences,
            bool isAuditingAvailable,
            out AccessTokenInfo accessTokenInfo,
            out List<SidAndAttributes> groups,
            out ElevatedAccount elevatedAccount,
            out bool shouldAuditOut,
            out string associateApplication,
            out string associateArguments,
            out bool useDefaultStartIn)
        {
            if (userSid == null)
                throw new ArgumentNullException("userSid");
            VerifyApplication(application);

            ThrowIfDisposed();
            Log.Verbose(
                "Getting access token for {0} to run '{1}' with role '{2}'",
                userSid,
                application,
                roleReference);

            Dictionary<SerializableSid, RoleAssignmentList> assignments;
            bool shouldAudit = false;

            lock (m_zoneMutex)
            {
                // Only the reference is copied under the lock, so this call keeps using one
                // consistent assignment map even if a refresh swaps the field afterwards; the
                // dictionary is then read outside the lock.
                assignments = m_localRoleAssignments;
            }

            // The /associate application and arguments are split out before matching, since the
            // best right may be matched against them and they also choose whether StartIn is sent.
            ApplicationHelper.GetAssociateCommand(application, arguments, out associateApplication, out associateArguments);
            useDefaultStartIn = ApplicationHelper.IsDefaultStartIn(associateApplication, associateArguments);

            if (roleReference != null)
            {
                // Verify sid has specified role.
                VerifyLocalUserRoles(assignments, userSid, new RoleReference[] { roleReference }, isAuditingAvailable);

                // Get the role definition.
                RoleDefinition roleDefinition = GetRoleDefinition(roleReference);

                // A caller-supplied best right is used as is; otherwise the role's rights are
                // scanned against both the application and its /associate form.
                if (bestRight == null)
                {
                    // Scan rights to get the right that matches this application for this role.
                    bestRight = GetBestApplicationRightInRole(roleDefinition, application, arguments, associateApplication, associateArguments);
                }

                // Still null means no right in the role matches this application, so the run is
                // refused rather than falling back to the self account.
                if (bestRight == null)
                {
                    throw new Exception(SafeFormat.Format("Role {0} doesn't permit executing application '{1}'", roleReference, application));
                }

                // Either a requested or a required audit on the role marks the action for audit.
                shouldAudit = roleDefinition.AuditRequested || roleDefinition.AuditRequired;
            }
            else
            {
                // With no role given, the process runs as the user's own account with no extra
                // groups, and no audit is implied.
                bestRight = new ApplicationRight
                {
                    ElevatedAccount = new ElevatedSelfAccount
                    {
                        AdditionalGroupList = new List<SerializableSid>()
                    }
                };
                shouldAudit = false;
            }


            // Every network role must belong to the user, even when the local role already decided
            // auditing; the loop below then only tests whether any network role adds an audit.
            if (networkRoleReferences != null)
            {
                // Verify sid has the network roles.
                VerifyNetworkUserRoles(assignments, userSid, networkRoleReferences, isAuditingAvailable);

                // Once auditing is set there is nothing more to learn, so network role definitions
                // are only fetched while it is still false, and the loop stops at the first
                // auditing role.
                if (!shouldAudit)
                {
                    // Make sure one of the network roles is authorized.
                    foreach (RoleReference networkRoleReference in networkRoleReferences)
                    {
                        RoleDefinition roleDefinition = GetRoleDefinition(networkRoleReference);
                        shouldAudit |= roleDefinition.AuditRequested || roleDefinition.AuditRequired;

                        if (shouldAudit)
                        {
                            break;
                        }
                    }
                }
            }

            // Create the access token info from the matching right.
            Log.Verbose("Using right '{0}'", bestRight.RightReference);
            elevatedAccount = bestRight.ElevatedAccount;
            shouldAuditOut = shouldAudit;
            CreateAccessTokenInfo(userSid, bestRight, out accessTokenInfo, out groups);
        }

        /// <summary>
        /// Get access token for the specified user to create a desktop.
        /// </summary>
        /// <param name="userSid">Sid used to fetch access token information.</param>
        /// <param name="roleReference">Role reference to search for winning right.</param>
        /// <param name="networkRoleReferences">Network role references that apply.</param>
        /// <param name="isAuditingAvailable">Specifies whether the auditing is currently - would be false if starting the auditing engine.</param>
        /// <param name="accessTokenInfo">Access token info for everything but groups.</param>
        /// <param name="groups">Net group memberships to add for roaming users.</param>
        /// <param name="elevatedAccount">Elevated account sid and authenticity.</param>
        /// <param name="shouldAuditOut">True if the specified roles imply that the action should be audited.</param>
        public void GetDesktopAccessTokenInfo(
            SecurityIdentifier userSid,
            RoleReference roleReference,
            IEnumerable<RoleReference> networkRoleReferences,
            bool isAuditingAvailable,
            out AccessTokenInfo accessTokenInfo,
            out List<SidAndAttributes> groups,
            out ElevatedAccount elevatedAccount,
            out bool shouldAuditOut)
        {
            if (userSid == null)
                throw new ArgumentNullException("userSid");

            ThrowIfDisposed();

            List<Zone> zoneHierarchy;
            Dictionary<SerializableSid, RoleAssignmentList> assignments;
            bool shouldAudit = false;
            DesktopRight bestDesktopRight = null;

            lock (m_zoneMutex)
            {
                zoneHierarchy = m_zoneHierarchy;
                assignments = m_localRoleAssignments;
            }

            // A desktop needs a DesktopRight from the role; the best one is chosen inside the
            // role, unlike the application path, which can take a caller-supplied right.
            if (roleReference != null)
            {
                // Specified local role, verify that the user has been assigned the role and
                // get the role definition.

                // Verify sid has specified role.
                VerifyLocalUserRoles(assignments, userSid, new RoleReference[] { roleReference }, isAuditingAvailable);

                // Get the role definition.
                Log.Verbose("Getting access token for {0} to create a desktop with role '{1}'", userSid, roleReference);
                RoleDefinition roleDefinition = GetRoleDefinition(roleReference);

                // Scan rights to get the right that matches this desktop for this role.
                bestDesktopRight = GetBestDesktopRightInRole(roleDefinition);

                if (bestDesktopRight == null)
                {
                    throw new Exception(SafeFormat.Format("Role {0} doesn't permit desktop creation", roleReference));
                }
                shouldAudit = roleDefinition.AuditRequested || roleDefinition.AuditRequired;
            }
            else
            {
                // With no role given, the desktop is created for the user's own account with an
                // empty extra group list.
                bestDesktopRight = new DesktopRight
                {
                    ElevatedAccount = new ElevatedSelfAccount
                    {
                        AdditionalGroupList = new List<SerializableSid>()
                    }
                };
                shouldAudit = false;
            }

            if (networkRoleReferences != null)
            {
                // Verify sid has the network roles.
                VerifyNetworkUserRoles(assignments, userSid, networkRoleReferences, isAuditingAvailable);

                // Network roles are always verified; they only affect the audit flag, never which
                // desktop right wins.
                if (!shouldAudit)
                {
                    // Make sure one of the network roles is authorized.
                    foreach (RoleReference networkRoleReference in networkRoleReferences)
                    {
                        RoleDefinition roleDefinition = GetRoleDefinition(networkRoleReference);
                        shouldAudit |= roleDefinition.AuditRequested || roleDefinition.AuditRequired;

                        if (shouldAudit)
                        {
                            break;
                        }
                    }
                }
            }

            // Create the access token info from the matching right.
            elevatedAccount = bestDesktopRight.ElevatedAccount;
            shouldAuditOut = shouldAudit;
            CreateAccessTokenInfo(userSid, bestDesktopRight, out accessTokenInfo, out groups);
        }

        /// <summary>
        /// Get the information needed for network logon (service, batch, or netonly).
        /// </summary>
        /// <param name="userSid">Sid of user.</param>
        /// <param name="roleReferences">Candidate Roles.</param>
        /// <param name="networkRoleReferenceOut">Role approving the logon.</param>
        /// <param name="accessTokenInfo">Access token info for everything but groups.</param>
        /// <param name="groups">Net group memberships to add for roaming users.</param>
        /// <param name="elevatedAccount">Elevated account sid and authenticity.</param>
        /// <param name="shouldAuditOut">True if the specified roles imply that the action should be audited.</param>
        public void GetServiceAccessTokenInfo(
            SecurityIdentifier userSid,
            IEnumerable<RoleReference> roleReferences,
            out RoleReference networkRoleReferenceOut,
            out AccessTokenInfo accessTokenInfo,
            out List<SidAndAttributes> groups,
            out ElevatedAccount elevatedAccount,
            out bool shouldAuditOut)
        {
            if (userSid == null)
                throw new ArgumentNullException("userSid");

            if (roleReferences == null)
                throw new ArgumentNullException("roleReferences");

            ThrowIfDisposed();

            Log.Verbose("Getting service access token for {0} with roles {1}", userSid, new List<RoleReference>(roleReferences).ListToString());

            List<Zone> zoneHierarchy;
            Dictionary<SerializableSid, RoleAssignmentList> assignments;

            lock (m_zoneMutex)
            {
                zoneHierarchy = m_zoneHierarchy;
                assignments = m_localRoleAssignments;
            }

            // Verify sid has one of the specified roles.
            VerifyLocalUserRoles(assignments, userSid, roleReferences, true);

            // Scan the roles to find the right with the best priority (lowest number).
            NetworkRight bestNetworkRight = null;
            RoleReference bestNetworkRoleReference = null;
            bool shouldAudit = false;

            // The lowest priority number wins. Starting at Int32.MaxValue means a right whose
            // priority is Int32.MaxValue can never win, and on equal priority the first right
            // found is kept.
            int bestPriority = Int32.MaxValue;
            foreach (RoleReference roleReference in roleReferences)
            {
                // Get the role.
                RoleDefinition roleDefinition = GetRoleDefinition(roleReference);
                // Auditing takes the union over all candidate roles, not just the role that
                // supplies the winning right.
                shouldAudit |= (roleDefinition.AuditRequested || roleDefinition.AuditRequired);

                // Find best network right in this role.
                foreach (Right right in GetRights(roleDefinition))
                {
                    // Only network rights can approve a service, batch or netonly logon; other
                    // right types in the same role are ignored.
                    if ((right is NetworkRight) == false)
                        continue;

                    // Is this better then the current winner.
                    if (right.Priority >= bestPriority)
                        continue;

                    bestPriority = right.Priority;
                    bestNetworkRight = (NetworkRight)right;
                    bestNetworkRoleReference = roleReference;
                }
            }

            // This is reached both when no role has a network right and when roleReferences is
            // empty.
            if (bestNetworkRight == null)
                throw new Exception("None of the specified roles permit remote access to this machine");

            networkRoleReferenceOut = bestNetworkRoleReference;
            shouldAuditOut = shouldAudit;
            CreateAccessTokenInfo(userSid, bestNetworkRight, out accessTokenInfo, out groups);
            elevatedAccount = bestNetworkRight.ElevatedAccount;
        }

        /// <summary>
        /// Return the rescue user sds on the machine where this store is used.
        /// </summary>
        /// <returns>Enumeration of sids.</returns>
        public IEnumerable<string> GetRescueUserSids()
        {
            ThrowIfDisposed();
            Log.Verbose("Getting rescue user sids");

            List<Zone> zoneHierarchy;
            Dictionary<SerializableSid, RoleAssignmentList> assignments;

            lock (m_zoneMutex)
            {
                zoneHierarchy = m_zoneHierarchy;
                assignments = m_localRoleAssignments;
            }

            List<SecurityIdentifier> result = new List<SecurityIdentifier>();

            foreach (RoleAssignmentList list in assignments.Values)
            {
                foreach (RoleAssignment assignment in list)
                {
                    // Each assignment is checked on its own so that one bad entry, such as a
                    // deleted group or an unresolvable role, is logged and skipped instead of
                    // failing the whole rescue list.
                    try
                    {
                        Log.Verbose("Found assignment {0}", assignment);
                        // Make sure assignment is in scope.
                        if (!IsAssignmentInScope(zoneHierarchy, assignment))
                        {
                            continue;
                        }

                        // The assignment must be both in scope for this machine's zone hierarchy
                        // and active before its role is examined.
                        if (!IsAssignmentActive(assignment, true))
                        {
                            continue;
                        }

                        // Cannot throw because If the user have no right in the role, it's fine to let them through
                        RoleDefinition roleDefinition = GetRoleDefinition(assignment.RoleHandle, AgentSettings.CacheExpiration, true);

                        if (!roleDefinition.RescueRight)
                            continue;

                        // These two well-known sids are added as they stand, before the group and
                        // local checks, so they are never expanded through local group lookup.
                        if (assignment.Sid.Value.Equals(new SecurityIdentifier("S-1-5-37-38"))
                            || assignment.Sid.Value.Equals(new SecurityIdentifier("S-1-5-37-37")))
                        {
                            result.Add(assignment.Sid.Value);
                            continue;
                        }

                        if (assignment.SidIsGroup)
                        {
                            if (assignment.SidIsLocal)
                            {
                                // A local group is expanded into its current members rather than
                                // added as a group sid; if the member lookup fails with a
                                // ZalmevikException the group contributes nothing and scanning
                                // goes on.
                                SamName groupName = LookupAccountSid(assignment.Sid.Value);
                                try
                                {
                                    // Add any members from the group.
                                    foreach (NetManagement.LocalGroupMember member in NetManagement.GetLocalGroupMembers(null, groupName.User))
                                    {
                                        result.Add(member.Sid);
                                    }
                                }
                                catch (ZalmevikException e)
                                {
                                    Log.Verbose("Failed to get members for local group {0} : {1}", groupName, e);
                                }

                            }
                            else
                            {
                                // Add the specified group.
                                result.Add(assignment.Sid.Value);
                            }
                        }
                        else
                        {
                            // Add the specified user.
                            result.Add(assignment.Sid.Value);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Verbose("Problem checking role assignment {0} for rescue rights: {1}", assignment, e);
                    }
                }
            }

            // Null sids are dropped and duplicates removed, so a user reached both directly and
            // through a group appears once. The query is lazy and runs when the caller enumerates
            // it.
            IEnumerable<string> sids = result
                .Where((p) => p != null)
                .Select((p) => p.Value)
                .Distinct();


            return sids;
        }

        /// <summary>
        /// Refresh all info that's relevant to the local machine and cache it in memory.
        /// </summary>
        /// <param name="maximumAge">Maximum age of entries to include in the cache.</param>
        public void RefreshLocalInfo(TimeSpan maximumAge)
        {
            ThrowIfDisposed();
            RefreshLocalInfoInternal(maximumAge);
        }

        /// <summary>
        /// Reload the computer info.
        /// </summary>
        public void RefreshComputerInfo()
        {
            ThrowIfDisposed();
            LoadComputerInfo();
        }

        /// <summary>
        /// Reload the cloud info.
        /// </summary>
        public void RefreshCloudInfo()
        {
            ThrowIfDisposed();
            RefreshConnectorsInternal();
        }

        /// <summary>
        /// Reload all local info now. RefreshCache runs this on the thread pool after it has
        /// replied, so a failed load is logged and the agent keeps serving from its caches.
        /// </summary>
        public void CheckForUpdates()
        {
            try
            {
                ThrowIfDisposed();
                RefreshLocalInfoInternal(TimeSpan.Zero);
            }
            catch (Exception e)
            {
                Log.Verbose("Problem refreshing local information: {0}", e);
            }
        }

        /// <summary>
        /// Refresh information in the cache for the specified users and role definitions.
        /// Previously cached information will not be refreshed or replaced unless it's cache date is older than the maximum age.
        /// </summary>
        /// <param name="userSids">Sids of users based on source cache entries being refreshed.</param>
        /// <param name="maximumAge">Maximum age of entries to include in the cache.</param>
        public void RefreshCache(IEnumerable<SecurityIdentifier> userSids, TimeSpan maximumAge)
        {
            if (userSids == null)
                throw new ArgumentNullException("userSids");

            ThrowIfDisposed();
            Log.Verbose("Refreshing authorization info for {0}", new List<SecurityIdentifier>(userSids).ListToString());

            List<Zone> zoneHierarchy;
            Dictionary<SerializableSid, RoleAssignmentList> assignments;

            lock (m_zoneMutex)
            {
                zoneHierarchy = m_zoneHierarchy;
                assignments = m_localRoleAssignments;
            }

            // Save the role assignments even if they're not active.  This includes
            // information such as role ownerStatus that the server will include in
            // the response if the stored version is out of date and needs to be
            // refreshed
            Dictionary<string, bool> roleAssignmentStatus = new Dictionary<string, bool>();

            // Use GetRoleAssignments instead of accessing the dictionary directly
            // to force a refresh and refetch if needed
            foreach (SecurityIdentifier userSid in userSids)
            {
                RoleAssignmentList roleAssignmentList;
                // A user whose assignments cannot be fetched, for example a deleted sid, is
                // skipped so that a background refresh still covers everyone else.
                try
                {
                    // Get the role assignments for this sid.
                    roleAssignmentList = GetRoleAssignments(assignments, userSid, maximumAge, false);
                }
                catch (Exception e)
                {
                    // Cannot fetch role assignments for the sid (can happen for ex. if the sid was deleted)
                    // Don't throw, we want to try and fetch as much as we can if the caller is a background refresh thread
                    Log.Verbose("Skipping refresh of assignments for {0}: {1}", userSid, e);
                    continue;
                }

                foreach (RoleAssignment roleAssignment in roleAssignmentList)
                {
                    try
                    {
                        // Mark whether or not this role assignment is active.  If none of the
                        // role assignments are active for a role we can skip checking exact
                        // details (rights) in that role definition later
                        bool roleAssignmentActive = IsAssignmentInScope(zoneHierarchy, roleAssignment);

                        if (roleAssignmentStatus.ContainsKey(roleAssignment.RoleHandle))
                        {
                            if (roleAssignmentActive)
                                roleAssignmentStatus[roleAssignment.RoleHandle] = true;
                        }
                        else
                        {
                            roleAssignmentStatus[roleAssignment.RoleHandle] = roleAssignmentActive;
                        }
                    }
                    catch (Exception e)
                    {
                        // Cannot refresh IsAssignmentInScope while creating an access token, i.e. because a group in the assignment was deleted
                        // Don't throw, we want to try and update the cache as much as we can if the caller is a background refresh thread
                        Log.Verbose("Problem caching role assignment {0}: {1}", roleAssignment, e);
                    }
                }
            }

            // local role assignments are always both a role assignment and 
            // must be active to do anything
            foreach (RoleAssignmentList localAssignmentList in assignments.Values)
            {
                foreach (RoleAssignment roleAssignment in localAssignmentList)
                {
                    roleAssignmentStatus[roleAssignment.RoleHandle] = true;
                }
            }

            // Refresh the role definitions regardless of active status or whether or not
            // they have a right we can cache.
            // we have to do this because server will update OwnerId for these entries
            // and we don't want to accidentally display a stale OwnerId value
            List<Result<string, RoleDefinition>> updatedRoleDefinitionResults = GetRoleDefinitions(roleAssignmentStatus.Keys, maximumAge, false, false);

            // references to the updated rights
            HashSet<string> updatedRights = new HashSet<string>();

            // Update access token info for elevated service rights only
            // Note that we fetch the role definitions based on the
            // status of the role definitions (both active and inactive)
            // but only save the right handles of the active ones
            // below so that a refresh via GetAccessTokenInfo
            // below will be limited to the ones that are
            // actually in use for this sid
            foreach (Result<string, RoleDefinition> updatedRoleDefinitionResult in updatedRoleDefinitionResults)
            {
                var updatedRoleDefinitionKey = updatedRoleDefinitionResult.Key;
                var updatedRoleDefinitionValue = updatedRoleDefinitionResult.Value;
                var updatedRoleDefinitionException = updatedRoleDefinitionResult.Exception;

                if (updatedRoleDefinitionException == null)
                {
                    // Rights are only followed for active roles or for roles that carry network
                    // rights, which keeps the elevated account refresh limited to rights that can
                    // actually be used.
                    if (roleAssignmentStatus[updatedRoleDefinitionKey] || updatedRoleDefinitionValue.HasNetworkRights)
                    {
                        foreach (string rightHandle in updatedRoleDefinitionValue.RightHandles)
                        {
                            updatedRights.Add(rightHandle);
                        }
                    }
                }
                else
                {
                    // Problem updating role definition, don't throw, we want to try and refresh as much as we can
                    Log.Verbose("Problem updating role definition {0}: {1}", updatedRoleDefinitionKey, updatedRoleDefinitionException);
                }
            }

            IEnumerable<Result<string, Right>> updatedRightResults = GetRights(updatedRights, maximumAge, false, false);
            foreach (var updatedRightResult in updatedRightResults)
            {
                var updatedRightKey = updatedRightResult.Key;
                var updatedRightValue = updatedRightResult.Value;
                var updatedRightException = updatedRightResult.Exception;

                if (updatedRightException == null)
                {
                    try
                    {
                        // Only rights that elevate to a service account need that account's token
                        // info refreshed; the call is made for its caching effect and its result
                        // is discarded.
                        if (updatedRightValue.ElevatedAccount is ElevatedServiceAccount)
                            GetAccessTokenInfo((SecurityIdentifier)((ElevatedServiceAccount)updatedRightValue.ElevatedAccount).Sid);
                    }
                    catch (Exception e)
                    {
                        // Problem updating access token info for a particular elevated account, don't throw because
                        // we want to try and refresh as much as we can if the caller is a background refresh thread
                        Log.Verbose("Unable to update elevated account {0} for right {1}: {2}", updatedRightValue.ElevatedAccount, updatedRightKey, e);
                    }
                }
                else
                {
                    // Problem updating right, don't throw, we want to try and refresh as much as we can
                    Log.Verbose("Problem updating access token in right {0}: {1}", updatedRightKey, updatedRightException);
                }
            }
        }

        /// <summary>
        /// Clear the cache and reload the local and cloud info.
        /// </summary>
        public void FlushCache()
        {
            ThrowIfDisposed();

            // The keyed caches are cleared outside m_zoneMutex; only the local assignments and
            // connectors are reset under the lock.
            m_accessTokenInfo.Clear();
            m_sids.Clear();
            m_names.Clear();
            m_assignees.Clear();
            m_roleAssignments.Clear();
            m_roleDefinitions.Clear();
            m_roleHandles.Clear();
            m_rights.Clear();

            // Clearing, deleting the file and reloading all happen while holding the lock, so
            // readers that take the lock never see an empty or half-built local map.
            lock (m_zoneMutex)
            {
                // The map may still be null if it has not been loaded yet or EmptyCache has run.
                if (m_localRoleAssignments!=null)
                    m_localRoleAssignments.Clear();
                // The persisted file is deleted before the reload so that the refresh cannot bring
                // the old data back from disk.
                File.Delete(Path.Combine(AgentSettings.CacheDirectory, FileNames.LocalRoleAssignments));
                // Refresh local info while blocked so that new queries
                // don't get stale data.
                RefreshLocalInfoInternal(TimeSpan.Zero);

                if (m_connectors != null) m_connectors.Clear();
                if (m_connectorsStatus != null) m_connectorsStatus.Clear();
                File.Delete(Path.Combine(AgentSettings.CacheDirectory, FileNames.Connectors));
                RefreshConnectorsInternal();
            }
        }


        /// <summary>
        /// Remove expired entries from the cache.
        /// </summary>
        /// <param name="expirationAge">Time to keep entries.</param>
        public void CleanCache(TimeSpan expirationAge)
        {
            // Only the time-based caches are cleaned here. Local assignments, connectors and
            // m_roleHandles are left alone.
            ThrowIfDisposed();

            m_accessTokenInfo.CleanCache(expirationAge);
            m_sids.CleanCache(expirationAge);
            m_names.CleanCache(expirationAge);
            m_assignees.CleanCache(expirationAge);
            m_roleAssignments.CleanCache(expirationAge);
            m_roleDefinitions.CleanCache(expirationAge);
            m_rights.CleanCache(expirationAge);

            // Local assignments don't expire.
        }

        /// <summary>
        /// Dump the cache contents.
        /// </summary>
        /// <param name="sids">Cached sids.</param>
        /// <param name="names">Cached names.</param>
        /// <param name="assignees">Cached assignees.</param>
        /// <param name="localRoleAssignmentsList">Local role assignments dumped in a sortable list.</param>
        /// <param name="roleAssignmentsList">Role assignments dumped in a sortable list.</param>
        /// <param name="roleDefinitions">Role definitions.</param>
        /// <param name="rights">Cached rights.</param>
        /// <param name="accessTokenInfoList">AccessTokenInfo list for caculating group memberships for users part for the zone.</param>
        /// <param name="zoneHierarchy">The list of scopes to search.</param>
        public void DumpCache(
            out List<CacheEntryInfo<SamName>> sids,
            out List<CacheEntryInfo<SerializableSid>> names,
            out List<CacheEntryInfo<Assignee>> assignees,
            out List<RoleAssignmentList> localRoleAssignmentsList,
            out List<CacheEntryInfo<RoleAssignmentList>> roleAssignmentsList,
            out List<CacheEntryInfo<RoleDefinition>> roleDefinitions,
            out List<CacheEntryInfo<Right>> rights,
            out List<CacheEntryInfo<AccessTokenInfo>> accessTokenInfoList,
            out List<Zone> zoneHierarchy)
        {
            ThrowIfDisposed();

            lock (m_zoneMutex)
            {
                zoneHierarchy = m_zoneHierarchy;
                // The values are copied into a new list under the lock so that the dump does not
                // share the live collection; the zone list itself is returned by reference.
                localRoleAssignmentsList = new List<RoleAssignmentList>(m_localRoleAssignments.Values);
            }

            sids = m_sids.DumpCache();
            names = m_names.DumpCache();
            assignees = m_assignees.DumpCache();
            roleAssignmentsList = m_roleAssignments.DumpCache();
            roleDefinitions = m_roleDefinitions.DumpCache();
            rights = m_rights.DumpCache();
            accessTokenInfoList = m_accessTokenInfo.DumpCache();
        }

        /// <summary>
        /// Get SamName from Sid.
        /// </summary>
        /// <param name="sid">Sid to check.</param>
        public SamName LookupAccountSid(SecurityIdentifier sid)
        {
            return LookupAccountSid(sid, AgentSettings.CacheExpiration, false);
        }

        /// <summary>
        /// Get sid for account name (either samName or upn).
        /// </summary>
        /// <param name="name">Name to check.</param>
        public SecurityIdentifier LookupAccountName(string name)
        {
            return LookupAccountName(name, AgentSettings.CacheExpiration, false);
        }

        /// <summary>
        /// Cache the information from an access token info.
        /// </summary>
        /// <param name="accessTokenInfo">The access token info instance.</param>
        public void CacheTokenInfo(AccessTokenInfo accessTokenInfo)
        {
            // The sid string is taken before CleanAccessTokenInfo runs, and every key below is
            // derived from accessTokenInfo after it has been cleaned.
            string primarySidString = accessTokenInfo.PrimarySid.ToString();
            CleanAccessTokenInfo(accessTokenInfo);

            // Entries are written only if they are unlocked, so a cached value that is locked is
            // never overwritten by this call.
            m_accessTokenInfo.SetValueIfUnlocked(primarySidString, accessTokenInfo);

            string samNameString = accessTokenInfo.SamName.ToString();
            m_sids.SetValueIfUnlocked(primarySidString, new SamName(samNameString));
            // The name is stored lower case, so lookups by sam name must lower-case the key too;
            // the UPN form is stored as ToUpn returns it.
            m_names.SetValueIfUnlocked(samNameString.ToLower(), new SerializableSid(primarySidString));
            m_names.SetValueIfUnlocked(accessTokenInfo.SamName.ToUpn((SecurityIdentifier)accessTokenInfo.PrimarySid), new SerializableSid(primarySidString));
        }


    /// <summary>
    /// Empty the cache by creating new objects.
    /// </summary>
    /// <param name="backupCache">True to backup cache directory rather then delete it permentally.</param>
    private void EmptyCache(bool backupCache)
    {
        // The in-memory fields are nulled alongside their files, so callers have to reload before
        // using zones, local assignments or connectors again.
        m_zoneHierarchy = null;
        CleanupCache(AgentSettings.CacheDirectory, FileNames.ZoneHierarchy, backupCache);

        m_localRoleAssignments = null;
        CleanupCache(AgentSettings.CacheDirectory, FileNames.LocalRoleAssignments, backupCache);

        m_connectors = null;
        m_connectorsStatus = null;
        CleanupCache(AgentSettings.CacheDirectory, FileNames.Connectors, backupCache);

        // The persistent caches are disposed and recreated empty rather than left null, so the
        // keyed cache fields can still be used right after this call.
        CleanupCache(ref m_accessTokenInfo, Path.Combine(AgentSettings.CacheDirectory, FileNames.Tokens), backupCache);
        CleanupCache(ref m_sids, Path.Combine(AgentSettings.CacheDirectory, FileNames.Sids), backupCache);
        CleanupCache(ref m_names, Path.Combine(AgentSettings.CacheDirectory, FileNames.Names), backupCache);
        CleanupCache(ref m_assignees, Path.Combine(AgentSettings.CacheDirectory, FileNames.Assignees), backupCache);
        CleanupCache(ref m_roleAssignments, Path.Combine(AgentSettings.CacheDirectory, FileNames.RoleAssignments), backupCache);
        CleanupCache(ref m_roleDefinitions, Path.Combine(AgentSettings.CacheDirectory, FileNames.RoleDefinitions), backupCache);
        CleanupCache(ref m_rights, Path.Combine(AgentSettings.CacheDirectory, FileNames.Rights), backupCache);

        // Role handle lookups have no backing file and are simply replaced.
        m_roleHandles = new Dictionary<RoleReference, string>();
    }

    /// <summary>
    /// Cleanup cache file by moving it into the specified directory or delete it permentally.
    /// </summary>
    /// <param name="cacheDirectory">Location of cache dir.</param>
    /// <param name="fileName">File to remove.</param>
    /// <param name = "backupCache">True to backup cache directory rather then delete it permentally.</param>
    static void CleanupCache(string cacheDirectory, string fileName, bool backupCache)
    {
        string filePath = Path.Combine(cacheDirectory, fileName);
        Log.Verbose("Cleanup cache file {0}", filePath);

        if (backupCache)
        {
            // A missing file is logged and skipped when backing up; when deleting, File.Delete is
            // called whether or not the file exists.
            if (File.Exists(filePath))
            {
                // Move corrupted files to directory.
                String destination =
                    Path.Combine(AgentSettings.CorruptCacheDirectory, String.Format("{0}_{1}", Guid.NewGuid(), fileName));
                Log.Verbose("Move cache file from {0} to {1}.", filePath, destination);
                File.Move(filePath, destination);
            }
            else
            {
                Log.Verbose("Cache file {0} does not exists", filePath);
            }
        }
        else
        {
            Log.Verbose("Delete cache file {0}", filePath);
            File.Delete(filePath);
        }
    }

    /// <summary>
    /// Cleanup cache file by moving it into the specified directory or delete it premanently.
    /// </summary>
    /// <typeparam name="TValue">The type of data kept in the cache file.</typeparam>
    /// <param name="persistentDictionary">The cache to be created.</param>
    /// <param name="filePath">File to remove.</param>
    /// <param name="backupCache">True to backup cache directory rather then delete it permentally.</param>
    static void CleanupCache<TValue>(ref PersistentCacheDictionary<TValue> persistentDictionary, string filePath, bool backupCache)
    where TValue : Serializable, new()
    {
        Log.Verbose("Cleanup cache file {0}", filePath);

        if (persistentDictionary != null)
        {
            // The old dictionary is disposed before its file is moved or recreated, so nothing is
            // still holding the file open.
            persistentDictionary.Dispose();
        }

        if (backupCache)
        {
            PersistentCacheDictionary<TValue>.Move(filePath, AgentSettings.CorruptCacheDirectory);
        }

        // FileMode.Create always starts an empty cache, replacing any file that is still at this
        // path.
        persistentDictionary = new PersistentCacheDictionary<TValue>(filePath, FileMode.Create, AgentSettings.CacheKeyPrefixLength);
    }
    }
}
