/*
 * Checks whether a trustee holds the directory permissions needed for several delegated tasks:
 * importing service connection point objects, adding a computer to a NIS group as a NIS server,
 * enforcing roles and rights on a zone, managing role assignments, updating a store's application
 * data, and managing roles under a task container. Most tasks have a private static helper that
 * uses AccessQuery.Get to fold several AccessRight entries into one combined right. Each such
 * helper serves up to three entry points: a static ByTokenGroup variant that queries over a given
 * Connection, an instance variant that takes a SecurityIdentifier and uses m_accessCheckCache, and
 * an Effective variant that calls BuildEffectiveQuery and returns SIDs through an out array. The
 * multi-step checks need every step to pass. A step passes on the given entry or, failing that, on
 * the named object class in the resource domain, queried through m_session.
 */
#region Using directives
using System;
using System.Security;
using System.Security.Principal;
using System.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;
#endregion

namespace Zalmevik.SolraFen.API
{
    public partial class DelegationQuery
    {
        #region For SCP Browse/Import/Export Right

        /// <summary>
        /// Returns true only when the trustee can read SCP objects and can write rdn, cn, keywords,
        /// displayName and managedBy on them. Each step first queries scpContainerEntry and then
        /// falls back to the Service-Connection-Point class in resourceDomain. The steps run in a
        /// fixed order. sids ends with the result of the last IntersectSource call.
        /// </summary>
        public bool ImportEffectiveRight(DirectoryEntry scpContainerEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids)
        {
            // sids starts as null, and that null is what the first IntersectSource call receives
            // as the running set.
            sids = null;
            SecurityIdentifier[] sidsContainer = null;
            SecurityIdentifier[] sidsResourceDomain = null;

            // The rights numbered 1 are checked against the container entry at Base scope. The
            // rights numbered 2 are the class-level fallbacks with OneLevel|Subtree scope. The
            // read step is the exception: it passes genericRead1 to both queries.
            AccessRight genericRead1 = AccessRight.GenericRead(QueryScope.Base);
            AccessRight writeRdn1 = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeCn1 = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeKeyword1 = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeDispName1 = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeManagedBy1 = AccessRight.WriteProperty("managedBy", "serviceConnectionPoint", QueryScope.Base);


            AccessRight writeRdn2 = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeCn2 = AccessRight.WriteProperty("cn", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeKeyword2 = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeDispName2 = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeManagedBy2 = AccessRight.WriteProperty("managedBy", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));

            // Read all SCP object
            bool isHaveReadRight = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, scpContainerEntry,
                new AccessRight[] { genericRead1 }).IsAllowed(out sidsContainer)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point",
                        m_session, resourceDomain, new AccessRight[] { genericRead1 }).IsAllowed(out sidsResourceDomain);

            // Union the ACE SID list from the DN and GUID AccessRights
            sidsContainer = UnionSource(isHaveReadRight, sidsContainer, sidsResourceDomain);
            // IntersectSource receives the running flag together with the previous sids. When a
            // step has failed, it therefore receives false together with whatever SIDs are still
            // held.
            sids = IntersectSource(isHaveReadRight, sids, sidsContainer);
            // If the container query succeeds, || skips the class query, and its out argument is
            // never assigned. Clearing the variable here stops this step's class SIDs from being
            // unioned into the next step.
            sidsResourceDomain = null;


