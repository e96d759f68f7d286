/*
 * Works out which security principals can perform three delegated tasks on a computer role:
 * managing its role assignments, modifying it, and removing it. It does this by reading directory
 * ACLs. Each task has three entry points: a lazy sequence of candidate SIDs gathered from
 * container ACLs (and, for two tasks, from a schema default descriptor), a lazy sequence of
 * effective-trustee records for supplied trustee entries, and a boolean token-group check.
 * DelegationQuery decides the actual rights; this class picks the containers, refreshes their
 * descriptors and collects trustees. Two per-instance dictionaries cache trustee lists, and the
 * domain SID is loaded once, on first need.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// An instance is tied to one computer role, and its caches are never cleared, so trustee lists
    /// reflect the directory as this instance first read it.
    /// </summary>
    internal class ComputerRoleGetDelegation
    {
        Zalmevik.SolraFen.API.DALRIVIK50.ComputerRole m_compRole;
        DelegationQuery m_query;
        Session m_session;
        /// <summary>
        /// Trustee SIDs per container, keyed by DirectoryEntry.Guid. GetAllTrusteesOnResourceEntry
        /// fills it, and later calls reuse an entry even after RefreshCache has reloaded that
        /// container's descriptor.
        /// </summary>
        Dictionary<Guid, List<SecurityIdentifier>> m_cacheTrusteesOnResource;
        /// <summary>
        /// SIDs taken from a schema class's default security descriptor, keyed by class name such
        /// as "ms-DS-Az-Role". The list stored here is the same instance handed back to callers.
        /// </summary>
        Dictionary<string, List<SecurityIdentifier>> m_cacheTrusteesOnSecurityDescriptor;
        /// <summary>
        /// Resolved once in the constructor and passed to the SID-based right queries that take a
        /// domain.
        /// </summary>
        Domain m_domain;
        /// <summary>
        /// Null until GetAllTrusteesOnSecurityDescriptor first reads the domain's objectSid. After
        /// that it is reused for every SID rewrite made by this instance.
        /// </summary>
        SecurityIdentifier m_domainSid;

        /// <summary>
        /// Passed to RefreshCache before any ACL is read, so ObjectSecurity and the right queries
        /// work from the object's current security descriptor rather than a stale cached one.
        /// </summary>
        string[] ACL_REQUIRED_ATTRIBUTES = new string[] { "ntSecurityDescriptor" };
        /// <summary>
        /// The only attribute the schema search loads, which is the SDDL string parsed in
        /// GetAllTrusteesOnSecurityDescriptor.
        /// </summary>
        string[] SDDL_REQUIRED_ATTRIBUTES = new string[] { "defaultSecurityDescriptor" };


        public ComputerRoleGetDelegation(Zalmevik.SolraFen.API.DALRIVIK50.ComputerRole computerRole)
        {
            m_compRole = computerRole;
            m_session = m_compRole.Zone.Cims.Session;
            m_cacheTrusteesOnResource = new Dictionary<Guid, List<SecurityIdentifier>>();
            m_cacheTrusteesOnSecurityDescriptor = new Dictionary<string, List<SecurityIdentifier>>();
            // The domain name comes from the zone's LDAP path, so rights are evaluated in the
            // domain that holds the zone.
            m_domain = m_compRole.Zone.Cims.Session.GetDomain(DirectoryServices.GetDomainNameFromLdapPath(m_compRole.Zone.ADsPath));
            // One query object is shared by the SID-based and effective-right checks below. The
            // token-group checks call static DelegationQuery methods instead.
            m_query = new DelegationQuery(m_session);
        }

        /// <summary>
        /// Get the task list for every Trustee (Manager Role Assignments In Computer Role Must Hold the Directory Service Update Time and Manage Role Assignments Permission)
        /// </summary>
        /// <returns>All the trustees</returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnManageRoleAssignmentsInComputerRoleTask()
        {
            // As an iterator, this body does not run until the result is enumerated. The Complete
            // trace is written only if enumeration reaches the end.
            Trace.Information("GetTrustee.ManageRoleAssignmentsInComputerRoleTask Begin...");
            // Records SIDs already tested, so each principal is evaluated at most once per
            // enumeration.
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // The task spans two objects: the role container, which carries the role-assignment
            // right, and the zone's store container, which carries the update-time right.
            DirectoryEntry roleContainer = m_compRole.GetDzRolesContainer();
            DirectoryEntry storeContainer = ((Zone)m_compRole.Zone).GetDzStoreContainer();
            // Both descriptors are reloaded before anything reads their ACLs or evaluates rights
            // on them.
            roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            // Candidates are every SID on either container's ACL, plus every SID in the role
            // class's default descriptor after domain rewriting. Union drops duplicates by SID
            // value and keeps first-seen order.
            var allTrustees = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { roleContainer, storeContainer });
            var trusteesOnScDescriptor = GetAllTrusteesOnSecurityDescriptor("ms-DS-Az-Role");
            allTrustees = allTrustees.Union(trusteesOnScDescriptor);

            foreach (SecurityIdentifier sid in allTrustees)
            {
                // The Contains check compares SIDs by value, because SecurityIdentifier overrides
                // equality.
                if (cachedSidList.Contains(sid)) continue;
                cachedSidList.Add(sid);

                // Both rights are required. The && skips the store check when the role-assignment
                // right is missing, so a SID that holds only the role right is never yielded.
                if (m_query.ManageRoleAssignmentsRight(roleContainer, sid, m_domain) && m_query.DzUpdateTimeRight(storeContainer, sid))
                {
                    // Results stream out as they are found. If the caller stops enumerating early,
                    // the remaining candidates are never queried.
                    yield return sid;
                }
            }
            Trace.Information("GetTrustee.ManageRoleAssignmentsInComputerRoleTask Complete.");
        }

        /// <summary>
        /// Get the task list for every Trustee (Modify Computer Roles Must Hold the Modify Permission)
        /// </summary>
        /// <returns>All the trustees</returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyComputerRoleTask()
        {
            Trace.Information("GetTrustee.ModifyComputerRoleTask Begin...");
            // Same one-evaluation-per-SID guard as in the role-assignment task.
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // The scope container alone carries the modify right for this task.
            DirectoryEntry scopeEntry = m_compRole.GetDzScopeContainer();
            scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            var allTrustees = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { scopeEntry });
            // Principals named only in the scope class's default descriptor are also tested, so
            // rights that a new scope object would inherit from that default are considered.
            var trusteesOnScDescriptor = GetAllTrusteesOnSecurityDescriptor("ms-DS-Az-Scope");
            allTrustees = allTrustees.Union(trusteesOnScDescriptor);

            foreach (SecurityIdentifier sid in allTrustees)
            {
                if (cachedSidList.Contains(sid)) continue;
                cachedSidList.Add(sid);

                // A single right decides the result, and it is evaluated with the zone's domain.
                if (m_query.ModifyComputerRoleRight(scopeEntry, sid, m_domain))
                {
                    yield return sid;
                }
            }
            Trace.Information("GetTrustee.ModifyComputerRoleTask Complete.");
        }

        /// <summary>
        /// Get the task list for every Trustee (Remove Computer Roles Must Hold the Delete Child Permission)
        /// </summary>
        /// <returns>All the trustees</returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveComputerRoleTask()
        {
            Trace.Information("GetTrustee.RemoveAccessZonesTask Begin...");
            // Same one-evaluation-per-SID guard as in the other tasks.
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            DirectoryEntry scopeEntry = m_compRole.GetDzScopeContainer();
            scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            // Only the scope container's own ACL supplies candidates here. No default descriptor
            // is consulted, so a principal named only in the schema default is never tested for
            // removal.
            var allTrustees = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { scopeEntry });
            foreach (SecurityIdentifier sid in allTrustees)
            {
                if (cachedSidList.Contains(sid)) continue;
                cachedSidList.Add(sid);

                // Unlike the modify check, this right query takes no domain argument.
                if (m_query.RemoveComputerRoleRight(scopeEntry, sid))
                {
                    yield return sid;
                }
            }
            Trace.Information("GetTrustee.RemoveAccessZonesTask Complete.");
        }

        /// <summary>
        /// Get the task list for every Trustee (Manager Role Assignments In Computer Role Must Hold the Directory Service Update Time and Manage Role Assignments Permission)
        /// </summary>
        /// <returns>All the trustees</returns>
        public IEnumerable<ComputerRoleDelegationEffectiveTrustee> GetEffectiveTrusteeOnManageRoleAssignmentsInComputerRoleTask(DirectoryEntry[] trustees)
        {
            // Evaluates the supplied trustee entries rather than SIDs found on ACLs. Entries are
            // not de-duplicated, so a repeated entry yields a repeated record.
            Trace.Information("GetEffectiveTrustee.ManageRoleAssignmentsInComputerRoleTask Begin...");

            // The two containers are refreshed once per enumeration and shared by every trustee in
            // the loop.
            DirectoryEntry roleContainer = m_compRole.GetDzRolesContainer();
            DirectoryEntry storeContainer = ((Zone)m_compRole.Zone).GetDzStoreContainer();
            roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            foreach (DirectoryEntry entry in trustees)
            {
                SecurityIdentifier[] souceRoleMgr;
                SecurityIdentifier[] souceDzStore;
                // Each out array lists the SIDs through which the trustee holds that right. The
                // store query runs only when the first one succeeds, and that is also the only
                // case in which the intersection below is computed.
                if (m_query.ManageRoleAssignmentsEffectiveRight(roleContainer, entry, m_domain, out souceRoleMgr) && m_query.DzUpdateTimeEffectiveRight(storeContainer, entry, out souceDzStore))
                {
                    // Source keeps only SIDs that grant both rights. For example, role rights via
                    // {User, GroupA} and store rights via {GroupA, GroupB} give {GroupA}. An empty
                    // intersection still produces a record, because only the two booleans gate the
                    // yield.
                    SecurityIdentifier[] souce = (souceRoleMgr.Intersect(souceDzStore)).ToArray();
                    // Each record ties the trustee entry to its granting SIDs and to the task it
                    // qualified for.
                    yield return new ComputerRoleDelegationEffectiveTrustee()
                    {
                        TrusteeEntry = entry,
                        Source = souce,
                        ComputerRoleTask = ComputerRoleDelegationTasks.ManageRoleAssignments
                    };
                }
            }
            Trace.Information("GetEffectiveTrustee.ManageRoleAssignmentsInComputerRoleTask Complete.");
        }

        /// <summary>
        /// Get the task list for every Trustee (Modify Computer Roles Must Hold the Modify Permission)
        /// </summary>
        /// <returns>All the trustees</returns>
        public IEnumerable<ComputerRoleDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyComputerRoleTask(DirectoryEntry[] trustees)
        {
            Trace.Information("GetEffectiveTrustee.ModifyComputerRoleTask Begin...");

            // The scope descriptor is refreshed once before the loop and reused for every trustee.
            DirectoryEntry scopeEntry = m_compRole.GetDzScopeContainer();
            scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            foreach (DirectoryEntry entry in trustees)
            {
                SecurityIdentifier[] souceModifyComputerRoles;
                // The query reports both whether the trustee holds the modify right and which SIDs
                // grant it. Those SIDs become the record's Source unchanged.
                if (m_query.ModifyComputerRoleEffectiveRight(scopeEntry, entry, m_domain, out souceModifyComputerRoles))
                {
                    yield return new ComputerRoleDelegationEffectiveTrustee()
                    {
                        TrusteeEntry = entry,
                        Source = souceModifyComputerRoles,
                        ComputerRoleTask = ComputerRoleDelegationTasks.ModifyComputerRole
                    };
                }
            }

            Trace.Information("GetEffectiveTrustee.ModifyComputerRoleTask Complete.");
        }

        /// <summary>
        /// Get the task list for every Trustee (Remove Computer Roles Must Hold the Delete Child Permission)
        /// </summary>
        /// <returns>All the trustees</returns>
        public IEnumerable<ComputerRoleDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveComputerRoleTask(DirectoryEntry[] trustees)
        {
            Trace.Information("GetEffectiveTrustee.RemoveAccessZonesTask Begin...");

            // The scope descriptor is refreshed once per enumeration, as in the modify task.
            DirectoryEntry scopeEntry = m_compRole.GetDzScopeContainer();
            scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            foreach (DirectoryEntry entry in trustees)
            {
                SecurityIdentifier[] souceDeleteChild;
                // No domain is passed here. The SIDs granting delete-child access become the
                // record's Source.
                if (m_query.RemoveComputerRoleEffectiveRight(scopeEntry, entry, out souceDeleteChild))
                {
                    yield return new ComputerRoleDelegationEffectiveTrustee()
                    {
                        TrusteeEntry = entry,
                        Source = souceDeleteChild,
                        ComputerRoleTask = ComputerRoleDelegationTasks.RemoveComputerRole
                    };
                }
            }
            Trace.Information("GetEffectiveTrustee.RemoveAccessZonesTask Complete.");
        }


        /// <summary>
        /// Check the effective right on two task (Directory Service Update Time, Manage Role Assignments)
        /// </summary>
        public bool CheckEffectiveOnManageRoleAssignmentsTask(DirectoryEntry trustee)
        {
            // Stays false when either container cannot be obtained, so a missing container reads
            // as "not allowed" rather than an error.
            bool allowed = false;
            DirectoryEntry storeContainer = ((Zone)m_compRole.Zone).GetDzStoreContainer();
            DirectoryEntry roleContainer = m_compRole.GetDzRolesContainer();

            if (storeContainer != null && roleContainer != null)
            {
                storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                // Rights are evaluated from the trustee's token groups against the refreshed
                // descriptors. The store right is checked first, and the role check is skipped if
                // it fails. Each operand fetches its own connection.
                allowed = DelegationQuery.DzUpdateTimeRightByTokenGroup(m_compRole.Zone.Cims.GetConnection(), storeContainer, trustee) &&
                    DelegationQuery.ManageRoleAssignmentsRightByTokenGroup(m_compRole.Zone.Cims.GetConnection(), roleContainer, trustee);
            }

            return allowed;
        }

        /// <summary>
        /// Check the effective right on the Modify Computer Roles task
        /// </summary>
        public bool CheckEffectiveOnModifyComputerRoleTask(DirectoryEntry trustee)
        {
            // Stays false if the scope container is missing.
            bool allowed = false;

            DirectoryEntry scopeContainer = m_compRole.GetDzScopeContainer();

            if (scopeContainer != null)
            {
                scopeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                // The modify right is computed from the trustee's token groups, so group
                // membership counts as well as direct ACL entries.
                allowed = DelegationQuery.ModifyComputerRolesRightByTokenGroup(m_compRole.Zone.Cims.GetConnection(), scopeContainer, trustee);
            }

            return allowed;
        }

        /// <summary>
        /// Check the effective right on the Remove Computer Roles task
        /// </summary>
        public bool CheckEffectiveOnRemoveComputerRoleTask(DirectoryEntry trustee)
        {
            // Stays false if the scope container is missing.
            bool allowed = false;

            DirectoryEntry scopeContainer = m_compRole.GetDzScopeContainer();

            if (scopeContainer != null)
            {
                scopeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                // Same token-group evaluation as the modify check, but for the removal right on
                // the scope container.
                allowed = DelegationQuery.RemoveComputerRoleRightByTokenGroup(m_compRole.Zone.Cims.GetConnection(), scopeContainer, trustee);
            }

            return allowed;
        }


        #region Others
        /// <summary>
        /// Get the trustees named in the access rules of the given resources
        /// </summary>
        IEnumerable<SecurityIdentifier> GetAllTrusteesOnResourceEntry(DirectoryEntry[] resources)
        {
            // Accumulates the SIDs of all resources. A new list is built for each resource, and
            // the final one is returned, never a cached list.
            List<SecurityIdentifier> allTrustees = new List<SecurityIdentifier>();
            for (int i = 0; i < resources.Length; i++)
            {
                List<SecurityIdentifier> cachedsids = null;
                // On a cache hit the ACL is not read again, even if the caller has just refreshed
                // the descriptor.
                if (!m_cacheTrusteesOnResource.TryGetValue(resources[i].Guid, out cachedsids))
                {
                    var sids = new List<SecurityIdentifier>();
                    // get the ACL rule that the trustee not null
                    foreach (AuthorizationRule authRule in resources[i].ObjectSecurity.GetAccessRules(includeExplicit: true, includeInherited: true, targetType: typeof(SecurityIdentifier)))
                    {
                        ActiveDirectoryAccessRule rule = authRule as ActiveDirectoryAccessRule;
                        // Rules that are not directory access rules are skipped.
                        if (rule == null) continue;
                        // The identity is already a SID because of the requested target type, so
                        // this Translate yields the same SID typed for use.
                        SecurityIdentifier sid = (SecurityIdentifier)rule.IdentityReference.Translate(typeof(SecurityIdentifier));
                        // Removes duplicates within one container, since many rules can name the
                        // same principal.
                        if (!sids.Contains(sid)) sids.Add(sid);
                    }

                    // Cached even when empty, so a container with no usable rules is not re-read
                    // by this instance.
                    m_cacheTrusteesOnResource.Add(resources[i].Guid, sids);
                    cachedsids = sids;
                }
                // Merges with earlier resources. For example, container 1 gives {A, B} and
                // container 2 gives {B, C}, so the result is {A, B, C} in that order.
                allTrustees = allTrustees.Union(cachedsids).ToList<SecurityIdentifier>();
            }

            return allTrustees;
        }

        /// <summary>
        /// Get the trustees named in the default security descriptor of the schema class
        /// </summary>
        IEnumerable<SecurityIdentifier> GetAllTrusteesOnSecurityDescriptor(string className)
        {
            // Receives the cached list on a hit, which is then returned as is.
            List<SecurityIdentifier> allTrustees = null;
            if (!m_cacheTrusteesOnSecurityDescriptor.TryGetValue(className, out allTrustees))
            {
                string DefaultSecurityDescriptor = string.Empty;
                // The domain SID is read once per instance, from the binary objectSid starting at
                // offset 0.
                if (m_domainSid == null)
                {
                    DirectoryEntry domainEntry = m_session.GetDirectoryEntry(m_domain.Dn, new string[] { "objectSid" });
                    m_domainSid = new SecurityIdentifier(domainEntry.GetProperties("objectSid").Value as byte[], 0);
                }
                // first get the Default SecurityDescriptor
                using (DirectoryEntry schemaEntry = m_compRole.Zone.Cims.GetConnection().GetSchemaContainer())
                {
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(schemaEntry))
                    {
                        // Matches the class by its Name attribute and takes the first result only.
                        searcher.SearchFilter = SearchFilter.EqualityMatch("Name", className);
                        searcher.PropertiesToLoad.AddRange(SDDL_REQUIRED_ATTRIBUTES);
                        // The first value of defaultSecurityDescriptor is expected to be an SDDL
                        // string.
                        DefaultSecurityDescriptor = searcher.FindOne().GetProperties("defaultSecurityDescriptor")[0] as string;
                    }
                }

                // Builds an in-memory descriptor that is not bound to any directory object, used
                // only to enumerate its rules.
                ActiveDirectorySecurity ads = new ActiveDirectorySecurity();
                allTrustees = new List<SecurityIdentifier>();
                ads.SetSecurityDescriptorSddlForm(DefaultSecurityDescriptor);
                // Explicit and inherited rules are read with identities as SIDs, as for live ACLs.
                foreach (AuthorizationRule authRule in ads.GetAccessRules(includeExplicit: true, includeInherited: true, targetType: typeof(SecurityIdentifier)))
                {
                    ActiveDirectoryAccessRule rule = authRule as ActiveDirectoryAccessRule;
                    if (rule == null) continue;
                    SecurityIdentifier sid = (SecurityIdentifier)rule.IdentityReference.Translate(typeof(SecurityIdentifier));
                    // Each SID is passed through UpdateDomainSid before it is stored. Duplicates
                    // are not filtered here; the callers' Union removes them.
                    allTrustees.Add(UpdateDomainSid(sid, m_domainSid));
                }
                // Cached even if empty, so a class is searched in the schema at most once per
                // instance.
                m_cacheTrusteesOnSecurityDescriptor.Add(className, allTrustees);
            }
            // Returns the same list instance that is held in the cache.
            return allTrustees;
        }

        /// <summary>
        /// Change the sid tail to the specified sid
        /// </summary>
        SecurityIdentifier UpdateDomainSid(SecurityIdentifier sid, SecurityIdentifier domainSid)
        {
            // By default the input SID is returned unchanged.
            SecurityIdentifier singlesid = sid;

            // Only SIDs that have an account-domain part are considered. A SID such as Everyone
            // has none and passes straight through.
            if (sid.AccountDomainSid != null)
            {
                // Each branch rebuilds the SID from its well-known type and the zone's domain SID.
                // For domain-relative types, the relative ID is kept and the domain part replaced.
                // The constructor ignores the domain argument for types that need no domain.
                if (sid.IsWellKnown(WellKnownSidType.NullSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.NullSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.WorldSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.WorldSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.LocalSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.LocalSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.CreatorGroupSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.CreatorGroupSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.CreatorOwnerServerSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.CreatorOwnerServerSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.CreatorGroupServerSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.CreatorGroupServerSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.NTAuthoritySid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.NTAuthoritySid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.DialupSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.DialupSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.NetworkSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.NetworkSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BatchSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BatchSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.InteractiveSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.InteractiveSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.ServiceSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.ServiceSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AnonymousSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AnonymousSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.ProxySid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.ProxySid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.EnterpriseControllersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.EnterpriseControllersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.SelfSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.SelfSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.RestrictedCodeSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.RestrictedCodeSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.TerminalServerSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.TerminalServerSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.RemoteLogonIdSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.RemoteLogonIdSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.LogonIdsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.LogonIdsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.LocalServiceSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.NetworkServiceSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinDomainSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinDomainSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinGuestsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinGuestsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPowerUsersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinPowerUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinAccountOperatorsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinAccountOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinSystemOperatorsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinSystemOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPrintOperatorsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinPrintOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinBackupOperatorsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinBackupOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinReplicatorSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinReplicatorSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinRemoteDesktopUsersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinRemoteDesktopUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountAdministratorSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountGuestSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountGuestSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountKrbtgtSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountKrbtgtSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid))
                {
                    // Example: a Domain Admins SID S-1-5-21-A-B-C-512 becomes S-1-5-21-X-Y-Z-512,
                    // where S-1-5-21-X-Y-Z is m_domainSid.
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountDomainUsersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountDomainUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountDomainGuestsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountDomainGuestsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountComputersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountComputersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountControllersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountControllersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountCertAdminsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountCertAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountSchemaAdminsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountSchemaAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountEnterpriseAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountPolicyAdminsSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountPolicyAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountRasAndIasServersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.AccountRasAndIasServersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.NtlmAuthenticationSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.NtlmAuthenticationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.DigestAuthenticationSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.DigestAuthenticationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.SChannelAuthenticationSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.SChannelAuthenticationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.ThisOrganizationSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.ThisOrganizationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.OtherOrganizationSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.OtherOrganizationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinIncomingForestTrustBuildersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinIncomingForestTrustBuildersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPerformanceMonitoringUsersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinPerformanceMonitoringUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPerformanceLoggingUsersSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinPerformanceLoggingUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinAuthorizationAccessSid))
                {
                    singlesid = new SecurityIdentifier(WellKnownSidType.BuiltinAuthorizationAccessSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.WinBuiltinTerminalServerLicenseServersSid))
                {
                    // This is the last type tested. The first matching branch wins, and later ones
                    // are skipped.
                    singlesid = new SecurityIdentifier(WellKnownSidType.WinBuiltinTerminalServerLicenseServersSid, domainSid);
                }

            }
    
           
            // A domain SID that matches none of the listed types, such as an ordinary group or
            // user, is returned exactly as received.
            return singlesid;
        }

        #endregion
    }
}
