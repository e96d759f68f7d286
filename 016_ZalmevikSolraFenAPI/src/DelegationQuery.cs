using System.DirectoryServices;
using System.Security.Principal;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API
{
	/// <summary>
	/// Query if current user has certain right for the given target.
	/// </summary>
	public partial class DelegationQuery {
		/// <summary>
		/// One cache per instance, shared by all instance checks; static token-group checks use a
		/// Connection and do not use it.
		/// </summary>
		private readonly AccessCheckCache m_accessCheckCache;
		/// <summary>
		/// Used only by the resource-domain queries against the Service-Connection-Point class.
		/// </summary>
		private readonly Zalmevik.SolraFen.Util.ActiveDirectory.Session m_session;

		/// <summary>
		/// Construct a new DelegationQuery with specified session.
		/// </summary>
		/// <param name="session">session used to bind connections</param>
		public DelegationQuery(Zalmevik.SolraFen.Util.ActiveDirectory.Session session)
		{
			m_accessCheckCache = new AccessCheckCache();
			m_session = session;
		}

		// Users account creation requires USERS container GENERIC_READ + CREATE_CHILD
		private static AccessRight GetAddUsersRightForUsersContainer(bool isLocalUser = false)
		{
            // AccessQuery.Get combines the listed rights into one right that is allowed only when
            // every part is granted: read on the container and creation of serviceConnectionPoint
            // children.
            AccessRight right = AccessQuery.Get(new AccessRight[]{AccessRight.GenericRead(QueryScope.Base),
				AccessRight.CreateChild("serviceConnectionPoint", QueryScope.Base)}).Right;
            // if isLocalUser is true, should check if the user is allowed to write to description for itself.
            right = isLocalUser ? AccessQuery.Get(new AccessRight[]{right, AccessRight.WriteProperty("description", QueryScope.Base)}).Right : right;
            return right;
		}

		/// <summary>
		/// Check if user has the right to add users for a domain
		/// </summary>
		/// <param name="conn">connection to grantor domain</param>
		/// <param name="usersEntry">DirectoryEntry of the USERS container</param>
		/// <param name="trustee">DirectoryEntry of user entry</param>
		/// <returns>true if has the right</returns>
		public static bool AddUsersRightByTokenGroup(Connection conn, DirectoryEntry usersEntry, DirectoryEntry trustee, bool isLocalUser = false)
		{
			AccessRight right = GetAddUsersRightForUsersContainer(isLocalUser);
			// Token-group variant: the trustee is a directory entry evaluated through conn, not
			// through the instance cache.
			return AuthzManager.BuildQuery(conn, trustee, usersEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user has the right to add users for a domain
		/// </summary>
		/// <param name="usersEntry">DirectoryEntry of the USERS container</param>
		/// <param name="trustee">SID of the user</param>
		/// <param name="isLocalUser">if the user is computer.localuser</param>
		/// <returns>true if has the right</returns>
		public bool AddUsersRight(DirectoryEntry usersEntry, SecurityIdentifier trustee, bool isLocalUser = false)
		{
			AccessRight right = GetAddUsersRightForUsersContainer(isLocalUser);
			// SID variant: the check runs through the instance cache with the trustee's
			// SecurityIdentifier.
			return AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user has the effective right (CPR) to add users for a domain
		/// </summary>
		/// <param name="resource">resource DirectoryEntry of the USERS container</param>
		/// <param name="usersEntry">target DirectoryEntry of the USERS container</param>
		/// <param name="isLocalUser">if the user is computer.localuser</param>
		public bool AddUsersEffectiveRight(DirectoryEntry resource, DirectoryEntry usersEntry, out SecurityIdentifier[] sids, bool isLocalUser = false)
		{
			AccessRight right = GetAddUsersRightForUsersContainer(isLocalUser);
			
			// The first entry argument is the trustee and the second the object checked, so
			// usersEntry is treated as the trustee and resource as the target here; sids receives
			// the identities that grant the right.
			bool ret = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, usersEntry, resource, new AccessRight[] { right })
				.IsAllowed(out sids);

			return ret;
		}

		// Groups account creation requires USERS container GENERIC_READ + CREATE_CHILD
		private static AccessRight GetAddGroupRightForGroupsContainer(bool isLocalGroup = false)
		{
			// Same combined right as for users: read plus creating serviceConnectionPoint
			// children, with description write added for a local group.
			AccessRight right = AccessQuery.Get(new AccessRight[] { AccessRight.GenericRead(QueryScope.Base),
                    AccessRight.CreateChild("serviceConnectionPoint", QueryScope.Base)
																	  }).Right;
			right = isLocalGroup ? AccessQuery.Get(new AccessRight[] { right,
                    AccessRight.WriteProperty("description", QueryScope.Base)
																	}).Right : right;
			return right;
		}

		/// <summary>
		/// Check if user has rights to add group for a domain using their tokengroups
		/// </summary>
		/// <param name="conn">connection to domain</param>
		/// <param name="groupsEntry">DirectoryEntry of groups container</param>
		/// <param name="trustee">DirectoryEntry of the user</param>
		/// <returns>true if has right</returns>
		public static bool AddGroupsRightByTokenGroup(Connection conn, DirectoryEntry groupsEntry, DirectoryEntry trustee, bool isLocalGroup = false)
		{
			AccessRight right = GetAddGroupRightForGroupsContainer(isLocalGroup);
			return AuthzManager.BuildQuery(conn, trustee, groupsEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user hads the rights to add group for a container
		/// </summary>
		/// <param name="groupsEntry">group container's directoryentry</param>
		/// <param name="trustee">trustee's security identifier</param>
		/// <returns>true if allowed, else false</returns>
		public bool AddGroupsRight(DirectoryEntry groupsEntry, SecurityIdentifier trustee, bool isLocalGroup = false)
		{
			return AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry
												, new AccessRight[] { GetAddGroupRightForGroupsContainer(isLocalGroup) })
												.IsAllowed();
		}

		/// <summary>
		/// Check if user has the effective rights to add group for a container
		/// </summary>
		/// <param name="groupsEntry">group container's directoryentry</param>
		/// <param name="trustee">trustee's directoryentry</param>
		/// <returns>true if allowed, else false</returns>
		public bool AddGroupsEffectiveRight(DirectoryEntry groupsEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids, bool isLocalGroup = false)
		{
			// sids receives the identities through which the trustee is granted the right.
			return AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry
                                                , new AccessRight[] { GetAddGroupRightForGroupsContainer(isLocalGroup) })
                                                .IsAllowed(out sids);
		}

		private static AccessRight GetAddComputerRolesRightForApplication()
		{
            // Adding roles to an application requires read on it and the right to create
            // msDS-AzScope children.
            return AccessQuery.Get(new AccessRight[] { AccessRight.GenericRead(QueryScope.Base),
				AccessRight.CreateChild("msDS-AzScope", QueryScope.Base)}).Right;
		}

		/// <summary>
		/// Check if user has the rights to add roles to a dzapplication object using his tokengroups, this is for computer role management roles
		/// </summary>
		/// <param name="dzAppEntry">dzapp's directoryentry</param>
		/// <param name="trustee">trustee's directoryentry</param>
		/// <returns>true if allowed, else false</returns>
		public static bool AddComputerRolesRightForApplicationByTokenGroup(Connection conn, DirectoryEntry dzAppEntry, DirectoryEntry trustee)
		{
			AccessRight right = GetAddComputerRolesRightForApplication();
			return AuthzManager.BuildQuery(conn, trustee, dzAppEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user has the rights to add roles to a dzapplication object, this is for computer role management roles
		/// </summary>
		/// <param name="dzAppEntry">dzapp's directoryentry</param>
		/// <param name="trustee">trustee's securityidentifier</param>
		/// <returns>true if allowed, else false</returns>
		public bool AddComputerRolesRightForApplication(DirectoryEntry dzAppEntry, SecurityIdentifier trustee)
		{
			AccessRight right = GetAddComputerRolesRightForApplication();
			return AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user has the effective rights to add roles to a dzapplication object, this is for computer role management roles
		/// </summary>
		/// <param name="dzAppEntry">dzapp's directoryentry</param>
		/// <param name="trustee">trustee's directoryentry</param>
		/// <returns>true if allowed, else false</returns>
		public bool AddComputerRolesEffectiveRightForApplication(DirectoryEntry dzAppEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
		{
			AccessRight right = GetAddComputerRolesRightForApplication();
			return AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { right }).IsAllowed(out sids);
		}

		private static AccessRight GetAddComputerRolesRightForStore()
		{
			// Only write access to msDS-AzApplicationData on msDS-AzAdminManager objects is
			// required for a store; no read right is included.
			return AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzAdminManager", QueryScope.Base);
		}

        /// <summary>
        /// Check if user has the rights to add dzstore to a zone object using his tokengroups, this is for computer role management roles
        /// </summary>
        /// <param name="dzStoreEntry">dzstore's directoryentry</param>
        /// <param name="trustee">trustee's directoryentry</param>
        /// <returns>true if allowed, else false</returns>
        public static bool AddComputerRolesRightForStoreByTokenGroup(Connection conn, DirectoryEntry dzStoreEntry, DirectoryEntry trustee)
		{
			AccessRight right = GetAddComputerRolesRightForStore();
			return AuthzManager.BuildQuery(conn, trustee, dzStoreEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user has the rights to add dzstore to a zone object, this is for computer role management roles
		/// </summary>
		/// <param name="dzStoreEntry">dzstore's directoryentry</param>
		/// <param name="trustee">trustee's securityidentifier</param>
		/// <returns>true if allowed, else false</returns>
		public bool AddComputerRolesRightForStore(DirectoryEntry dzStoreEntry, SecurityIdentifier trustee)
		{
			AccessRight right = GetAddComputerRolesRightForStore();
			return AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzStoreEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user has the effective rights to add dzstore to a zone object, this is for computer role management roles
		/// </summary>
		/// <param name="dzStoreEntry">dzstore's directoryentry</param>
		/// <param name="trustee">trustee's directoryentry</param>
		/// <returns>true if allowed, else false</returns>
		public bool AddComputerRolesEffectiveRightForStore(DirectoryEntry dzStoreEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
		{
			AccessRight right = GetAddComputerRolesRightForStore();
			return AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzStoreEntry, new AccessRight[] { right }).IsAllowed(out sids);
		}

        /// <summary>
        /// Get the AccessRight that represents the rights needed to modify zone.
        /// </summary>
        /// <returns>the access right needed</returns>
        private static AccessRight GetModifyZoneRightForZone()
		{
            // Modifying a zone requires read plus write to rdn, description and cn on the zone
            // itself; all four must be granted.
            return AccessQuery.Get(new AccessRight[]{AccessRight.GenericRead(QueryScope.Base),
                                                    AccessRight.WriteProperty("rdn",QueryScope.Base),
                                                    AccessRight.WriteProperty("description",QueryScope.Base),
                                                    AccessRight.WriteProperty("cn",QueryScope.Base),
                                                }).Right;
        }

		/// <summary>
		/// Check if user has the rights to modify a zone object using his tokengroups
		/// </summary>
		/// <param name="conn">connection to domain</param>
		/// <param name="zoneEntry">zone's directoryentry</param>
		/// <param name="trustee">trustee's directoryentry</param>
		/// <returns>true if has right</returns>
		public static bool ModifyZoneRightByTokenGroup(Connection conn, DirectoryEntry zoneEntry, DirectoryEntry trustee)
		{
			AccessRight right = GetModifyZoneRightForZone();
			return AuthzManager.BuildQuery(conn, trustee, zoneEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user has the rights to modify a zone object
		/// </summary>
		/// <param name="zoneEntry">zone's directoryentry</param>
		/// <param name="trustee">trustee's securityidentifier</param>
		/// <returns>true if has right</returns>
		public bool ModifyZoneRight(DirectoryEntry zoneEntry, SecurityIdentifier trustee)
		{
			AccessRight right = GetModifyZoneRightForZone();
			return AuthzManager.BuildQuery(m_accessCheckCache, trustee, zoneEntry, new AccessRight[] { right }).IsAllowed();
		}

		/// <summary>
		/// Check if user has the effective rights to modify a zone object
		/// </summary>
		/// <param name="zoneEntry">zone's directoryentry</param>
		/// <param name="trustee">trustee's directoryentry</param>
		/// <returns>true if has the right</returns>
		public bool ModifyZoneEffectiveRight(DirectoryEntry zoneEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
		{
			AccessRight right = GetModifyZoneRightForZone();
			return AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, zoneEntry, new AccessRight[] { right }).IsAllowed(out sids);
		}
		
		/// <summary>
		/// Subtree scope requires the rights on every object under the container, not only on the
		/// container itself; the POSIX and SCP variants build on this set, so a change here changes
		/// them too.
		/// </summary>
		private static AccessRight GetModifyNonRfcUserRightForUsersContainer(bool isLocalUser = false)
		{
			// if the user can manage the container or if the user has all the privilege on the subtree
			AccessRight right = AccessQuery.Get(new AccessRight[]{ AccessRight.GenericRead(QueryScope.Subtree),
													AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Subtree),
													AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Subtree),
													AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Subtree) }).Right;
            // if isLocalUser is true, should check if the user is allowed to write to description for itself.
            right = isLocalUser ? AccessQuery.Get(new AccessRight[]{right, AccessRight.WriteProperty("description", QueryScope.Base)}).Right : right;
            return right;
		}

		private static AccessRight GetModifyRfcPosixUserRightForUsersContainer(bool isLocalUser = false)
		{
			// if the user can manage the container or if the user has all the privilege on the subtree
			AccessRight right = GetModifyNonRfcUserRightForUsersContainer(isLocalUser);
            // Adds the six RFC attributes on posixAccount objects under the container to the basic
            // set; every listed right must be granted.
            right = AccessQuery.Get(new AccessRight[]{right,
													AccessRight.WriteProperty("uid", "posixAccount", QueryScope.Subtree),
													AccessRight.WriteProperty("uidNumber", "posixAccount", QueryScope.Subtree),
													AccessRight.WriteProperty("gidNumber", "posixAccount", QueryScope.Subtree),
													AccessRight.WriteProperty("loginShell", "posixAccount", QueryScope.Subtree),
													AccessRight.WriteProperty("unixHomeDirectory", "posixAccount", QueryScope.Subtree),
													AccessRight.WriteProperty("gecos", "posixAccount", QueryScope.Subtree) }).Right;
			return right;
		}

		private static AccessRight GetModifyRfcScpUserRightForUsersContainer(bool isLocalUser = false)
		{
			// if the user can manage the container or if the user has all the privilege on the subtree
			AccessRight right = GetModifyNonRfcUserRightForUsersContainer(isLocalUser);
			
            // Same six RFC attributes as the POSIX variant, but required on serviceConnectionPoint
            // objects instead of posixAccount.
            right = AccessQuery.Get(new AccessRight[]{right,
													AccessRight.WriteProperty("uid", "serviceConnectionPoint", QueryScope.Subtree),
													AccessRight.WriteProperty("uidNumber", "serviceConnectionPoint", QueryScope.Subtree),
													AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.Subtree),
													AccessRight.WriteProperty("loginShell", "serviceConnectionPoint", QueryScope.Subtree),
													AccessRight.WriteProperty("unixHomeDirectory", "serviceConnectionPoint", QueryScope.Subtree),
													AccessRight.WriteProperty("gecos", "serviceConnectionPoint", QueryScope.Subtree) }).Right;
			return right;
		}

        // tokengroup version of modifynonRFCUserRight
        /// <summary>
        /// Check if a trustee has the rights to modify non rfc user
        /// </summary>
        /// <param name="conn">connection to domain</param>
        /// <param name="usersEntry">users container entry</param>
        /// <param name="trustee">trustee's entry</param>
        /// <param name="isLocalUser">if the user is a local user?</param>
        /// <returns>true if modify is allowed, else false</returns>
        public static bool ModifyNonRfcUserRightByTokenGroup(Connection conn, DirectoryEntry usersEntry, DirectoryEntry trustee, bool isLocalUser = false)
        {
            AccessRight right = GetModifyNonRfcUserRightForUsersContainer(isLocalUser);
            return AuthzManager.BuildQuery(conn, trustee, usersEntry, new AccessRight[] { right }).IsAllowed();
        }

        /// <summary>
        /// Check if a trustee has the right to modify non rfc user
        /// </summary>
        /// <param name="usersEntry">users container entry</param>
        /// <param name="trustee">trustee's security identifier</param>
        /// <param name="resourceDomain">resource domain</param>
        /// <param name="isLocalUser">if the user is a local user?</param>
        /// <returns>true if modify right is allowed, else false</returns>
        public bool ModifyNonRfcUserRight(DirectoryEntry usersEntry, SecurityIdentifier trustee, Domain resourceDomain, bool isLocalUser = false)
        {
            // Each right is built in two forms: Subtree scope against the users container and Self
            // scope against the Service-Connection-Point class.
            AccessRight readNotMine = AccessRight.GenericRead(QueryScope.Subtree);
            AccessRight readSelf = AccessRight.GenericRead(QueryScope.Base);
            AccessRight writeNotMineRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Subtree);
            AccessRight writeSelfRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeNotMineCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Subtree);
            AccessRight writeSelfCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeNotMinekeyword = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Subtree);
            AccessRight writeSelfkeyword = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);

            // Each required right passes if it is granted either on the users container over its
            // subtree or on the Service-Connection-Point class in the resource domain for the
            // object itself; all rights must pass, so one failing pair makes the result false.
            bool bFinalRet = AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { readNotMine }).IsAllowed() || 
                             AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { readSelf }).IsAllowed();
            // Short-circuit evaluation stops the remaining queries once an earlier pair fails, so
            // later rights are not queried against the directory.
            bFinalRet = bFinalRet && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { writeNotMineRdn }).IsAllowed() ||
                             AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { writeSelfRdn }).IsAllowed());
            bFinalRet = bFinalRet && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { writeNotMineCn }).IsAllowed() ||
                            AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { writeSelfCn }).IsAllowed());
            bFinalRet = bFinalRet && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { writeNotMinekeyword }).IsAllowed() ||
                           AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { writeSelfkeyword }).IsAllowed());
            // if isLocalUser is true, should check if the user is allowed to write to description for itself.
            if (isLocalUser)
            {
                bFinalRet = bFinalRet && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { AccessRight.WriteProperty("description", QueryScope.Base) }).IsAllowed() ||
                               AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { AccessRight.WriteProperty("description", QueryScope.Base) }).IsAllowed());
            }
            // True only if read, rdn, cn and keywords writes, and for a local user description
            // write, are each granted by one of the two sources.
            return bFinalRet;

        }
		/// <summary>
		/// Check if a trustee has the effective rights to modify non rfc user
		/// </summary>
		/// <param name="usersEntry">users container entry</param>
		/// <param name="trustee">trustee's entry</param>
		/// <param name="resourceDomain">resource domain</param>
		/// <param name="sids">return query's sids</param>
		/// <param name="isLocalUser">if the user is a local user?</param>
		/// <returns>true if modify is allowed, else false</returns>
		public bool ModifyNonRfcUserEffectiveRight(DirectoryEntry usersEntry, DirectoryEntry trustee
			, Domain resourceDomain, out SecurityIdentifier[] sids, bool isLocalUser = false)
		{
			// sids must be assigned before return because it is an out parameter; null here is the
			// seed the first IntersectSource call receives.
			sids = null;
			SecurityIdentifier[] usersSids = null;
			SecurityIdentifier[] resourceSids = null;
			AccessRight readNotMine = AccessRight.GenericRead(QueryScope.Subtree);
			AccessRight writeNotMineRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Subtree);
			AccessRight writeNotMineCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Subtree);
			AccessRight writeNotMinekeyword = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Subtree);

			AccessRight readSelf = AccessRight.GenericRead(QueryScope.Base);
			AccessRight writeSelfRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
			AccessRight writeSelfCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
			AccessRight writeSelfkeyword = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);

            bool isBasicRightsOk;

            // The effective variant checks the same pairs as ModifyNonRfcUserRight, but also
            // collects the SIDs that grant each right; the final sids reflect only rights checked
            // while every earlier right held.
            isBasicRightsOk
                = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { readNotMine }).IsAllowed(out usersSids)
                  || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { readSelf }).IsAllowed(out resourceSids);
            // When the container query succeeds, the resource query is skipped and resourceSids
            // keeps its value, which is cleared after each step, so the union carries no SIDs
            // from a previous right into this one.
            usersSids = UnionSource(isBasicRightsOk, usersSids, resourceSids);
            // sids starts as null, so the first intersection decides the starting set of granting
            // identities, and each later step narrows it to identities shared with this right.
            sids = IntersectSource(isBasicRightsOk, sids, usersSids);

            // Once isBasicRightsOk is false, neither query runs and usersSids keeps the value
            // from the previous step.
            resourceSids = null;
            isBasicRightsOk = isBasicRightsOk
                     && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { writeNotMineRdn }).IsAllowed(out usersSids)
                         || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { writeSelfRdn }).IsAllowed(out resourceSids));
            usersSids = UnionSource(isBasicRightsOk, usersSids, resourceSids);
            sids = IntersectSource(isBasicRightsOk, sids, usersSids);
            resourceSids = null;

            isBasicRightsOk = isBasicRightsOk
                    && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { writeNotMineCn }).IsAllowed(out usersSids)
                        || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { writeSelfCn }).IsAllowed(out resourceSids));
            usersSids = UnionSource(isBasicRightsOk, usersSids, resourceSids);
            sids = IntersectSource(isBasicRightsOk, sids, usersSids);
            resourceSids = null;

            isBasicRightsOk = isBasicRightsOk
                   && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { writeNotMinekeyword }).IsAllowed(out usersSids)
                       || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { writeSelfkeyword }).IsAllowed(out resourceSids));
            usersSids = UnionSource(isBasicRightsOk, usersSids, resourceSids);
            sids = IntersectSource(isBasicRightsOk, sids, usersSids);

            // if isLocalUser is true, should check if the user is allowed to write to description for itself.
            if (isLocalUser)
            {
                // These queries collect the description SIDs into usersSids and resourceSids,
                // which are combined below.
                resourceSids = null;
                isBasicRightsOk = isBasicRightsOk && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, new AccessRight[] { AccessRight.WriteProperty("description", QueryScope.Base) }).IsAllowed(out usersSids)
                                                              || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new AccessRight[] { AccessRight.WriteProperty("description", QueryScope.Base) }).IsAllowed(out resourceSids));
                usersSids = UnionSource(isBasicRightsOk, usersSids, resourceSids);
                sids = IntersectSource(isBasicRightsOk, sids, usersSids);
            }

            // The returned flag can be false while sids still holds the set from the last
            // successful step, so callers should read sids only when true is returned.
            return isBasicRightsOk;
		}

		/// <summary>
		/// Check if a trustee has the rights to modify posix user using his tokengroups
		/// </summary>
		/// <param name="conn">connection to domain</param>
		/// <param name="usersEntry">users container entry</param>
		/// <param name="trustee">trustee's entry</param>
		/// <param name="isLocalUser">if the user is a local user?</param>
		/// <returns>true if modify is allowed, else false</returns>
		public static bool ModifyRfcPosixUserRightByTokenGroup(Connection conn, DirectoryEntry usersEntry, DirectoryEntry trustee, bool isLocalUser = false)
		{
			// Uses the POSIX set: the basic subtree rights plus writes to the six RFC attributes
			// on posixAccount objects.
			AccessRight right = GetModifyRfcPosixUserRightForUsersContainer(isLocalUser);
			return AuthzManager.BuildQuery(conn, trustee, usersEntry, new AccessRight[] { right }).IsAllowed();
		}
    }
}
