using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// This class is used to enumerate required zone delegation for particular task.
    /// For API users, use one or multiple methods in this class, and then enumerate the collection of trustee return to construct zone delegation for that task.
    /// </summary>
    class ZoneGetDelegation
    {
        private Zone m_zone;
        private DelegationQuery m_query;
        private Session m_session;
        /// <summary>
        /// Trustee SIDs read from an entry's ACL, keyed by the entry's Guid. Entries are never
        /// evicted, so an ACL changed after the first read is not seen again by this instance.
        /// </summary>
        private Dictionary<Guid, List<SecurityIdentifier>> m_cacheTrusteesOnResource;
        /// <summary>
        /// Trustee SIDs read from a schema class's defaultSecurityDescriptor, keyed by class name
        /// and held for the life of this instance.
        /// </summary>
        private Dictionary<string, List<SecurityIdentifier>> m_cacheTrusteesOnSecurityDescriptor;
        private Domain m_domain;
        /// <summary>
        /// Loaded lazily on the first default-descriptor lookup, then reused for every class.
        /// </summary>
        private SecurityIdentifier m_domainSid;
        /// <summary>
        /// attributes to load so that the ntSecurityDescriptor of an entry is available.
        /// </summary>
        private string[] ACL_REQUIRED_ATTRIBUTES = new string[] { "ntSecurityDescriptor" };

        /// <summary>
        /// attributes to load so that the default security descriptor of a class schema entry is available.
        /// </summary>
        private string[] SDDL_REQUIRED_ATTRIBUTES = new string[] { "defaultSecurityDescriptor" };

        /// <summary>
        /// These names feed the one-level search in GetStoreDirectoryEntry, which finds or creates
        /// the NIS map container under the zone.
        /// </summary>
        private const string ATTRIBUTE_SCHEMA = "objectCategory";
        private const string ATTRIBUTE_SCHEMA_CLASS = "objectClass";
        private const string ATTRIBUTE_NAME = "CN";
        /// <summary>
        /// Used both as the objectCategory and objectClass filter value and as the class passed
        /// when the container is created.
        /// </summary>
        private const string SCHEMA_CLASS = "container";
        private const string CONTAINER_NAME = "NisMaps";

        /// <summary>
        /// Zone Delegation can only be done using zone.
        /// </summary>
        public ZoneGetDelegation(Zone zone)
        {
            m_zone = zone;
            // The session and domain are resolved once here. The domain comes from the zone's own
            // LDAP path, so every later rights check runs against the zone's domain.
            m_session = zone.Cims.Session;
            m_cacheTrusteesOnResource = new Dictionary<Guid, List<SecurityIdentifier>>();
            m_cacheTrusteesOnSecurityDescriptor = new Dictionary<string, List<SecurityIdentifier>>();
            m_domain = m_zone.Cims.Session.GetDomain(DirectoryServices.GetDomainNameFromLdapPath((m_zone.ADsPath)));
            m_query = new DelegationQuery(m_session);
        }

        #region Add Users for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to add user to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add user to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnAddUsersTask()
        {
            // This method is an iterator, so nothing below runs, not even this trace line, until
            // the caller starts enumerating. Abandoning the enumeration early skips the "Complete"
            // trace.
            Util.Trace.Information("GetTrustee.AddUsersTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of users container
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            // The ACL has to be in the property cache before ObjectSecurity is read in
            // GetAllTrusteesOnResourceEntry, or the trustee list would be read from a cache
            // without it.
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all aces on users container.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
            foreach (SecurityIdentifier sid in sidList)
            {
                // GetAllTrusteesOnResourceEntry already returns distinct SIDs. This guard keeps
                // each SID tested once even if the source ever yields repeats.
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.AddUsersRight(usersEntry, sid, false))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.AddUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add local user to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add local user to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnAddLocalUsersTask()
        {
            Util.Trace.Information("GetTrustee.AddLocalUsersTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of local users container
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all aces on local users container.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.AddUsersRight(usersEntry, sid, true))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.AddLocalUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add group to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnAddGroupsTask()
        {
            Util.Trace.Information("GetTrustee.AddGroupsTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of groups container
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all aces on groups container.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.AddGroupsRight(groupsEntry, sid, false))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.AddGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add local group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add local group to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnAddLocalGroupsTask()
        {
            Util.Trace.Information("GetTrustee.AddLocalGroupsTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of local groups container
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all aces on local groups container.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.AddGroupsRight(groupsEntry, sid, true))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.AddLocalGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add computerRoles, i.e. associate computer role to zones or associate host to zones, to current zone.
        /// </summary>
        /// <returns>Collection of trustees having right to add computerRoles. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnAddComputerRolesTask()
        {
            Util.Trace.Information("GetTrustee.AddComputerRoles Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // Adding computer roles needs rights on two containers, so candidates are gathered
            // from the ACLs of both.
            DirectoryEntry taskContainer = m_zone.GetDzApplicationContainer();
            DirectoryEntry storeContainer = m_zone.GetDzStoreContainer();
            // Both ACLs must be loaded before GetAllTrusteesOnResourceEntry reads ObjectSecurity
            // from either entry.
            taskContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { taskContainer, storeContainer });
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);
                    // A trustee qualifies only when it holds the application right and the store
                    // right together. The second check runs only if the first passes.
                    if (m_query.AddComputerRolesRightForApplication(taskContainer, sid) && m_query.AddComputerRolesRightForStore(storeContainer, sid))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.AddComputerRoles Complete.");
            yield break;
        }
        #endregion

        #region Modify Zone for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to modify current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyZoneTask()
        {
            Util.Trace.Information("GetTrustee.ModifyZoneTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of zone
            DirectoryEntry zoneEntry = m_zone.GetDirectoryEntry();
            // The zone object's own ACL is the only candidate source for modifying the zone.
            zoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all aces on zone.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { zoneEntry });
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);
                    // if have right, return it.
                    if (m_query.ModifyZoneRight(zoneEntry, sid))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ModifyZoneTask Complete.");
            yield break;
        }
        #endregion

        #region Modify user for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to modify user to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify user to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyUsersTask()
        {
            Util.Trace.Information("GetTrustee.ModifyUsersTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of users container
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            // Any of the three RFC 2307 schema values counts as RFC 2307. A new schema value would
            // fall into the non-RFC branch unless it is added here and in the matching checks
            // below.
            bool isRfc2307 = m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;
            //enumerate all trustees on users container, and all trustees on default security descriptors
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
            // Trustees named only in the schema's default security descriptor for this class get
            // rights on newly created child objects. They are added as candidates even without an
            // ACE on the container.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            // PosixAccount defaults only matter for RFC 2307 zones, where users are checked
            // against that class.
            if (isRfc2307)
            {
                IEnumerable<SecurityIdentifier> sidListPosixUser = GetAllTrusteesOnSecurityDescriptor("PosixAccount");
                sidList = sidList.Union(sidListPosixUser);
            }
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (isRfc2307) //if schema type is Rfc2307, only modify on rfc users/membership
                    {
                        if (m_query.ModifyRfcPosixUserRight(usersEntry, sid, m_domain, false) || m_query.ModifyRfcScpUserRight(usersEntry, sid, m_domain, false))
                        {
                            yield return sid;
                        }
                    }
                    else //otherwise, modify on users container for normal accounts
                    {
                        // Non-RFC zones use a single check for ordinary accounts.
                        if (m_query.ModifyNonRfcUserRight(usersEntry, sid, m_domain, false))
                        {
                            yield return sid;
                        }
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ModifyUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify local user to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify local user to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyLocalUsersTask()
        {
            Util.Trace.Information("GetTrustee.ModifyLocalUsersTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of local users container
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            // Same schema test as the ordinary modify-users task. The local-user flag below is the
            // only difference.
            bool isRfc2307 = m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;
            //enumerate all trustees on local users container, and all trustees on default security descriptors
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
            // Default-descriptor trustees are included for the same reason as in the ordinary
            // modify-users task.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            if (isRfc2307)
            {
                IEnumerable<SecurityIdentifier> sidListPosixUser = GetAllTrusteesOnSecurityDescriptor("PosixAccount");
                sidList = sidList.Union(sidListPosixUser);
            }

            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (isRfc2307) //if schema type is Rfc2307, only modify on rfc users/membership
                    {
                        // Either right is enough, as for ordinary users, with the local-user flag
                        // set.
                        if (m_query.ModifyRfcPosixUserRight(usersEntry, sid, m_domain, true) || m_query.ModifyRfcScpUserRight(usersEntry, sid, m_domain, true))
                        {
                            yield return sid;
                        }
                    }
                    else //otherwise, modify on users container for normal accounts
                    {
                        if (m_query.ModifyNonRfcUserRight(usersEntry, sid, m_domain, true))
                        {
                            yield return sid;
                        }
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ModifyLocalUsersTask Complete.");
            yield break;
        }
        #endregion

        #region Modify group for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to modify group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify group to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyGroupsTask()
        {
            Util.Trace.Information("GetTrustee.ModifyGroupsTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of groups container
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            // Any of the three RFC 2307 schema values selects the posix-group checks below.
            bool isRfc2307 = m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;
            //enumerate all trustees on groups container, and all trustees on default security descriptors
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
            // Service-Connection-Point defaults are always added. PosixGroup defaults are added
            // only for RFC 2307 zones.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            if (isRfc2307)
            {
                IEnumerable<SecurityIdentifier> sidListPosixGroup = GetAllTrusteesOnSecurityDescriptor("PosixGroup");
                sidList = sidList.Union(sidListPosixGroup);
            }
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (isRfc2307) //if schema type is Rfc2307, only modify on rfc groups/membership
                    {
                        // The order here is SCP first, then posix, unlike the user tasks. Either
                        // right is enough.
                        if (m_query.ModifyRfcScpGroupRight(groupsEntry, sid, m_domain, false) || m_query.ModifyRfcPosixGroupRight(groupsEntry, sid, m_domain, false))
                        {
                            yield return sid;
                        }
                    }
                    else //otherwise, modify on groups container for normal groups
                    {
                        if (m_query.ModifyNonRfcGroupRight(groupsEntry, sid, m_domain, false))
                        {
                            yield return sid;
                        }
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ModifyGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify local group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify local group to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyLocalGroupsTask()
        {
            Util.Trace.Information("GetTrustee.ModifyLocalGroupsTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of local groups container
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            bool isRfc2307 = m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;
            //enumerate all trustees on local groups container, and all trustees on default security descriptors
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
            // Default-descriptor trustees are included for the same reason as in the ordinary
            // modify-groups task.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            if (isRfc2307)
            {
                IEnumerable<SecurityIdentifier> sidListPosixGroup = GetAllTrusteesOnSecurityDescriptor("PosixGroup");
                sidList = sidList.Union(sidListPosixGroup);
            }

            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (isRfc2307) //if schema type is Rfc2307, only modify on rfc groups/membership
                    {
                        // Either right is enough, with the local-group flag set.
                        if (m_query.ModifyRfcScpGroupRight(groupsEntry, sid, m_domain, true) || m_query.ModifyRfcPosixGroupRight(groupsEntry, sid, m_domain, true))
                        {
                            yield return sid;
                        }
                    }
                    else //otherwise, modify on groups container for normal groups
                    {
                        if (m_query.ModifyNonRfcGroupRight(groupsEntry, sid, m_domain, true))
                        {
                            yield return sid;
                        }
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ModifyLocalGroupsTask Complete.");
            yield break;
        }
        #endregion

        #region Modify computer for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to modify computer to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify computer to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyComputersTask()
        {
            Util.Trace.Information("GetTrustee.ModifyComputersTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of computer container
            DirectoryEntry computersEntry = m_zone.GetComputersContainer();
            computersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on computer container, and all trustees on default security descriptor
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { computersEntry });
            // Service-Connection-Point defaults widen the candidate set beyond the computers
            // container's own ACEs.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.ModifyComputerRight(computersEntry, sid, m_domain))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ModifyComputersTask Complete.");
            yield break;
        }
        #endregion

        #region Modify ComputerRoles for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to modify computerRoles, in which: host/zone can be associated....
        /// </summary>
        /// <returns>Collection of trustees which have right to modify hosts to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyComputerRolesTask()
        {
            Util.Trace.Information("GetTrustee.ModifyComputerRolesTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of application container.
            DirectoryEntry appContainer = m_zone.GetDzApplicationContainer();
            appContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on application container, and all trustees on default security descriptor
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { appContainer });
            // Here the default descriptor read is that of the ms-DS-Az-Scope class, not the
            // service connection point.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("ms-DS-Az-Scope");
            sidList = sidList.Union(sidListSCP);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.ModifyComputerRolesRight(appContainer, sid, m_domain))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ModifyComputerRolesTask Complete.");
            yield break;
        }
        #endregion

        #region Remove user for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to remove user to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove user to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveUsersTask()
        {
            Util.Trace.Information("GetTrustee.RemoveUsersTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of users container.
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on users container, and all trustees on default security descriptor
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
            // Trustees from the Service-Connection-Point default descriptor are candidates along
            // with the users container's ACEs.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);
                    // if have right, return it.
                    if (m_query.RemoveUserRight(usersEntry, sid, m_domain, false))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.RemoveUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to remove local user to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove local user to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveLocalUsersTask()
        {
            Util.Trace.Information("GetTrustee.RemoveLocalUsersTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of local users container.
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on local users container, and all trustees on default security descriptor
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
            // Same candidate sources as the ordinary remove-users task. The check below sets the
            // local-user flag.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.RemoveUserRight(usersEntry, sid, m_domain, true))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.RemoveLocalUsersTask Complete.");
            yield break;
        }
        #endregion

        #region Remove group for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to remove group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove group to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveGroupsTask()
        {
            Util.Trace.Information("GetTrustee.RemoveGroupsTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of groups container.
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on groups container, and all trustees on default security descriptor
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
            // Trustees from the Service-Connection-Point default descriptor are candidates along
            // with the groups container's ACEs.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.RemoveGroupRight(groupsEntry, sid, m_domain, false))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.RemoveGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to remove local group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove local group to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveLocalGroupsTask()
        {
            Util.Trace.Information("GetTrustee.RemoveLocalGroupsTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of local groups container.
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on groups container, and all trustees on default security descriptor
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
            // Same candidate sources as the ordinary remove-groups task. The check below sets the
            // local-group flag.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.RemoveGroupRight(groupsEntry, sid, m_domain, true))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.RemoveLocalGroupsTask Complete.");
            yield break;
        }
        #endregion

        #region Remove computer for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to remove computer to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove computer to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveComputersTask()
        {
            Util.Trace.Information("GetTrustee.RemoveComputerTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of computers container.
            DirectoryEntry computersEntry = m_zone.GetComputersContainer();
            computersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on computers container, and all trustees on default security descriptor
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { computersEntry });
            // Trustees from the Service-Connection-Point default descriptor are candidates along
            // with the computers container's ACEs.
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.RemoveComputerRight(computersEntry, sid, m_domain))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.RemoveComputerTask Complete.");
            yield break;
        }
        #endregion

        #region Delete zone for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to delete current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to delete current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnDeleteZonesTask()
        {
            Util.Trace.Information("GetTrustee.DeletemZonesTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of current zone.
            DirectoryEntry zoneEntry = m_zone.GetDirectoryEntry();
            zoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            // Only the zone object's ACL supplies candidates. No default descriptor is consulted
            // for deleting a zone.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { zoneEntry });
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.RemoveZoneRight(zoneEntry, sid))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.DeletemZonesTask Complete.");
            yield break;
        }
        #endregion

        #region Join computers for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to join computers to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to join computers to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnJoinComputersTask()
        {
            Util.Trace.Information("GetTrustee.JoinComputerTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of computer container
            DirectoryEntry computersEntry = m_zone.GetComputersContainer();
            computersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on computer container.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { computersEntry });
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.JoinComputerRight(computersEntry, sid))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.JoinComputerTask Complete.");
            yield break;
        }
        #endregion

        #region Import for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to import users and groups into current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to import users and groups into current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnImportTask()
        {
            Util.Trace.Information("GetTrustee.ImportTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            // Candidates are the union of the users and groups container ACEs, plus the
            // Service-Connection-Point defaults.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry, groupsEntry });
            IEnumerable<SecurityIdentifier> sidListSCP = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
            sidList = sidList.Union(sidListSCP);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    //import right means rigth on both users container and groups cotnainer with import right.
                    if (m_query.ImportRight(usersEntry, sid, m_domain) && m_query.ImportRight(groupsEntry, sid, m_domain))
                    {
                        yield return sid;
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ImportTask Complete.");
            yield break;
        }
        #endregion

        #region ComputerAsNisServer for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to set CAN server for NIS.
        /// </summary>
        /// <returns>Collection of trustees which have right to set CAN servers. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnComputersAsNisServersTask()
        {
            Util.Trace.Information("GetTrustee.ComputerAsNisServerTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // nisGroupEntry may be null if nis extension is not installed.
            DirectoryEntry nisGroupEntry = m_zone.GetNisServersGroup();
            // A null group yields an empty sequence instead of an error.
            if (nisGroupEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of NIS servers group
                nisGroupEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                //enumerate all trustees on NIS servers group.
                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { nisGroupEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);

                        // if have right, return it.
                        if (m_query.ComputerAsNisServerRight(nisGroupEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ComputerAsNisServerTask Complete.");
            yield break;
        }
        #endregion

        #region EnforceRolesAndRights for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to enforce roles and rights in current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to enforce roles and rights in current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnEnforceRolesAndRightsTask()
        {
            Util.Trace.Information("GetTrustee.EnforceRolesAndRights Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of zone
            DirectoryEntry zoneEntry = m_zone.GetDirectoryEntry();
            zoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //enumerate all trustees on zone container.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { zoneEntry });
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // if have right, return it.
                    if (m_query.EnforceRolesAndRightsRight(zoneEntry, sid))
                    {
                        yield return sid;
                    }
                }
            }

            Util.Trace.Information("GetTrustee.EnforceRolesAndRights Complete.");
            yield break;
        }
        #endregion

        #region ManagerRoleAssignments for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to manage role assignments in current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to manage role assignments in current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnManageRoleAssignmentsTask()
        {
            Util.Trace.Information("GetTrustee.ManageRoleAssignmentsTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            // refresh cache to load ntSecurityDescriptor of role container
            DirectoryEntry roleContainer = m_zone.GetDzRolesContainer();
            DirectoryEntry storeContainer = m_zone.GetDzStoreContainer();
            roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            // Candidates come from the roles and store container ACLs, plus the ms-DS-Az-Role
            // default descriptor.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { roleContainer, storeContainer });
            IEnumerable<SecurityIdentifier> sidListRole = GetAllTrusteesOnSecurityDescriptor("ms-DS-Az-Role");
            sidList = sidList.Union(sidListRole);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // Both the role-assignment right and the store update-time right are required.
                    if (m_query.ManageRoleAssignmentsRight(roleContainer, sid, m_domain) && m_query.DzUpdateTimeRight(storeContainer, sid))
                    {
                        yield return sid;
                    }
                }
            }

            Util.Trace.Information("GetTrustee.ManageRoleAssignmentsTask Complete.");
            yield break;
        }
        #endregion

        #region ManageRolesAndRights for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to manage roles and rights in current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to manage roles and rights in current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnManageRolesAndRightsTask()
        {
            Util.Trace.Information("GetTrustee.ManageRoleAndRightTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            //preparation
            DirectoryEntry taskContainer = m_zone.GetDzTasksContainer();
            DirectoryEntry opContainer = m_zone.GetDzOperationsContainer();
            DirectoryEntry storeContainer = m_zone.GetDzStoreContainer();
            taskContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            opContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            // Candidates come from the three containers' ACLs, plus the task and operation class
            // default descriptors.
            IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { taskContainer, opContainer, storeContainer });
            IEnumerable<SecurityIdentifier> sidListTask = GetAllTrusteesOnSecurityDescriptor("ms-DS-Az-Task");
            IEnumerable<SecurityIdentifier> sidListOperation = GetAllTrusteesOnSecurityDescriptor("ms-DS-Az-Operation");
            sidList = sidList.Union(sidListTask).Union(sidListOperation);
            foreach (SecurityIdentifier sid in sidList)
            {
                if (!cachedSidList.Contains(sid))
                {
                    cachedSidList.Add(sid);

                    // All three rights are required: roles on tasks, rights on operations, and the
                    // update-time right on the store. Evaluation stops at the first failure.
                    if (m_query.ManageRolesRight(taskContainer, sid, m_domain) && m_query.ManageRightsRight(opContainer, sid, m_domain) && m_query.DzUpdateTimeRight(storeContainer, sid))
                    {
                        yield return sid;
                    }
                }
            }

            Util.Trace.Information("GetTrustee.ManageRoleAndRightTask Complete.");
            yield break;
        }
        #endregion

        #region AddRemoveNisEntry for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to add NIS entry to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add NIS entry to current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnAddRemoveNisEntryTask()
        {
            Util.Trace.Information("GetTrustee.AddRemoveNisEntryTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            // GetStoreDirectoryEntry may create the NIS map container when it is missing, so
            // enumerating this method can write to the directory. It yields nothing when the
            // container cannot be found or created.
            DirectoryEntry storeEntry = GetStoreDirectoryEntry(zone);

            //continue search if entry is not null, otherwise return nothing.
            if (storeEntry != null)
            {
                //entry exists refresh cache.
                storeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                //enumerate all aces on containers can about on addremovenisentry task.
                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { storeEntry });
                // Class-Store default descriptor trustees are added as candidates for entries
                // created inside the map container.
                IEnumerable<SecurityIdentifier> sidListScp = GetAllTrusteesOnSecurityDescriptor("Class-Store");
                sidList = sidList.Union(sidListScp);
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);

                        // if have right, return it.
                        if (m_query.AddRemoveNisEntryRight(storeEntry, sid, m_domain))
                        {
                            yield return sid;
                        }
                    }
                }
            }
            Util.Trace.Information("GetTrustee.AddRemoveNisEntryTask Done");
            yield break;
        }
        #endregion

        #region ModifyNisEntry for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to modify NIS entry in current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify NIS entry in current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyNisEntryTask()
        {
            Util.Trace.Information("GetTrustee.ModifyNisEntryTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            DirectoryEntry storeEntry = GetStoreDirectoryEntry(zone);

            //continue search if entry is not null, otherwise return nothing.
            if (storeEntry != null)
            {
                //entry exists refresh cache.
                storeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                //enumerate all aces on containers can about on modifynisentry task.
                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { storeEntry });
                // Class-Store default descriptor trustees are added as candidates, as in the
                // add/remove task.
                IEnumerable<SecurityIdentifier> sidListScp = GetAllTrusteesOnSecurityDescriptor("Class-Store");
                sidList = sidList.Union(sidListScp);
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);

                        // if have right, return it.
                        if (m_query.ModifyNisEntryRight(storeEntry, sid, m_domain))
                        {
                            yield return sid;
                        }
                    }
                }
            }
            Util.Trace.Information("GetTrustee.ModifyNisEntryTask Done");
            yield break;
        }
        #endregion

        #region RemoveNisMap for Zone Delegation
        /// <summary>
        /// Method to get all trustees which have right to remove NIS map from current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove NIS map from current zone. </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveNisMapTask()
        {
            Util.Trace.Information("GetTrustee.RemoveNisMapTask Begin...");
            List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            DirectoryEntry storeEntry = GetStoreDirectoryEntry(zone);

            //continue search if entry is not null, otherwise return nothing.
            if (storeEntry != null)
            {
                //entry exists refresh cache.
                storeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                //enumerate all aces on containers can about on removenismap task.
                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { storeEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);

                        // if have right, return it.
                        if (m_query.RemoveNisMapRight(storeEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }
            Util.Trace.Information("GetTrustee.RemoveNisMapTask Done");
            yield break;
        }
        #endregion

        #region CreateComputerZonesComputerRoles related ACEs
        /// <summary>
        /// Method to get all trustees which have right "CreateComputerZonesComputerRoles" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "CreateComputerZonesComputerRoles" to current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnCreateComputerZonesComputerRolesTask()
        {
            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnCreateComputerZonesComputerRolesTask begins...");

            // refresh cache to load ntSecurityDescriptor of containers
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();
            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            // If any of the three containers is missing, the sequence is empty instead of
            // throwing.
            if (compContainerEntry != null && dzStoreEntry != null && dzAppEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                // A HashSet gives the same once-per-SID guard as the List used elsewhere, with
                // constant-time lookup.
                HashSet<SecurityIdentifier> cachedSidList = new HashSet<SecurityIdentifier>();

                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { compContainerEntry, dzStoreEntry, dzAppEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);
                        // The three-container right is judged as a whole by the query. Candidates
                        // may come from any one container's ACL.
                        if (m_query.CreateCompZonesCompRolesRight(compContainerEntry, dzStoreEntry, dzAppEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnCreateComputerZonesComputerRolesTask completes...");
            yield break;
        }
        #endregion

        #region RemoveComputerZonesComputerRoles related ACEs
        /// <summary>
        /// Method to get all trustees which have right "RemoveComputerZonesComputerRoles" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "RemoveComputerZonesComputerRoles" to current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveComputerZonesComputerRolesTask()
        {
            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnRemoveComputerZonesComputerRolesTask begins...");

            // refresh cache to load ntSecurityDescriptor of containers
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            // Both containers must exist, or nothing is yielded.
            if (compContainerEntry != null && dzAppEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                HashSet<SecurityIdentifier> cachedSidList = new HashSet<SecurityIdentifier>();

                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { compContainerEntry, dzAppEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);
                        if (m_query.RemoveCompZonesCompRolesRight(compContainerEntry, dzAppEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnRemoveComputerZonesComputerRolesTask completes...");
            yield break;
        }
        #endregion

        #region AddProfilesToComputers related ACEs
        /// <summary>
        /// Method to get all trustees which have right " AddProfilesToComputers " to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right " AddProfilesToComputers " to current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnAddProfilesToComputersTask()
        {
            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnAddProfilesToComputersTask begins...");

            // refresh cache to load ntSecurityDescriptor of computers container
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();

            // A missing computers container gives an empty result.
            if (compContainerEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                HashSet<SecurityIdentifier> cachedSidList = new HashSet<SecurityIdentifier>();

                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { compContainerEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);
                        if (m_query.AddProfilesToComputersRight(compContainerEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnAddProfilesToComputersTask completes...");
            yield break;
        }
        #endregion

        #region RemoveProfilesFromComputers related ACEs
        /// <summary>
        /// Method to get all trustees which have right " RemoveProfilesFromComputers " to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right " RemoveProfilesFromComputers " to current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveProfilesFromComputersTask()
        {
            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnRemoveProfilesFromComputersTask begins...");

            // refresh cache to load ntSecurityDescriptor of computers container
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();

            if (compContainerEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                HashSet<SecurityIdentifier> cachedSidList = new HashSet<SecurityIdentifier>();

                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { compContainerEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);
                        if (m_query.RemoveProfilesFromComputersRight(compContainerEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnRemoveProfilesFromComputersTask completes...");
            yield break;
        }
        #endregion

        #region ModifyProfilesInComputers related ACEs
        /// <summary>
        /// Method to get all trustees which have right "ModifyProfilesInComputers" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "ModifyProfilesInComputers" to current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyProfilesInComputersTask()
        {
            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnModifyProfilesInComputersTask begins...");

            // refresh cache to load ntSecurityDescriptor of computers container
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();

            if (compContainerEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                HashSet<SecurityIdentifier> cachedSidList = new HashSet<SecurityIdentifier>();

                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { compContainerEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);
                        if (m_query.ModifyProfilesInComputersRight(compContainerEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnModifyProfilesInComputersTask completes...");
            yield break;
        }
        #endregion

        #region ManageAssignmentsInZoneCompZonesCompRoles related ACEs
        /// <summary>
        /// Method to get all trustees which have right "ManageAssignmentsInZoneComputerZonesComputerRoles" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "ManageAssignmentsInZoneComputerZonesComputerRoles" to current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnManageAssignmentsInZoneCompZonesCompRolesTask()
        {
            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnManageAssignmentsInZoneCompZonesCompRolesTask begins...");

            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();

            // A missing store container gives an empty result.
            if (dzStoreEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of store container
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                HashSet<SecurityIdentifier> cachedSidList = new HashSet<SecurityIdentifier>();

                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { dzStoreEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);
                        if (m_query.ManageAssignmentsInZoneCompZonesCompRolesRight(dzStoreEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnManageAssignmentsInZoneCompZonesCompRolesTask completes...");
            yield break;
        }
        #endregion

        #region DelegateMachineOverridePermissions related ACEs
        /// <summary>
        /// Method to get all trustees which have right "DelegateMachineOverridePermissions" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "DelegateMachineOverridePermissions" to current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnDelegateMachineOverridePermissionsTask()
        {
            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnDelegateMachineOverridePermissionsTask begins...");

            // refresh cache to load ntSecurityDescriptor of containers
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();
            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            // All three containers must exist, or nothing is yielded.
            if (compContainerEntry != null && dzStoreEntry != null && dzAppEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                HashSet<SecurityIdentifier> cachedSidList = new HashSet<SecurityIdentifier>();

                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { compContainerEntry, dzStoreEntry, dzAppEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);
                        if (m_query.DelegateMachineOverridePermissionsRight(compContainerEntry, dzStoreEntry, dzAppEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnDelegateMachineOverridePermissionsTask completes...");
            yield break;
        }
        #endregion

        #region create nismap RELATED ACEs
        /// <summary>
        /// Method to get all trustees which have right to createnismap to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right to createnismap to current zone </returns>
        public IEnumerable<SecurityIdentifier> GetTrusteeOnCreateNismapTask()
        {
            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnCreateNismapTask begins...");

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            // This may create the NIS map container if it is absent, as in the other NIS tasks.
            DirectoryEntry nismapEntry = GetStoreDirectoryEntry(zone);

            if (nismapEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of NIS map container
                nismapEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                HashSet<SecurityIdentifier> cachedSidList = new HashSet<SecurityIdentifier>();

                IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { nismapEntry });
                foreach (SecurityIdentifier sid in sidList)
                {
                    if (!cachedSidList.Contains(sid))
                    {
                        cachedSidList.Add(sid);
                        if (m_query.CreateNismapRight(nismapEntry, sid))
                        {
                            yield return sid;
                        }
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Verbose("ZoneGetDelegation.GetTrusteeOnCreateNismapTask completes...");
            yield break;
        }
        #endregion

        #region Effective Rights
        /// <summary>
        /// Method to get all trustees which finally have right to add user to current zone.
        /// </summary>
        /// <returns>Collection of trustees which finally have right to add user to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddUsersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.AddUserssTask Begin...");

            // refresh cache to load ntSecurityDescriptor of users container
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.AddUsersEffectiveRight(usersEntry, trustee, out source, false))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.AddUsers };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.AddUserssTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add local user to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add local user to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddLocalUsersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.AddLocalUsersTask Begin...");

            // refresh cache to load ntSecurityDescriptor of local users container
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.AddUsersEffectiveRight(usersEntry, trustee, out source, true))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.AddLocalUsers };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.AddLocalUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add group to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddGroupsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.AddGroupsTask Begin...");

            // refresh cache to load ntSecurityDescriptor of groups container
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.AddGroupsEffectiveRight(groupsEntry, trustee, out source, false))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.AddGroups };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.AddGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add local group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add local group to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddLocalGroupsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.AddLocalGroupsTask Begin...");

            // refresh cache to load ntSecurityDescriptor of local groups container
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.AddGroupsEffectiveRight(groupsEntry, trustee, out source, true))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.AddLocalGroups };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.AddLocalGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add computerRoles to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add computerRoles or host to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddComputerRolesTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.AddComputerRoles Begin...");
            //refresh cache to load ntsecurityDescriptor of containers.
            DirectoryEntry taskContainer = m_zone.GetDzApplicationContainer();
            DirectoryEntry storeContainer = m_zone.GetDzStoreContainer();
            taskContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            foreach (DirectoryEntry trustee in trustees)
            {
                // Each container check reports its own sources.
                SecurityIdentifier[] source1, source2;
                if (m_query.AddComputerRolesEffectiveRightForApplication(taskContainer, trustee, out source1) && m_query.AddComputerRolesEffectiveRightForStore(storeContainer, trustee, out source2))
                {
                    //all sources must contain, the right can be given.
                    SecurityIdentifier[] source = source1.Intersect(source2).ToArray();
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.AddComputerRoles };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.AddComputerRoles Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify current zone.</returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyZoneTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.Modifym_zoneTask Begin...");

            // refresh cache to load ntSecurityDescriptor of zone
            DirectoryEntry zoneEntry = m_zone.GetDirectoryEntry();
            zoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee on zone.
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.ModifyZoneEffectiveRight(zoneEntry, trustee, out source))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyZone };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.Modifym_zoneTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify users to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify users to current zone.</returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyUsersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ModifyUsersTask Begin...");

            // refresh cache to load ntSecurityDescriptor of users container
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            if (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyRfcPosixUserEffectiveRight(usersEntry, trustee, m_domain, out source, false))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyUsers };
                    }
                    else if (m_query.ModifyRfcScpUserEffectiveRight(usersEntry, trustee, m_domain, out source, false))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyUsers };
                    }
                }
            }
            else
            {
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyNonRfcUserEffectiveRight(usersEntry, trustee, m_domain, out source, false))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyUsers };
                    }
                }
            }

            Util.Trace.Information("GetEffectiveTrustee.ModifyUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify local users to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify local users to current zone.</returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyLocalUsersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ModifyLocalUsersTask Begin...");

            // refresh cache to load ntSecurityDescriptor of local users container
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            if (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyRfcPosixUserEffectiveRight(usersEntry, trustee, m_domain, out source, true))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyLocalUsers };
                    }
                    else if (m_query.ModifyRfcScpUserEffectiveRight(usersEntry, trustee, m_domain, out source, true))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyLocalUsers };
                    }
                }
            }
            else
            {
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyNonRfcUserEffectiveRight(usersEntry, trustee, m_domain, out source, true))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyLocalUsers };
                    }
                }
            }

            Util.Trace.Information("GetEffectiveTrustee.ModifyLocalUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify group to current zone.</returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyGroupsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ModifyGroupsTask Begin...");

            // refresh cache to load ntSecurityDescriptor of groups container
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            if (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyRfcPosixGroupEffectiveRight(groupsEntry, trustee, m_domain, out source, false))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyGroups };
                    }
                    else if (m_query.ModifyRfcScpGroupEffectiveRight(groupsEntry, trustee, m_domain, out source, false))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyGroups };
                    }
                }
            }
            else
            {
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyNonRfcGroupEffectiveRight(groupsEntry, trustee, m_domain, out source, false))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyGroups };
                    }
                }
            }

            Util.Trace.Information("GetEffectiveTrustee.ModifyGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify local group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify local group to current zone.</returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyLocalGroupsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ModifyLocalGroupsTask Begin...");

            // refresh cache to load ntSecurityDescriptor of local groups container
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            if (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyRfcPosixGroupEffectiveRight(groupsEntry, trustee, m_domain, out source, true))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyLocalGroups };
                    }
                    else if (m_query.ModifyRfcScpGroupEffectiveRight(groupsEntry, trustee, m_domain, out source, true))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyLocalGroups };
                    }
                }
            }
            else
            {
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyNonRfcGroupEffectiveRight(groupsEntry, trustee, m_domain, out source, true))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyLocalGroups };
                    }
                }
            }

            Util.Trace.Information("GetEffectiveTrustee.ModifyLocalGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify computer to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify computer to current zone.</returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyComputersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ModifyComputersTask Begin...");

            // refresh cache to load ntSecurityDescriptor of computer container
            DirectoryEntry computersEntry = m_zone.GetComputersContainer();
            computersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.ModifyComputerEffectiveRight(computersEntry, trustee, m_domain, out source))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyComputers };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.ModifyComputersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify computerRoles, in which: host/zone can be associated....
        /// </summary>
        /// <returns>Collection of trustees which have right to modify hosts to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyComputerRolesTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ModifyComputerRolesTask Begin...");

            // refresh cache to load ntSecurityDescriptor of app container.
            DirectoryEntry appContainer = m_zone.GetDzApplicationContainer();
            appContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.ModifyComputerRolesEffectiveRight(appContainer, trustee, m_domain, out source))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyComputerRoles };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.ModifyComputerRolesTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to remove users to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove users to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveUsersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.RemoveUsersTask Begin...");

            // refresh cache to load ntSecurityDescriptor of users container
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.RemoveUserEffectiveRight(usersEntry, trustee, m_domain, out source, false))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.RemoveUsers };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.RemoveUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to remove local users to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove local user to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveLocalUsersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.RemoveLocalUsersTask Begin...");

            // refresh cache to load ntSecurityDescriptor of local users container
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.RemoveUserEffectiveRight(usersEntry, trustee, m_domain, out source, true))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.RemoveLocalUsers };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.RemoveLocalUsersTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to remove group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove group to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveGroupsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.RemoveGroupsTask Begin...");

            // refresh cache to load ntSecurityDescriptor of groups container
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.RemoveGroupEffectiveRight(groupsEntry, trustee, m_domain, out source, false))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.RemoveGroups };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.RemoveGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to remove local group to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove local group to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveLocalGroupsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.RemoveLocalGroupsTask Begin...");

            // refresh cache to load ntSecurityDescriptor of local groups container
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.RemoveGroupEffectiveRight(groupsEntry, trustee, m_domain, out source, true))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.RemoveLocalGroups };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.RemoveLocalGroupsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to remove computer to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove computer to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveComputersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.RemoveComputerTask Begin...");

            // refresh cache to load ntSecurityDescriptor of computer container
            DirectoryEntry computersEntry = m_zone.GetComputersContainer();
            computersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.RemoveComputerEffectiveRight(computersEntry, trustee, m_domain, out source))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.RemoveComputers };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.RemoveComputerTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to delete current zone
        /// </summary>
        /// <returns>Collection of trustees which have right to delete current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnDeleteZonesTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.DeletemZonesTask Begin...");

            // refresh cache to load ntSecurityDescriptor of zone
            DirectoryEntry zoneEntry = m_zone.GetDirectoryEntry();
            zoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.RemoveZoneEffectiveRight(zoneEntry, trustee, out source))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.DeleteZones };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.DeletemZonesTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to join computers to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to join computers to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnJoinComputersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.JoinComputerTask Begin...");

            // refresh cache to load ntSecurityDescriptor of computer container
            DirectoryEntry computersEntry = m_zone.GetComputersContainer();
            computersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee on computer container.
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.JoinComputerEffectiveRight(computersEntry, trustee, out source))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.JoinComputers };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.JoinComputerTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to import users and groups into current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to import users and groups into current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnImportTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ImportTask Begin...");

            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] sourceUser, sourceGroup;
                // The group check runs only when the user check passes, so sourceGroup is assigned
                // whenever it is read.
                if (m_query.ImportEffectiveRight(usersEntry, trustee, m_domain, out sourceUser) && m_query.ImportEffectiveRight(groupsEntry, trustee, m_domain, out sourceGroup))
                {
                    //import right means rigth on both users container and groups cotnainer with import right, all source shoud be contained.
                    SecurityIdentifier[] source = sourceUser.Intersect(sourceGroup).ToArray();
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.Import };
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.ImportTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to set CAN servers for NIS.
        /// </summary>
        /// <returns>Collection of trustees which have right to set CAN servers. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnComputersAsNisServersTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ComputerAsNisServerTask Begin...");

            // nisGroupEntry may be null if nis extension is not installed.
            DirectoryEntry nisGroupEntry = m_zone.GetNisServersGroup();
            if (nisGroupEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of NIS servers group
                nisGroupEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                //check effective right of each trustee on NIS servers group.
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ComputerAsNisServerEffectiveRight(nisGroupEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ComputersAsNisServers };
                    }
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.ComputerAsNisServerTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to enforce roles and rights in current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to enforce roles and rights in current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnEnforceRolesAndRightsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.EnforceRolesAndRights Begin...");

            // refresh cache to load ntSecurityDescriptor of zone
            DirectoryEntry zoneEntry = m_zone.GetDirectoryEntry();
            zoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            //check effective right of each trustee on zone.
            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] source;
                if (m_query.EnforceRolesAndRightsEffectiveRight(zoneEntry, trustee, out source))
                {
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.EnforceRolesAndRights };
                }
            }

            Util.Trace.Information("GetEffectiveTrustee.EnforceRolesAndRights Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to manage role assignments in current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to manage role assignments in current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnManageRoleAssignmentsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ManageRoleAssignmentsTask Begin...");

            // refresh cache to load ntSecurityDescriptor of role container
            DirectoryEntry roleContainer = m_zone.GetDzRolesContainer();
            DirectoryEntry storeContainer = m_zone.GetDzStoreContainer();
            roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] sourceDelegation, sourceDzUpdate;
                if (m_query.ManageRoleAssignmentsEffectiveRight(roleContainer, trustee, m_domain, out sourceDelegation) && m_query.DzUpdateTimeEffectiveRight(storeContainer, trustee, out sourceDzUpdate))
                {
                    //all sources must be contained, or the condition for effective right can not be satisfied.
                    SecurityIdentifier[] source = sourceDelegation.Intersect(sourceDzUpdate).ToArray();
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ManageRoleAssignments };
                }
            }

            Util.Trace.Information("GetEffectiveTrustee.ManageRoleAssignmentsTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to manage roles and rights in current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to manage roles and rights in current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnManageRolesAndRightsTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ManageRoleAndRightTask Begin...");

            //preparation, we need: 1. write access on task container, 2. write access on operation container 3. write access on store container.
            DirectoryEntry taskContainer = m_zone.GetDzTasksContainer();
            DirectoryEntry opContainer = m_zone.GetDzOperationsContainer();
            DirectoryEntry storeContainer = m_zone.GetDzStoreContainer();
            taskContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            opContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
            storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

            foreach (DirectoryEntry trustee in trustees)
            {
                SecurityIdentifier[] sourceTask, sourceOp, sourceUpdate;
                if (m_query.ManageRolesEffectiveRight(taskContainer, trustee, m_domain, out sourceTask) && m_query.ManageRightsEffectiveRight(opContainer, trustee, m_domain, out sourceOp) && m_query.DzUpdateTimeEffectiveRight(storeContainer, trustee, out sourceUpdate))
                {
                    // A three-way intersection built in two steps. For example, {A, B, C} ∩ {B, C}
                    // ∩ {C} = {C}.
                    SecurityIdentifier[] source = sourceTask.Intersect(sourceOp).ToArray();
                    source = source.Intersect(sourceUpdate).ToArray();
                    yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ManageRolesAndRights };
                }
            }

            Util.Trace.Information("GetEffectiveTrustee.ManageRoleAndRightTask Complete.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to add NIS entry to current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to add NIS entry to current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddRemoveNisEntryTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.AddRemoveNisEntryTask Begin...");

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            // This may create the NIS map container. A null return ends the sequence with no
            // records.
            DirectoryEntry storeEntry = GetStoreDirectoryEntry(zone);

            //continue search if entry is not null, otherwise return nothing.
            if (storeEntry != null)
            {
                //entry exists refresh cache.
                storeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                //check effective right of each trustee on NIS map container.
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.AddRemoveNisEntryEffectiveRight(storeEntry, trustee, m_domain, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.AddRemoveNisEntry };
                    }
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.AddRemoveNisEntryTask Done");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to modify NIS entry in current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to modify NIS entry in current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyNisEntryTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.ModifyNisEntryTask Begin...");

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            DirectoryEntry storeEntry = GetStoreDirectoryEntry(zone);

            //continue search if entry is not null, otherwise return nothing.
            if (storeEntry != null)
            {
                //entry exists refresh cache.
                storeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                //check effective right of each trustee on NIS map container.
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyNisEntryEffectiveRight(storeEntry, trustee, m_domain, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyNisEntry };
                    }
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.ModifyNisEntryTask Done");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to remove NIS map from current zone.
        /// </summary>
        /// <returns>Collection of trustees which have right to remove NIS map from current zone. </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveNisMapTask(DirectoryEntry[] trustees)
        {
            Util.Trace.Information("GetEffectiveTrustee.RemoveNisMapTask Begin...");

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            DirectoryEntry storeEntry = GetStoreDirectoryEntry(zone);

            //continue search if entry is not null, otherwise return nothing.
            if (storeEntry != null)
            {
                //entry exists refresh cache.
                storeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                //check effective right of each trustee on NIS map container.
                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.RemoveNisMapEffectiveRight(storeEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.RemoveNisMap };
                    }
                }
            }
            Util.Trace.Information("GetEffectiveTrustee.RemoveNisMapTask Done");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right "CreateComputerZonesComputerRoles" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "CreateComputerZonesComputerRoles" to current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnCreateComputerZonesComputerRolesTask(DirectoryEntry[] trustees)
        {
            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnCreateComputerZonesComputerRolesTask begins...");

            // refresh cache to load ntSecurityDescriptor of containers
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();
            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            // All three containers must exist, or no trustee is reported.
            if (compContainerEntry != null && dzStoreEntry != null && dzAppEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.CreateCompZonesCompRolesRightEffective(compContainerEntry, dzStoreEntry, dzAppEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.CreateComputerZonesComputerRoles };
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnCreateComputerZonesComputerRolesTask completes.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right "RemoveComputerZonesComputerRoles" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "RemoveComputerZonesComputerRoles" to current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveComputerZonesComputerRolesTask(DirectoryEntry[] trustees)
        {
            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnRemoveComputerZonesComputerRolesTask begins...");

            // refresh cache to load ntSecurityDescriptor of containers
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            if (compContainerEntry != null && dzAppEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.RemoveCompZonesCompRolesRightEffective(compContainerEntry, dzAppEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.RemoveComputerZonesComputerRoles };
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnRemoveComputerZonesComputerRolesTask completes.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right " AddProfilesToComputers " to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "AddProfilesToComputers " to current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddProfilesToComputersTask(DirectoryEntry[] trustees)
        {
            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnAddProfilesToComputersTask begins...");

            // refresh cache to load ntSecurityDescriptor of computers container
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();

            if (compContainerEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.AddProfilesToComputersRightEffective(compContainerEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.AddProfilesToComputers };
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnAddProfilesToComputersTask completes.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right " RemoveProfilesFromComputers " to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right " RemoveProfilesFromComputers " to current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveProfilesFromComputersTask(DirectoryEntry[] trustees)
        {
            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnRemoveProfilesFromComputersTask begins...");

            // refresh cache to load ntSecurityDescriptor of computers container
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();

            if (compContainerEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.RemoveProfilesFromComputersRightEffective(compContainerEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.RemoveProfilesFromComputers };
                    }
                }

            }

            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnRemoveProfilesFromComputersTask completes.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right "ModifyProfilesInComputers" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "ModifyProfilesInComputers" to current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyProfilesInComputersTask(DirectoryEntry[] trustees)
        {
            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnModifyProfilesInComputersTask begins...");

            // refresh cache to load ntSecurityDescriptor of computers container
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();

            if (compContainerEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ModifyProfilesInComputersRightEffective(compContainerEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ModifyProfilesInComputers };
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnModifyProfilesInComputersTask completes.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right "ManageAssignmentsInZoneComputerZonesComputerRoles" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "ManageAssignmentsInZoneComputerZonesComputerRoles" to current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnManageAssignmentsInZoneCompZonesCompRolesTask(DirectoryEntry[] trustees)
        {
            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnManageAssignmentsInZoneCompZonesCompRolesTask begins...");

            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();

            if (dzStoreEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of store container
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.ManageAssignmentsInZoneCompZonesCompRolesRightEffective(dzStoreEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.ManageRoleAssignmentsInZoneComputerZonesComputerRoles };
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnManageAssignmentsInZoneCompZonesCompRolesTask completes.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right "DelegateMachineOverridePermissions" to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right "DelegateMachineOverridePermissions" to current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnDelegateMachineOverridePermissionsTask(DirectoryEntry[] trustees)
        {
            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnDelegateMachineOverridePermissionsTask begins...");

            // refresh cache to load ntSecurityDescriptor of containers
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();
            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            if (compContainerEntry != null && dzStoreEntry != null && dzAppEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.DelegateMachineOverridePermissionsRightEffective(compContainerEntry, dzStoreEntry, dzAppEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.DelegateMachineOverridePermissions };
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnDelegateMachineOverridePermissionsTask completes.");
            yield break;
        }

        /// <summary>
        /// Method to get all trustees which have right to create nismap to current zone
        /// </summary>
        /// <returns> Collection of trustees which have right to create nismap to current zone </returns>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteeOnCreateNismapTask(DirectoryEntry[] trustees)
        {
            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnCreateNismapTask begins...");

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            DirectoryEntry nismapEntry = GetStoreDirectoryEntry(zone);

            if (nismapEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of NIS map container
                nismapEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

                foreach (DirectoryEntry trustee in trustees)
                {
                    SecurityIdentifier[] source;
                    if (m_query.CreateNismapRightEffective(nismapEntry, trustee, out source))
                    {
                        yield return new ZoneDelegationEffectiveTrustee() { TrusteeEntry = trustee, Source = source, ZoneTask = ZoneDelegationTasks.CreateNismap };
                    }
                }
            }

            Zalmevik.SolraFen.Util.Trace.Information("ZoneGetDelegation.GetEffectiveTrusteeOnCreateNismapTask completes.");
            yield break;
        }
        #endregion

        /// <summary>
        /// check add computerRoles right by token groups
        /// </summary>
        public bool CheckEffectiveOnAddComputerRolesTask(DirectoryEntry trustee)
        {
            if (!m_zone.IsHierarchical)
            {
                return false;
            }
            bool result = false;

            //refresh cache to load ntsecurityDescriptor of containers.
            DirectoryEntry storeContainer = m_zone.GetDzStoreContainer();
            DirectoryEntry taskContainer = m_zone.GetDzApplicationContainer();
            if (storeContainer != null && taskContainer != null)
            {
                storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                taskContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                // The store check runs only if the application check succeeds.
                result = DelegationQuery.AddComputerRolesRightForApplicationByTokenGroup(m_zone.Cims.GetConnection(), taskContainer, trustee) && DelegationQuery.AddComputerRolesRightForStoreByTokenGroup(m_zone.Cims.GetConnection(), storeContainer, trustee);
            }
            return result;
        }

        /// <summary>
        /// check add user right by token groups
        /// </summary>
        private bool CheckEffectiveOnAddUsersTask(DirectoryEntry trustee, DirectoryEntry usersEntry, bool isLocalUser = false)
        {
            bool result = false;
            if (usersEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of users container
                usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.AddUsersRightByTokenGroup(m_zone.Cims.GetConnection(), usersEntry, trustee, isLocalUser);
            }

            return result;
        }

        /// <summary>
        /// check add user right by token groups
        /// </summary>
        public bool CheckEffectiveOnAddUsersTask(DirectoryEntry trustee)
        {
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            return CheckEffectiveOnAddUsersTask(trustee, usersEntry, false);
        }

        /// <summary>
        /// check add local user right by token groups
        /// </summary>
        public bool CheckEffectiveOnAddLocalUsersTask(DirectoryEntry trustee)
        {
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            return CheckEffectiveOnAddUsersTask(trustee, usersEntry, true);
        }

        /// <summary>
        /// check add group right by token groups
        /// </summary>
        private bool CheckEffectiveOnAddGroupsTask(DirectoryEntry trustee, DirectoryEntry groupsEntry, bool isLocalGroup = false)
        {
            bool result = false;
            if (groupsEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of groups container
                groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.AddGroupsRightByTokenGroup(m_zone.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup);
            }

            return result;
        }

        /// <summary>
        /// check add group right by token groups
        /// </summary>
        public bool CheckEffectiveOnAddGroupsTask(DirectoryEntry trustee)
        {
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            return CheckEffectiveOnAddGroupsTask(trustee, groupsEntry, false);
        }

        /// <summary>
        /// check add local group right by token groups
        /// </summary>
        public bool CheckEffectiveOnAddLocalGroupsTask(DirectoryEntry trustee)
        {
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            return CheckEffectiveOnAddGroupsTask(trustee, groupsEntry, true);
        }

        /// <summary>
        /// check AddRemoveNisEntryTask right by token groups
        /// </summary>
        public bool CheckEffectiveOnAddRemoveNisEntryTask(DirectoryEntry trustee)
        {
            bool result = false;
            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            // This may create the NIS map container. When it cannot be obtained, the result is
            // false.
            DirectoryEntry store = GetStoreDirectoryEntry(zone);

            if (store != null)
            {
                // refresh cache to load ntSecurityDescriptor of NISMAP container
                store.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.AddRemoveNisEntryRightByTokenGroup(m_zone.Cims.GetConnection(), store, trustee);
            }

            return result;
        }

        /// <summary>
        /// check ComputersAsNisServersTask right by token groups
        /// </summary>
        public bool CheckEffectiveOnComputersAsNisServersTask(DirectoryEntry trustee)
        {
            bool result = false;
            DirectoryEntry computer = m_zone.GetNisServersGroup();

            if (computer != null)
            {
                // refresh cache to load ntSecurityDescriptor of NIS servers group
                computer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.ComputerAsNisServerRightByTokenGroup(m_zone.Cims.GetConnection(), computer, trustee);
            }

            return result;
        }

        /// <summary>
        /// check trustee given has delete zone right on zone
        /// </summary>
        public bool CheckEffectiveOnDeleteZonesTask(DirectoryEntry trustee)
        {
            bool result = false;
            DirectoryEntry zone = m_zone.GetDirectoryEntry();

            if (zone != null)
            {
                // refresh cache to load ntSecurityDescriptor of zone
                zone.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.RemoveZoneRightByTokenGroup(m_zone.Cims.GetConnection(), zone, trustee);
            }

            return result;
        }

        /// <summary>
        /// check enforce roles and rights task right by token groups
        /// </summary>
        public bool CheckEffectiveOnEnforceRolesAndRightsTask(DirectoryEntry trustee)
        {
            // hierarchical zones do not support this task
            if (m_zone.IsHierarchical)
            {
                return false;
            }

            //preparation
            bool result = false;
            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            if (zone != null)
            {
                // refresh cache to load ntSecurityDescriptor of zone container
                zone.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.EnforceRolesAndRightsRightByTokenGroup(m_zone.Cims.GetConnection(), zone, trustee);
            }

            return result;
        }

        /// <summary>
        /// check import task right by token groups
        /// </summary>
        public bool CheckEffectiveOnImportTask(DirectoryEntry trustee)
        {
            //preparation
            bool result = false;
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();

            // Import needs both containers. If either is missing, the result is false.
            if (usersEntry != null && groupsEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of users and groups containers
                usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                // The groups container is checked only when the users container check passes.
                result = DelegationQuery.ImportRightByTokenGroup(m_zone.Cims.GetConnection(), usersEntry, trustee) && DelegationQuery.ImportRightByTokenGroup(m_zone.Cims.GetConnection(), groupsEntry, trustee);
            }

            return result;
        }

        /// <summary>
        /// check join computers task right by token groups
        /// </summary>
        public bool CheckEffectiveOnJoinComputersTask(DirectoryEntry trustee)
        {
            bool result = false;
            DirectoryEntry computer = m_zone.GetComputersContainer();

            if (computer != null)
            {
                // refresh cache to load ntSecurityDescriptor of computers container
                computer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.JoinComputerRightByTokenGroup(m_zone.Cims.GetConnection(), computer, trustee);
            }

            return result;
        }

        /// <summary>
        /// check manage roles and rights task  right by token groups
        /// </summary>
        public bool CheckEffectiveOnManageRolesAndRightsTask(DirectoryEntry trustee)
        {
            // first condition, zone must be dz, othewise return false
            if (!m_zone.IsHierarchical)
            {
                return false;
            }
            // if dz, do further more check.
            bool result = false;
            DirectoryEntry store = m_zone.GetDzStoreContainer();
            DirectoryEntry task = m_zone.GetDzTasksContainer();
            DirectoryEntry operation = m_zone.GetDzOperationsContainer();

            if (store != null && task != null && operation != null)
            {
                // refresh cache to load ntSecurityDescriptor of containers
                store.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                task.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                operation.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                // The order is store, then tasks, then operations, and the first false result
                // stops the chain.
                result = DelegationQuery.DzUpdateTimeRightByTokenGroup(m_zone.Cims.GetConnection(), store, trustee) && DelegationQuery.ManageRolesRightByTokenGroup(m_zone.Cims.GetConnection(), task, trustee) && DelegationQuery.ManageRightsRightByTokenGroup(m_zone.Cims.GetConnection(), operation, trustee);
            }

            return result;
        }

        /// <summary>
        /// check manage role assignments task  right by token groups
        /// </summary>
        public bool CheckEffectiveOnManageRoleAssignmentsTask(DirectoryEntry trustee)
        {
            // first condition, zone must be dz, othewise return false
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            // if dz, do further more check.
            bool result = false;
            DirectoryEntry store = m_zone.GetDzStoreContainer();
            DirectoryEntry role = m_zone.GetDzRolesContainer();
            if (store != null && role != null)
            {
                // refresh cache to load ntSecurityDescriptor of store and role containers
                store.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                role.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.DzUpdateTimeRightByTokenGroup(m_zone.Cims.GetConnection(), store, trustee) && DelegationQuery.ManageRoleAssignmentsRightByTokenGroup(m_zone.Cims.GetConnection(), role, trustee);
            }

            return result;
        }

        /// <summary>
        /// check modify computerRoles right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyComputerRolesTask(DirectoryEntry trustee)
        {
            // first condition, zone must be dz, othewise return false
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            // if dz, do further more check.
            bool result = false;
            DirectoryEntry task = m_zone.GetDzApplicationContainer();
            if (task != null)
            {
                // refresh cache to load ntSecurityDescriptor of application container
                task.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.ModifyComputerRoleRightByTokenGroup(m_zone.Cims.GetConnection(), task, trustee);
            }

            return result;
        }

        /// <summary>
        /// check modify computers right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyComputersTask(DirectoryEntry trustee)
        {
            // first get the directory entry of the computer container.
            bool result = false;
            DirectoryEntry computer = m_zone.GetComputersContainer();
            if (computer != null)
            {
                computer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.ModifyComputerRightByTokenGroup(m_zone.Cims.GetConnection(), computer, trustee);
            }

            return result;
        }

        /// <summary>
        /// check modify group right by token groups
        /// </summary>
        private bool CheckEffectiveOnModifyGroupsTask(DirectoryEntry trustee, DirectoryEntry groupsEntry, bool isLocalGroup = false)
        {
            bool result = false;
            if (groupsEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of groups container
                groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                // The same three RFC 2307 schema values decide between the posix/SCP pair and the
                // non-RFC check. In the RFC branch, either passing is enough.
                result = (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    ? (DelegationQuery.ModifyRfcPosixGroupRightByTokenGroup(m_zone.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup) || DelegationQuery.ModifyRfcScpGroupRightByTokenGroup(m_zone.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup))
                    : DelegationQuery.ModifyNonRfcGroupRightByTokenGroup(m_zone.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup);
            }

            return result;
        }

        /// <summary>
        /// check modify group right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyGroupsTask(DirectoryEntry trustee)
        {
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            return CheckEffectiveOnModifyGroupsTask(trustee, groupsEntry, false);
        }

        /// <summary>
        /// check modify local group right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyLocalGroupsTask(DirectoryEntry trustee)
        {
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            return CheckEffectiveOnModifyGroupsTask(trustee, groupsEntry, true);
        }

        /// <summary>
        /// check ModifyNisEntryTask right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyNisEntryTask(DirectoryEntry trustee)
        {
            bool result = false;
            DirectoryEntry zone = m_zone.GetDirectoryEntry();

            DirectoryEntry store = GetStoreDirectoryEntry(zone);

            if (store != null)
            {
                // refresh cache to load ntSecurityDescriptor of NISMAP container
                store.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.ModifyNisEntryRightByTokenGroup(m_zone.Cims.GetConnection(), store, trustee);
            }

            return result;
        }

        /// <summary>
        /// check modify user right by token groups
        /// </summary>
        private bool CheckEffectiveOnModifyUsersTask(DirectoryEntry trustee, DirectoryEntry usersEntry, bool isLocalUser = false)
        {
            bool result = false;
            if (usersEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of users container
                usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                // As for groups, the RFC 2307 zones accept either the posix-user or the SCP-user
                // right.
                result = (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    ? (DelegationQuery.ModifyRfcPosixUserRightByTokenGroup(m_zone.Cims.GetConnection(), usersEntry, trustee, isLocalUser) || DelegationQuery.ModifyRfcScpUserRightByTokenGroup(m_zone.Cims.GetConnection(), usersEntry, trustee, isLocalUser))
                    : DelegationQuery.ModifyNonRfcUserRightByTokenGroup(m_zone.Cims.GetConnection(), usersEntry, trustee, isLocalUser);
            }

            return result;
        }

        /// <summary>
        /// check modify user right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyUsersTask(DirectoryEntry trustee)
        {
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            return CheckEffectiveOnModifyUsersTask(trustee, usersEntry, false);
        }

        /// <summary>
        /// check modify local user right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyLocalUsersTask(DirectoryEntry trustee)
        {
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            return CheckEffectiveOnModifyUsersTask(trustee, usersEntry, true);
        }

        /// <summary>
        /// check ModifyZoneTask right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyZoneTask(DirectoryEntry trustee)
        {
            bool result = false;
            DirectoryEntry zone = m_zone.GetDirectoryEntry();

            if (zone != null)
            {
                // refresh cache to load ntSecurityDescriptor of zone container
                zone.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.ModifyZoneRightByTokenGroup(m_zone.Cims.GetConnection(), zone, trustee);
            }

            return result;
        }

        /// <summary>
        /// check remove computers task right by token groups
        /// </summary>
        public bool CheckEffectiveOnRemoveComputersTask(DirectoryEntry trustee)
        {
            bool result = false;
            DirectoryEntry computer = m_zone.GetComputersContainer();

            if (computer != null)
            {
                // refresh cache to load ntSecurityDescriptor of computers container
                computer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.RemoveComputerRightByTokenGroup(m_zone.Cims.GetConnection(), computer, trustee);
            }

            return result;
        }

        /// <summary>
        /// check remove group right by token groups
        /// </summary>
        private bool CheckEffectiveOnRemoveGroupsTask(DirectoryEntry trustee, DirectoryEntry groupsEntry, bool isLocalGroup = false)
        {
            bool result = false;
            if (groupsEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of groups container
                groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.RemoveGroupRightByTokenGroup(m_zone.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup);
            }

            return result;
        }

        /// <summary>
        /// check remove group right by token groups
        /// </summary>
        public bool CheckEffectiveOnRemoveGroupsTask(DirectoryEntry trustee)
        {
            DirectoryEntry groupsEntry = m_zone.GetGroupsContainer();
            return CheckEffectiveOnRemoveGroupsTask(trustee, groupsEntry, false);
        }

        /// <summary>
        /// check remove local group right by token groups
        /// </summary>
        public bool CheckEffectiveOnRemoveLocalGroupsTask(DirectoryEntry trustee)
        {
            DirectoryEntry groupsEntry = m_zone.GetLocalGroupsContainer();
            return CheckEffectiveOnRemoveGroupsTask(trustee, groupsEntry, true);
        }

        /// <summary>
        /// check RemoveNisMapTask right by token groups
        /// </summary>
        public bool CheckEffectiveOnRemoveNisMapTask(DirectoryEntry trustee)
        {
            bool result = false;
            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            DirectoryEntry store = GetStoreDirectoryEntry(zone);

            if (store != null)
            {
                // refresh cache to load ntSecurityDescriptor of NISMAP container
                store.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.RemoveNisMapRightByTokenGroup(m_zone.Cims.GetConnection(), store, trustee);
            }
            return result;
        }

        /// <summary>
        /// check remove user right by token groups
        /// </summary>
        private bool CheckEffectiveOnRemoveUsersTask(DirectoryEntry trustee, DirectoryEntry usersEntry, bool isLocalUser = false)
        {
            bool result = false;
            if (usersEntry != null)
            {
                // refresh cache to load ntSecurityDescriptor of users container
                usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.RemoveUserRightByTokenGroup(m_zone.Cims.GetConnection(), usersEntry, trustee, isLocalUser);
            }

            return result;
        }

        /// <summary>
        /// check remove user right by token groups
        /// </summary>
        public bool CheckEffectiveOnRemoveUsersTask(DirectoryEntry trustee)
        {
            DirectoryEntry usersEntry = m_zone.GetUsersContainer();
            return CheckEffectiveOnRemoveUsersTask(trustee, usersEntry, false);
        }

        /// <summary>
        /// check remove local user right by token groups
        /// </summary>
        public bool CheckEffectiveOnRemoveLocalUsersTask(DirectoryEntry trustee)
        {
            DirectoryEntry usersEntry = m_zone.GetLocalUsersContainer();
            return CheckEffectiveOnRemoveUsersTask(trustee, usersEntry, true);
        }

        /// <summary>
        /// check create compzones comproles task right by token groups
        /// </summary>
        public bool CheckEffectiveOnCreateCompZonesCompRolesTask(DirectoryEntry trustee)
        {
            // Hierarchical zones only. Any other zone returns false before any container is read.
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            bool result = false;
            DirectoryEntry computer = m_zone.GetComputersContainer();
            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            if (computer != null && dzStoreEntry != null && dzAppEntry != null)
            {
                computer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.CreateCompZonesCompRolesRightByTokenGroup(m_zone.Cims.GetConnection(), computer, dzStoreEntry, dzAppEntry, trustee);
            }

            return result;
        }

        /// <summary>
        /// check remove compzones comproles task right by token groups
        /// </summary>
        public bool CheckEffectiveOnRemoveCompZonesCompRolesTask(DirectoryEntry trustee)
        {
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            bool result = false;
            DirectoryEntry computer = m_zone.GetComputersContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            if (computer != null && dzAppEntry != null)
            {
                computer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.RemoveCompZonesCompRolesRightByTokenGroup(m_zone.Cims.GetConnection(), computer, dzAppEntry, trustee);
            }

            return result;
        }

        /// <summary>
        /// check add profiles to computer task right by token groups
        /// </summary>
        public bool CheckEffectiveOnAddProfilesToComputersTask(DirectoryEntry trustee)
        {
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            bool result = false;
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();

            if (compContainerEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.AddProfilesToComputersRightByTokenGroup(m_zone.Cims.GetConnection(), compContainerEntry, trustee);
            }

            return result;
        }

        /// <summary>
        /// check remove profiles from computers task right by token groups
        /// </summary>
        public bool CheckEffectiveOnRemoveProfilesFromComputersTask(DirectoryEntry trustee)
        {
            // Hierarchical zones only.
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            bool result = false;
            DirectoryEntry computer = m_zone.GetComputersContainer();

            if (computer != null)
            {
                computer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.RemoveProfilesFromComputersRightByTokenGroup(m_zone.Cims.GetConnection(), computer, trustee);
            }

            return result;
        }

        /// <summary>
        /// check modify profiles in computers task right by token groups
        /// </summary>
        public bool CheckEffectiveOnModifyProfilesInComputersTask(DirectoryEntry trustee)
        {
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            bool result = false;
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();

            if (compContainerEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.ModifyProfilesInComputersRightByTokenGroup(m_zone.Cims.GetConnection(), compContainerEntry, trustee);
            }

            return result;
        }

        /// <summary>
        /// check manage assignments in zone computerzones comproles task rigt by token groups
        /// </summary>
        public bool CheckEffectiveOnManageAssignmentsInZoneCompZonesCompRolesTask(DirectoryEntry trustee)
        {
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            bool result = false;
            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();

            if (dzStoreEntry != null)
            {
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.ManageAssignmentsInZoneCompZonesCompRolesByTokenGroup(m_zone.Cims.GetConnection(), dzStoreEntry, trustee);
            }
            return result;
        }

        /// <summary>
        /// check delegate machine override permissions task right by token groups
        /// </summary>
        public bool CheckEffectiveOnDelegateMachineOverridePermissionsTask(DirectoryEntry trustee)
        {
            if (!m_zone.IsHierarchical)
            {
                return false;
            }

            bool result = false;
            DirectoryEntry compContainerEntry = m_zone.GetComputersContainer();
            DirectoryEntry dzStoreEntry = m_zone.GetDzStoreContainer();
            DirectoryEntry dzAppEntry = m_zone.GetDzApplicationContainer();

            if (compContainerEntry != null && dzStoreEntry != null && dzAppEntry != null)
            {
                compContainerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzStoreEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                dzAppEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.DelegateMachineOverridePermissionsByTokenGroup(m_zone.Cims.GetConnection(), compContainerEntry, dzStoreEntry, dzAppEntry, trustee);
            }
            return result;
        }

        /// <summary>
        /// check create nismap task right by token groups
        /// </summary>
        public bool CheckEffectiveOnCreateNismapTask(DirectoryEntry trustee)
        {
            bool result = false;

            DirectoryEntry zone = m_zone.GetDirectoryEntry();
            DirectoryEntry nismapEntry = GetStoreDirectoryEntry(zone);
            if (nismapEntry != null)
            {
                nismapEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
                result = DelegationQuery.CreateNismapByTokenGroup(m_zone.Cims.GetConnection(), nismapEntry, trustee);
            }

            return result;
        }

        /// <summary>
        /// Api to get the NIS map container under the zone, creating it if it does not exist
        /// </summary>
        private DirectoryEntry GetStoreDirectoryEntry(DirectoryEntry zone)
        {
            DirectoryEntry result = null;
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone))
            {
                SearchResult search = null;

                // All three conditions must match: the name, objectCategory and objectClass.
                searcher.SearchFilter = SearchFilter.And(new ISearchFilter[] { SearchFilter.EqualityMatch(ATTRIBUTE_NAME, CONTAINER_NAME), SearchFilter.EqualityMatch(ATTRIBUTE_SCHEMA, SCHEMA_CLASS), SearchFilter.EqualityMatch(ATTRIBUTE_SCHEMA_CLASS, SCHEMA_CLASS) });
                // Only the entry's path is needed from the search, so no attribute values are
                // fetched.
                searcher.PropertyNamesOnly = true;
                // The search covers only the zone's direct children. A container nested deeper is
                // not found, and a new one would be created.
                searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;

                try
                {
                    search = searcher.FindOne();
                }
                catch (COMException e)
                {
                    Zalmevik.SolraFen.Util.Trace.Error("Failed to locate NIS map store", e);
                    // This specific error code is reported as the zone not being found on the
                    // server. Every other COM error is rethrown unchanged.
                    if (e.ErrorCode == unchecked((int)0x80072030))
                    {
                        string ldapPath = DirectoryServices.GetCanonicalNameFromLdapPath(zone.Path);
                        throw new ApplicationException(string.Format("Cannot find zone '{0}' on the server.", ldapPath), e);
                    }
                    else
                    {
                        throw;
                    }
                }

                try
                {
                    if (search != null)
                    {
                        result = search.GetDirectoryEntry();
                    }
                    else
                    {
                        // Get the current server.
                        string server = DirectoryServices.GetServer(zone);

                        // Check whether the server is R/O.
                        if (DirectoryServices.IsDcReadonly(server, null, null))
                        {
                            string ldapPath = DirectoryServices.GetCanonicalNameFromLdapPath(zone.Path);
                            throw new ApplicationException(String.Format("Cannot create NIS map container in zone '{0}'. Domain controller {1} is read-only.", ldapPath, server));
                        }

                        // The new child is written by the commit on the next line.
                        result = zone.Children.Add(DirectoryServices.GetCNFromName(CONTAINER_NAME), SCHEMA_CLASS);
                        DirectoryEntryEx.CommitChanges(result);
                    }
                }
                catch (DirectoryServicesCOMException e1)
                {
                    string ldapPath = DirectoryServices.GetCanonicalNameFromLdapPath(zone.Path);
                    Util.Trace.Error(string.Format("Insufficient access rights to create NIS map container in zone {0}.", ldapPath), e1);
                    result = null;
                }
                catch (COMException e3)
                {
                    string ldapPath = DirectoryServices.GetCanonicalNameFromLdapPath(zone.Path);
                    Util.Trace.Error(string.Format("Insufficient access rights to create NIS map container in zone {0}.", ldapPath), e3);
                    result = null;
                }
                catch (UnauthorizedAccessException e2)
                {
                    string ldapPath = DirectoryServices.GetCanonicalNameFromLdapPath(zone.Path);
                    Util.Trace.Error(string.Format("Insufficient access rights to create NIS map container in zone {0}.", ldapPath), e2);
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// method to get all sid on an array of directoryEntry given.
        /// internally caches ACE
        /// </summary>
        /// <returns>enumerator of trustee sid</returns>
        private IEnumerable<SecurityIdentifier> GetAllTrusteesOnResourceEntry(DirectoryEntry[] resources)
        {
            // preparation
            List<SecurityIdentifier> sidList = new List<SecurityIdentifier>();

            // enumerate all directory entry to get rids after skipping duplication
            for (int i = 0; i < resources.Length; i++)
            {
                // save the cached sids
                List<SecurityIdentifier> cachedSids = null;

                // On a cache hit, the ACL is not read again. The RefreshCache calls made by the
                // callers then only matter the first time a given container is seen.
                if (!m_cacheTrusteesOnResource.TryGetValue(resources[i].Guid, out cachedSids))
                {
                    List<SecurityIdentifier> newCachedSids = new List<SecurityIdentifier>();

                    // Explicit and inherited rules are both included, with identities as SIDs so
                    // that equality compares SID values.
                    foreach (AuthorizationRule rule in resources[i].ObjectSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                    {
                        if (rule is ActiveDirectoryAccessRule)
                        {
                            SecurityIdentifier sid = (SecurityIdentifier)((ActiveDirectoryAccessRule)rule).IdentityReference.Translate(typeof(SecurityIdentifier));
                            if (!newCachedSids.Contains(sid))
                            {
                                newCachedSids.Add(sid);
                            }
                        }
                    }
                    m_cacheTrusteesOnResource.Add(resources[i].Guid, newCachedSids);
                    cachedSids = newCachedSids;
                }

                // Union keeps the result distinct across entries. For example, {A, B} from one
                // entry and {B, C} from another give {A, B, C}.
                sidList = sidList.Union(cachedSids).ToList();
            }

            return sidList;
        }

        /// <summary>
        /// gets all the trustee on default security descriptor
        /// </summary>
        private IEnumerable<SecurityIdentifier> GetAllTrusteesOnSecurityDescriptor(string className)
        {
            // first cache
            List<SecurityIdentifier> cachedSids = null;
            if (!m_cacheTrusteesOnSecurityDescriptor.TryGetValue(className, out cachedSids))
            {
                // get default ntsecurityDescriptor
                string securityDescriptor = string.Empty;

                // domain sid
                if (m_domainSid == null)
                {
                    // The domain SID is needed to build the domain-relative forms in
                    // UpdateDomainSid. It is fetched only once per instance.
                    DirectoryEntry domainEntry = m_session.GetDirectoryEntry(m_domain.Dn, new string[] { "objectSid" });
                    m_domainSid = (SecurityIdentifier)new SecurityIdentifier(DirectoryEntryEx.GetProperties(domainEntry, "objectSid").Value as byte[], 0);
                }

                using (DirectoryEntry schemaContainer = this.m_zone.Cims.GetConnection().GetSchemaContainer())
                {
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(schemaContainer))
                    {
                        // The match is on the schema object's Name, so the argument must be the
                        // class's schema name, such as "Service-Connection-Point".
                        searcher.SearchFilter = SearchFilter.EqualityMatch("Name", className);
                        searcher.PropertiesToLoad.AddRange(SDDL_REQUIRED_ATTRIBUTES);
                        // Only the first value of the attribute is used.
                        securityDescriptor = DirectoryEntryEx.GetProperties(searcher.FindOne(), "defaultSecurityDescriptor")[0] as string;
                    }
                }

                // create an ad security descriptor
                ActiveDirectorySecurity security = new ActiveDirectorySecurity();
                List<SecurityIdentifier> sidList = new List<SecurityIdentifier>();
                security.SetSecurityDescriptorSddlForm(securityDescriptor);

                // enumerate all ace on it.
                foreach (AuthorizationRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (rule is ActiveDirectoryAccessRule)
                    {
                        // No duplicate check is made here, unlike GetAllTrusteesOnResourceEntry.
                        // Callers remove duplicates through Union.
                        SecurityIdentifier sid = (SecurityIdentifier)((ActiveDirectoryAccessRule)rule).IdentityReference.Translate(typeof(SecurityIdentifier));
                        // update the sid for the domain
                        sidList.Add(UpdateDomainSid(sid, m_domainSid));
                    }
                }
                cachedSids = sidList;
                // The list is cached only after the whole descriptor has been parsed. A failure
                // before this point leaves no entry, so the next call tries again.
                m_cacheTrusteesOnSecurityDescriptor.Add(className, sidList);
            }
            return cachedSids;
        }

        /// <summary>
        /// Returns a SID rebuilt for domainSid when it has an account domain part and matches one
        /// of the listed well-known types. Any other SID comes back unchanged.
        /// </summary>
        private SecurityIdentifier UpdateDomainSid(SecurityIdentifier sid, SecurityIdentifier domainSid)
        {
            SecurityIdentifier result = sid;
            // A SID without an account domain portion skips every branch and is returned as is.
            if (sid.AccountDomainSid != null)
            {
                if (sid.IsWellKnown(WellKnownSidType.NullSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.NullSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.WorldSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.WorldSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.LocalSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.LocalSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.CreatorGroupSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.CreatorGroupSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.CreatorOwnerServerSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.CreatorOwnerServerSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.CreatorGroupServerSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.CreatorGroupServerSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.NTAuthoritySid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.NTAuthoritySid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.DialupSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.DialupSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.NetworkSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.NetworkSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BatchSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BatchSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.InteractiveSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.InteractiveSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.ServiceSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.ServiceSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AnonymousSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AnonymousSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.ProxySid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.ProxySid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.EnterpriseControllersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.EnterpriseControllersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.SelfSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.SelfSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.RestrictedCodeSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.RestrictedCodeSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.TerminalServerSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.TerminalServerSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.RemoteLogonIdSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.RemoteLogonIdSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.LogonIdsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.LogonIdsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.LocalServiceSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.NetworkServiceSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinDomainSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinDomainSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinGuestsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinGuestsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPowerUsersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinPowerUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinAccountOperatorsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinAccountOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinSystemOperatorsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinSystemOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPrintOperatorsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinPrintOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinBackupOperatorsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinBackupOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinReplicatorSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinReplicatorSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinRemoteDesktopUsersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinRemoteDesktopUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountAdministratorSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountGuestSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountGuestSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountKrbtgtSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountKrbtgtSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountDomainUsersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountDomainUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountDomainGuestsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountDomainGuestsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountComputersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountComputersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountControllersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountControllersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountCertAdminsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountCertAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountSchemaAdminsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountSchemaAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountEnterpriseAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountPolicyAdminsSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountPolicyAdminsSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.AccountRasAndIasServersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.AccountRasAndIasServersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.NtlmAuthenticationSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.NtlmAuthenticationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.DigestAuthenticationSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.DigestAuthenticationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.SChannelAuthenticationSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.SChannelAuthenticationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.ThisOrganizationSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.ThisOrganizationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.OtherOrganizationSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.OtherOrganizationSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinIncomingForestTrustBuildersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinIncomingForestTrustBuildersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPerformanceMonitoringUsersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinPerformanceMonitoringUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinPerformanceLoggingUsersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinPerformanceLoggingUsersSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.BuiltinAuthorizationAccessSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.BuiltinAuthorizationAccessSid, domainSid);
                }
                else if (sid.IsWellKnown(WellKnownSidType.WinBuiltinTerminalServerLicenseServersSid))
                {
                    result = new SecurityIdentifier(WellKnownSidType.WinBuiltinTerminalServerLicenseServersSid, domainSid);
                }
            }
            return result;
        }
    }
}