            // Check write other attributes right
            isHaveReadRight = isHaveReadRight && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, scpContainerEntry,
                new AccessRight[] { writeRdn1 }).IsAllowed(out sidsContainer)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point",
                        m_session, resourceDomain, new AccessRight[] { writeRdn2 }).IsAllowed(out sidsResourceDomain));

            // Union the ACE SID list from the DN and GUID AccessRights
            sidsContainer = UnionSource(isHaveReadRight, sidsContainer, sidsResourceDomain);
            // isHaveReadRight holds the combined result of the read check and every write check so
            // far. Once it is false, && skips all remaining queries, so sidsContainer keeps the
            // union produced by the last step that ran.
            sids = IntersectSource(isHaveReadRight, sids, sidsContainer);
            // This reset, and the ones after it, guard against the same stale out value when the
            // container query short-circuits the class query.
            sidsResourceDomain = null;

            // Check write other attributes right
            isHaveReadRight = isHaveReadRight && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, scpContainerEntry,
                new AccessRight[] { writeCn1 }).IsAllowed(out sidsContainer)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point",
                        m_session, resourceDomain, new AccessRight[] { writeCn2 }).IsAllowed(out sidsResourceDomain));

            // Union the ACE SID list from the DN and GUID AccessRights
            sidsContainer = UnionSource(isHaveReadRight, sidsContainer, sidsResourceDomain);
            sids = IntersectSource(isHaveReadRight, sids, sidsContainer);
            sidsResourceDomain = null;

            // Check write other attributes right
            isHaveReadRight = isHaveReadRight && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, scpContainerEntry,
                new AccessRight[] { writeKeyword1 }).IsAllowed(out sidsContainer)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point",
                        m_session, resourceDomain, new AccessRight[] { writeKeyword2 }).IsAllowed(out sidsResourceDomain));

            // Union the ACE SID list from the DN and GUID AccessRights
            sidsContainer = UnionSource(isHaveReadRight, sidsContainer, sidsResourceDomain);
            sids = IntersectSource(isHaveReadRight, sids, sidsContainer);
            sidsResourceDomain = null;

            // Check write other attributes right
            isHaveReadRight = isHaveReadRight && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, scpContainerEntry,
                new AccessRight[] { writeDispName1 }).IsAllowed(out sidsContainer)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point",
                        m_session, resourceDomain, new AccessRight[] { writeDispName2 }).IsAllowed(out sidsResourceDomain));

            // Union the ACE SID list from the DN and GUID AccessRights
            sidsContainer = UnionSource(isHaveReadRight, sidsContainer, sidsResourceDomain);
            sids = IntersectSource(isHaveReadRight, sids, sidsContainer);
            sidsResourceDomain = null;

            // Check write other attributes right
            isHaveReadRight = isHaveReadRight && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, scpContainerEntry,
                new AccessRight[] { writeManagedBy1 }).IsAllowed(out sidsContainer)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point",
                        m_session, resourceDomain, new AccessRight[] { writeManagedBy2 }).IsAllowed(out sidsResourceDomain));

            // Union the ACE SID list from the DN and GUID AccessRights
            sidsContainer = UnionSource(isHaveReadRight, sidsContainer, sidsResourceDomain);
            // No reset follows the managedBy step because sidsResourceDomain is not read again.
            sids = IntersectSource(isHaveReadRight, sids, sidsContainer);

            // For example, a trustee who can read SCPs and write every attribute except managedBy
            // gets false here, because the managedBy step fails on both the container and the
            // class.
            return isHaveReadRight;
        }
        #endregion

        #region For NIS Group ComputerAsNISServer Right

        /// <summary>
        /// Combines read on child objects with write of the member attribute, so one query tests
        /// both. The three NIS group entry points below all check this right against the group
        /// entry, with no class-level fallback.
        /// </summary>
        private static AccessRight GetComputerAsNisServerRightForNisGroup()
        {
            return AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.WriteProperty("member", (QueryScope.OneLevel | QueryScope.Subtree))
			}).Right;
        }

        /// <summary>
        /// Static variant for callers holding a Connection rather than a DelegationQuery instance.
        /// It takes the trustee as a DirectoryEntry and reports only allowed or denied.
        /// </summary>
        public static bool ComputerAsNisServerRightByTokenGroup(Connection conn, DirectoryEntry nisGroupEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetComputerAsNisServerRightForNisGroup();
            AccessQuery accessRights = AuthzManager.BuildQuery(conn, trustee,
                nisGroupEntry, new AccessRight[] { right });
            return accessRights.IsAllowed();
        }

        /// <summary>
        /// Instance variant: identifies the trustee by SID and queries through this instance's
        /// m_accessCheckCache instead of a Connection.
        /// </summary>
        public bool ComputerAsNisServerRight(DirectoryEntry nisGroupEntry, SecurityIdentifier trustee)
        {
            AccessRight right = GetComputerAsNisServerRightForNisGroup();
            AccessQuery accessRights = AuthzManager.BuildQuery(m_accessCheckCache, trustee, 
                nisGroupEntry, new AccessRight[] { right });
            return accessRights.IsAllowed();
        }

        /// <summary>
        /// Effective variant: checks the same combined right through BuildEffectiveQuery, and the
        /// SIDs reported by IsAllowed are returned in sids.
        /// </summary>
        public bool ComputerAsNisServerEffectiveRight(DirectoryEntry nisGroupEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            AccessRight right = GetComputerAsNisServerRightForNisGroup();
            AccessQuery accessRights = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee,
                nisGroupEntry, new AccessRight[] { right });
            return accessRights.IsAllowed(out sids);
        }
        #endregion

        #region For DirectoryZone EnforceRolesAndRights Right

        /// <summary>
        /// Requires read access on child objects and the right to create the child class
        /// ClassType.AzAdminManager.ToString(). Both are combined into one right and checked together
        /// against the zone entry.
        /// </summary>
        private static AccessRight GetEnforceRolesAndRightsRightForZone()
        {
            return AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.CreateChild(ClassType.AzAdminManager.ToString(), (QueryScope.OneLevel | QueryScope.Subtree))
			}).Right;
        }

        /// <summary>
        /// Static Connection-based check of the zone right against zoneEntry only.
        /// </summary>
        public static bool EnforceRolesAndRightsRightByTokenGroup(Connection conn, DirectoryEntry zoneEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetEnforceRolesAndRightsRightForZone();
            AccessQuery accessRights = AuthzManager.BuildQuery(conn, trustee,
                zoneEntry, new AccessRight[] { right });
            return accessRights.IsAllowed();
        }

        /// <summary>
        /// SID-based check of the same zone right through m_accessCheckCache.
        /// </summary>
        public bool EnforceRolesAndRightsRight(DirectoryEntry zoneEntry, SecurityIdentifier trustee)
        {
            AccessRight right = GetEnforceRolesAndRightsRightForZone();
            AccessQuery accessRights = AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                zoneEntry, new AccessRight[] { right });
            return accessRights.IsAllowed();
        }

        /// <summary>
        /// Effective check of the zone right, returning the SIDs that IsAllowed reports.
        /// </summary>
        public bool EnforceRolesAndRightsEffectiveRight(DirectoryEntry zoneEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            AccessRight right = GetEnforceRolesAndRightsRightForZone();
            AccessQuery accessRights = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee,
                zoneEntry, new AccessRight[] { right });
            return accessRights.IsAllowed(out sids);
        }
        #endregion

        #region For Role Container Right ManageRoleAssignments

        /// <summary>
        /// Bundles four rights: read on children, read on the container itself, and create and
        /// delete of msDS-AzRole children. Only the ByTokenGroup variant uses this bundle. The
        /// instance and Effective variants split read and delete into separate steps so that each
        /// can also pass through the ms-DS-Az-Role class.
        /// </summary>
        private static AccessRight GetManageRoleAssignmentsRightForRoleContainer()
        {
            return AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.GenericRead(QueryScope.Base),
				AccessRight.CreateChild("msDS-AzRole", (QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.DeleteChild("msDS-AzRole", (QueryScope.OneLevel | QueryScope.Subtree))
			}).Right;
        }

        /// <summary>
        /// All four bundled rights must hold on roleContainerEntry itself, queried over conn.
        /// </summary>
        public static bool ManageRoleAssignmentsRightByTokenGroup(Connection conn, DirectoryEntry roleContainerEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetManageRoleAssignmentsRightForRoleContainer();
            AccessQuery accessRights = AuthzManager.BuildQuery(conn, trustee,
                roleContainerEntry, new AccessRight[] { right });
            return accessRights.IsAllowed();
        }

        /// <summary>
        /// Three conditions must all hold. First, child read and create msDS-AzRole, combined and
        /// checked on the container only. Second, read on the container or on the ms-DS-Az-Role
        /// class in resourceDomain. Third, delete child on the container or on that class. Example:
        /// a trustee granted create and read on the container but delete only at class level passes
        /// step one and step two on the container, then step three through the class query, and
        /// gets true.
        /// </summary>
        public bool ManageRoleAssignmentsRight(DirectoryEntry roleContainerEntry, SecurityIdentifier trustee, Domain resourceDomain)
        {
            AccessRight right = AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.CreateChild("msDS-AzRole", (QueryScope.OneLevel | QueryScope.Subtree))
			}).Right;
            // The dn rights go to queries against roleContainerEntry. The guid rights at the next
            // lines go to the class-level queries in resourceDomain.
            AccessRight dnGenericReadRight = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight dnDeleteChildRight = AccessRight.DeleteChild("msDS-AzRole", (QueryScope.OneLevel | QueryScope.Subtree));

			AccessRight guidGenericReadRight = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight guidDeleteChildRight = AccessRight.DeleteChild("msDS-AzRole", (QueryScope.OneLevel | QueryScope.Subtree));

            // Short-circuiting means later conditions are queried only while earlier ones pass,
            // and each class query runs only when its container query is denied.
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, 
                roleContainerEntry, new AccessRight[] { right }).IsAllowed()
                && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, roleContainerEntry, new AccessRight[] { dnGenericReadRight }).IsAllowed()
                    || AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Role", m_session, resourceDomain, new AccessRight[] { guidGenericReadRight }).IsAllowed())
                && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, roleContainerEntry, new AccessRight[] { dnDeleteChildRight }).IsAllowed()
                    || AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Role", m_session, resourceDomain, new AccessRight[] { guidDeleteChildRight }).IsAllowed());
        }

        /// <summary>
        /// Effective counterpart of ManageRoleAssignmentsRight. It runs the same three steps,
        /// except that the container read is checked at Base scope. It returns the running SID set
        /// through sids and reports whether all steps passed.
        /// </summary>
        public bool ManageRoleAssignmentsEffectiveRight(DirectoryEntry roleContainerEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids)
        {
            sids = null;
            SecurityIdentifier[] sidsContainer = null, sidsResourceDomain = null;

            AccessRight right = AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.CreateChild("msDS-AzRole", (QueryScope.OneLevel | QueryScope.Subtree))
			}).Right;
            AccessRight dnGenericReadRight = AccessRight.GenericRead(QueryScope.Base);
            AccessRight dnDeleteChildRight = AccessRight.DeleteChild("msDS-AzRole", (QueryScope.OneLevel | QueryScope.Subtree));

            AccessRight guidGenericReadRight = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight guidDeleteChildRight = AccessRight.DeleteChild("msDS-AzRole", (QueryScope.OneLevel | QueryScope.Subtree));

            bool canManage = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, roleContainerEntry,
                new AccessRight[] { right })
                .IsAllowed(out sidsContainer);

            // The first step has no class fallback, so only the container's SIDs are combined into
            // the still-null sids.
            sids = IntersectSource(canManage, sids, sidsContainer);

            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, roleContainerEntry,
                new AccessRight[] { dnGenericReadRight }).IsAllowed(out sidsContainer)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Role", m_session, resourceDomain, new AccessRight[] { guidGenericReadRight }).IsAllowed(out sidsResourceDomain));

            // When canManage is false, the helpers receive false and whatever the out variables last held.
            sidsContainer = UnionSource(canManage, sidsContainer, sidsResourceDomain);
            sids = IntersectSource(canManage, sids, sidsContainer);
            // Cleared so that, if the delete step's container query succeeds and skips the class
            // query, the read step's class SIDs are not unioned a second time.
            sidsResourceDomain = null;

            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, roleContainerEntry,
                new AccessRight[] { dnDeleteChildRight }).IsAllowed(out sidsContainer)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Role", m_session, resourceDomain, new AccessRight[] { guidDeleteChildRight }).IsAllowed(out sidsResourceDomain));

            // If canManage was already false, the delete queries never ran. sidsContainer then
            // still holds the read step's union and sidsResourceDomain is null when both reach
            // UnionSource with false.
            sidsContainer = UnionSource(canManage, sidsContainer, sidsResourceDomain);
            sids = IntersectSource(canManage, sids, sidsContainer);

            return canManage;
        }
        #endregion

        #region For Role Update Time Attribute's Right
        /// <summary>
        /// Combines read on child objects with write of msDS-AzApplicationData. The three
        /// DzUpdateTime entry points check it against the store entry only.
        /// </summary>
        private static AccessRight GetDzUpdateTimeRight()
        {
            return AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.WriteProperty("msDS-AzApplicationData", (QueryScope.OneLevel | QueryScope.Subtree))
			}).Right;
        }

        /// <summary>
        /// Static Connection-based check of the application-data right on dzStoreEntry.
        /// </summary>
        public static bool DzUpdateTimeRightByTokenGroup(Connection conn, DirectoryEntry dzStoreEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetDzUpdateTimeRight();
            AccessQuery accessRights = AuthzManager.BuildQuery(conn, trustee,
                dzStoreEntry, new AccessRight[] { right });
            return accessRights.IsAllowed();
        }

        /// <summary>
        /// SID-based check of the same right through m_accessCheckCache.
        /// </summary>
        public bool DzUpdateTimeRight(DirectoryEntry dzStoreEntry, SecurityIdentifier trustee)
        {
            AccessRight right = GetDzUpdateTimeRight();
            AccessQuery accessRights = AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                dzStoreEntry, new AccessRight[] { right });
            return accessRights.IsAllowed();
        }

        /// <summary>
        /// Effective check of the same right, returning the SIDs that IsAllowed reports.
        /// </summary>
        public bool DzUpdateTimeEffectiveRight(DirectoryEntry dzStoreEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            AccessRight right = GetDzUpdateTimeRight();
            AccessQuery accessRights = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee,
                dzStoreEntry, new AccessRight[] { right });
            return accessRights.IsAllowed(out sids);
        }
        #endregion

        #region For Role Container Operations

        /// <summary>
        /// Seven rights for task objects: read at child and Base scope, create and delete of
        /// msDS-AzTask children, and Base-scope writes of msDS-AzApplicationData, rdn and
        /// description on msDS-AzTask. ManageRolesRightByTokenGroup checks them as one combined
        /// right on the container.
        /// </summary>
        private static AccessRight GetManageRolesRightForTaskContainer()
        {
            return AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.GenericRead(QueryScope.Base),
				AccessRight.CreateChild("msDS-AzTask", (QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.DeleteChild("msDS-AzTask", (QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzTask", QueryScope.Base),
				AccessRight.WriteProperty("rdn", "msDS-AzTask", QueryScope.Base),
				AccessRight.WriteProperty("description", "msDS-AzTask", QueryScope.Base)
			}).Right;
        }

        /// <summary>
        /// Builds the same seven-part shape as the task helper, with msDS-AzOperation as the child
        /// class whose creation, deletion and attribute writes are required.
        /// </summary>
        private static AccessRight GetManageRightsRightForOpContainer()
        {
            return AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.GenericRead(QueryScope.Base),
				AccessRight.CreateChild("msDS-AzOperation", (QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.DeleteChild("msDS-AzOperation", (QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzOperation", QueryScope.Base),
				AccessRight.WriteProperty("rdn", "msDS-AzOperation", QueryScope.Base),
				AccessRight.WriteProperty("description", "msDS-AzOperation", QueryScope.Base)
			}).Right;
        }

        /// <summary>
        /// Every one of the seven bundled rights must hold on taskContainerEntry itself, queried
        /// over conn, with no class fallback.
        /// </summary>
        public static bool ManageRolesRightByTokenGroup(Connection conn, DirectoryEntry taskContainerEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetManageRolesRightForTaskContainer();
            AccessQuery accessRights = AuthzManager.BuildQuery(conn, trustee, 
                taskContainerEntry, new AccessRight[] { right });
            return accessRights.IsAllowed();
        }

        /// <summary>
        /// Six conditions must all hold. First, child read and create msDS-AzTask, combined and
        /// checked on the task container only. Then five more: read, delete child, and writes of
        /// msDS-AzApplicationData, rdn and description. Each of these passes on the container or on
        /// the ms-DS-Az-Task class in resourceDomain.
        /// </summary>
        public bool ManageRolesRight(DirectoryEntry taskContainerEntry, SecurityIdentifier trustee, Domain resourceDomain)
        {
            AccessRight right = AccessQuery.Get(new AccessRight[]{
				AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
				AccessRight.CreateChild("msDS-AzTask", (QueryScope.OneLevel | QueryScope.Subtree))
			}).Right;
            // The container-side rights use Base scope for read and for the three attribute
            // writes. Delete uses OneLevel|Subtree scope.
            AccessRight dnGenericReadRight = AccessRight.GenericRead(QueryScope.Base);
            AccessRight dnDeleteChildRight = AccessRight.DeleteChild("msDS-AzTask", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight dnAzRoleRight = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzTask", QueryScope.Base);
            AccessRight dnCommandRight = AccessRight.WriteProperty("rdn", "msDS-AzTask", QueryScope.Base);
            AccessRight dnDescriptionRight = AccessRight.WriteProperty("description", "msDS-AzTask", QueryScope.Base);

            // The class-side fallbacks all use OneLevel|Subtree scope, so an inheritable grant on
            // the class can satisfy a step that the container's own entries deny.
            AccessRight guidGenericReadRight = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight guidDeleteChildRight = AccessRight.DeleteChild("msDS-AzTask", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight guidAzRoleRight = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzTask", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight guidCommandRight = AccessRight.WriteProperty("rdn", "msDS-AzTask", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight guidDescriptionRight = AccessRight.WriteProperty("description", "msDS-AzTask", (QueryScope.OneLevel | QueryScope.Subtree));

            // Evaluation stops at the first failed condition. For example, if description cannot
            // be written on either the container or the class, the result is false even though the
            // first five conditions passed.
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, 
                taskContainerEntry, new AccessRight[] { right }).IsAllowed()
                && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[] { dnGenericReadRight }).IsAllowed()
                    || AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[] { guidGenericReadRight }).IsAllowed())
                && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[] { dnDeleteChildRight }).IsAllowed()
                    || AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[] { guidDeleteChildRight }).IsAllowed())
                && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[] { dnAzRoleRight }).IsAllowed()
                    || AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[] { guidAzRoleRight }).IsAllowed())
                && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[] { dnCommandRight }).IsAllowed()
                    || AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[] { guidCommandRight }).IsAllowed())
                && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[] { dnDescriptionRight }).IsAllowed()
                    || AuthzManager.BuildQuery(m_accessCheckCache, trustee,
                        "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[] { guidDescriptionRight }).IsAllowed());
        }

        #endregion
    }
}
