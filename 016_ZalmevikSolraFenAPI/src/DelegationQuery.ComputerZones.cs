/*
 * Builds the directory access rights that each delegated task needs on computers containers,
 * stores, applications and NIS map containers, and checks whether a trustee holds them. Each task
 * has a private static builder that combines its entries through AccessQuery.Get. Three public
 * checks reuse each builder. A static one queries over a Connection for a trustee given as a
 * DirectoryEntry. An instance one queries through the m_accessCheckCache field for a
 * SecurityIdentifier. An effective one runs BuildEffectiveQuery and also reports SIDs through
 * IntersectSource. When a task spans several entries, the checks run in the order computers
 * container, store, application, and a denial skips every later query.
 */
using System.DirectoryServices;
using System.Security.AccessControl;
using Zalmevik.SolraFen.Util.AD;
using System.Security.Principal;

namespace Zalmevik.SolraFen.API
{
    public partial class DelegationQuery
    {
        /// <summary>
        /// Application-entry rights for creating CompZones/CompRoles: read on the entry itself,
        /// creating msDS-AzScope children there, and creating container children on msDS-AzScope
        /// objects at OneLevel scope.
        /// </summary>
        private static AccessRight GetCreateCompZonesCompRolesForDzApplication()
        {
            // AccessQuery.Get receives every listed entry, and its Right property is the single
            // AccessRight that a check later passes to one query, so a trustee must hold all
            // entries together for that query to allow.
            AccessRight right = AccessQuery.Get(
                AccessRight.GenericRead(QueryScope.Base),
                AccessRight.CreateChild("msDS-AzScope", QueryScope.Base),
                AccessRight.CreateChild("container", "msDS-AzScope", QueryScope.OneLevel)
            ).Right;
            return right;
        }

        #region Create CompZones/CompRoles Container Permission Check
        /// <summary>
        /// Static variant for callers without a DelegationQuery instance: every query goes through
        /// conn. The three checks are joined with &amp;&amp;, so if the computers container denies,
        /// neither the store query nor the application query is built and the method returns false.
        /// </summary>
        public static bool CreateCompZonesCompRolesRightByTokenGroup(Connection conn, DirectoryEntry compContainerEntry, DirectoryEntry dzStoreEntry, DirectoryEntry dzAppEntry, DirectoryEntry trustee)
        {
            // The three builders are called before any query runs. Each returns a fresh
            // AccessRight, so nothing here is shared between checks.
            AccessRight right1 = GetCreateCompZonesCompRolesForComputersContainer();
            AccessRight right2 = GetCreateCompZonesCompRolesForDzStore();
            AccessRight right3 = GetCreateCompZonesCompRolesForDzApplication();

            return AuthzManager.BuildQuery(conn, trustee, compContainerEntry, right1).IsAllowed() &&
                AuthzManager.BuildQuery(conn, trustee, dzStoreEntry, right2).IsAllowed() &&
                AuthzManager.BuildQuery(conn, trustee, dzAppEntry, right3).IsAllowed();
        }

        /// <summary>
        /// Same three checks as the token-group variant, but resolved through m_accessCheckCache
        /// with a SecurityIdentifier trustee. Every instance check in this class passes that same
        /// field, so they all go through one object.
        /// </summary>
        public bool CreateCompZonesCompRolesRight(DirectoryEntry compContainerEntry, DirectoryEntry dzStoreEntry, DirectoryEntry dzAppEntry, SecurityIdentifier trustee)
        {
            AccessRight right1 = GetCreateCompZonesCompRolesForComputersContainer();
            AccessRight right2 = GetCreateCompZonesCompRolesForDzStore();
            AccessRight right3 = GetCreateCompZonesCompRolesForDzApplication();

            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed() &&
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzStoreEntry, right2).IsAllowed() &&
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzAppEntry, right3).IsAllowed();
        }

        /// <summary>
        /// Effective variant that also reports SIDs. After each step, the return of IntersectSource
        /// replaces sids, and the current result is passed along with it, so sids reflects the
        /// steps taken so far.
        /// </summary>
        public bool CreateCompZonesCompRolesRightEffective(DirectoryEntry compContainerEntry, DirectoryEntry dzStoreEntry, DirectoryEntry dzAppEntry, DirectoryEntry trustee,
            out SecurityIdentifier[] sids)
        {
            // As an out parameter, sids must be assigned before any return. This null is also the
            // running set that the first IntersectSource call receives.
            sids = null;

            AccessRight right1 = GetCreateCompZonesCompRolesForComputersContainer();
            AccessRight right2 = GetCreateCompZonesCompRolesForDzStore();
            AccessRight right3 = GetCreateCompZonesCompRolesForDzApplication();
            SecurityIdentifier[] sourceArray;

            bool result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);
            // If result is already false, && skips this query and IsAllowed is not called.
            // sourceArray then still holds the array from the previous step when IntersectSource
            // runs next with result false.
            result = result && AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzStoreEntry, right2).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);
            // The application query runs only when both earlier steps allowed. For example, allow,
            // allow, deny gives false, with sids taken from the third IntersectSource call.
            result = result && AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzAppEntry, right3).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);

            return result;
        }
        #endregion

        #region Remove CompZones/CompRoles Container Permission Check
        /// <summary>
        /// Read plus Delete and DeleteTree on container-class objects. Base and OneLevel are
        /// combined as flags, so the rights are checked at the entry itself and at its direct
        /// children.
        /// </summary>
        private static AccessRight GetRemoveCompZonesCompRolesForComputersContainer()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead, string.Empty, "container", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree, string.Empty, "container", (QueryScope.Base | QueryScope.OneLevel))).Right;
            return right;
        }

        /// <summary>
        /// Same shape as the computers-container removal rights, but on msDS-AzScope objects of the
        /// application.
        /// </summary>
        private static AccessRight GetRemoveCompZonesCompRolesForDzApplication()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead, string.Empty, "msDS-AzScope", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree, string.Empty, "msDS-AzScope", (QueryScope.Base | QueryScope.OneLevel))).Right;
            return right;
        }

        /// <summary>
        /// Removal is checked on two entries only: no store entry is passed or queried, unlike
        /// creation. A container denial skips the application query.
        /// </summary>
        public static bool RemoveCompZonesCompRolesRightByTokenGroup(Connection conn, DirectoryEntry compContainerEntry, DirectoryEntry dzAppEntry, DirectoryEntry trustee)
        {
            AccessRight right1 = GetRemoveCompZonesCompRolesForComputersContainer();
            AccessRight right2 = GetRemoveCompZonesCompRolesForDzApplication();

            return AuthzManager.BuildQuery(conn, trustee, compContainerEntry, right1).IsAllowed() &&
                AuthzManager.BuildQuery(conn, trustee, dzAppEntry, right2).IsAllowed();
        }

        /// <summary>
        /// Cached-instance counterpart of the token-group removal check, with the same two entries
        /// in the same order.
        /// </summary>
        public bool RemoveCompZonesCompRolesRight(DirectoryEntry compContainerEntry, DirectoryEntry dzAppEntry, SecurityIdentifier trustee)
        {
            AccessRight right1 = GetRemoveCompZonesCompRolesForComputersContainer();
            AccessRight right2 = GetRemoveCompZonesCompRolesForDzApplication();

            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed() &&
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzAppEntry, right2).IsAllowed();
        }

        /// <summary>
        /// Two effective steps. sids ends as the return of the second IntersectSource call, whether
        /// or not the application query ran.
        /// </summary>
        public bool RemoveCompZonesCompRolesRightEffective(DirectoryEntry compContainerEntry, DirectoryEntry dzAppEntry, DirectoryEntry trustee,
            out SecurityIdentifier[] sids)
        {
            sids = null;

            AccessRight right1 = GetRemoveCompZonesCompRolesForComputersContainer();
            AccessRight right2 = GetRemoveCompZonesCompRolesForDzApplication();
            SecurityIdentifier[] sourceArray;

            // The first query's allowed flag and SIDs seed the chain. IntersectSource gets null as
            // the running set here because sids was just cleared.
            bool result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);
            result = result && AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzAppEntry, right2).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);

            return result;
        }
        #endregion

        #region Add Profiles To Computers Container Permission Check
        /// <summary>
        /// Rights for adding profiles, all on container objects at Base and OneLevel: read,
        /// creating serviceConnectionPoint children, and writing description.
        /// </summary>
        private static AccessRight GetAddProfilesToComputersForComputersContainer()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead, string.Empty, "container", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.CreateChild("serviceConnectionPoint", "container", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.WriteProperty("description", "container", (QueryScope.Base | QueryScope.OneLevel))).Right;
            return right;
        }

        /// <summary>
        /// Single-entry check: the result is exactly the IsAllowed of one query on the computers
        /// container over conn.
        /// </summary>
        public static bool AddProfilesToComputersRightByTokenGroup(Connection conn, DirectoryEntry compContainerEntry, DirectoryEntry trustee)
        {
            AccessRight right1 = GetAddProfilesToComputersForComputersContainer();
            return AuthzManager.BuildQuery(conn, trustee, compContainerEntry, right1).IsAllowed();
        }

        /// <summary>
        /// Same single query as the token-group version, resolved through m_accessCheckCache for a
        /// SecurityIdentifier.
        /// </summary>
        public bool AddProfilesToComputersRight(DirectoryEntry compContainerEntry, SecurityIdentifier trustee)
        {
            AccessRight right1 = GetAddProfilesToComputersForComputersContainer();
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed();
        }

        /// <summary>
        /// With one step, sids is whatever IntersectSource returns for null, this query's result
        /// and its SIDs.
        /// </summary>
        public bool AddProfilesToComputersRightEffective(DirectoryEntry compContainerEntry, DirectoryEntry trustee,
            out SecurityIdentifier[] sids)
        {
            sids = null;

            AccessRight right1 = GetAddProfilesToComputersForComputersContainer();
            SecurityIdentifier[] sourceArray;

            bool result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);

            return result;
        }
        #endregion

        #region Remove Profiles From Computers Container Permission Check
        /// <summary>
        /// Same as the add-profile rights, except that DeleteChild of serviceConnectionPoint
        /// replaces CreateChild. Writing description on container objects is still required.
        /// </summary>
        private static AccessRight GetRemoveProfilesFromComputersForComputersContainer()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead, string.Empty, "container", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.DeleteChild("serviceConnectionPoint", "container", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.WriteProperty("description", "container", (QueryScope.Base | QueryScope.OneLevel))).Right;
            return right;
        }

        /// <summary>
        /// Single query over conn on the computers container; a denial on any listed entry makes it
        /// false.
        /// </summary>
        public static bool RemoveProfilesFromComputersRightByTokenGroup(Connection conn, DirectoryEntry compContainerEntry, DirectoryEntry trustee)
        {
            AccessRight right1 = GetRemoveProfilesFromComputersForComputersContainer();
            return AuthzManager.BuildQuery(conn, trustee, compContainerEntry, right1).IsAllowed();
        }

        /// <summary>
        /// Cached counterpart of the token-group check for removing profiles.
        /// </summary>
        public bool RemoveProfilesFromComputersRight(DirectoryEntry compContainerEntry, SecurityIdentifier trustee)
        {
            AccessRight right1 = GetRemoveProfilesFromComputersForComputersContainer();
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed();
        }

        /// <summary>
        /// One effective step; sids comes from a single IntersectSource call seeded with null.
        /// </summary>
        public bool RemoveProfilesFromComputersRightEffective(DirectoryEntry compContainerEntry, DirectoryEntry trustee,
            out SecurityIdentifier[] sids)
        {
            sids = null;

            AccessRight right1 = GetRemoveProfilesFromComputersForComputersContainer();
            SecurityIdentifier[] sourceArray;

            bool result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);

            return result;
        }
        #endregion

        #region Modify Profiles In Computers Container Permission Check
        /// <summary>
        /// Eleven entries: read, and writes of rdn, cn and keywords, on serviceConnectionPoint
        /// objects; six attribute writes on posixAccount objects, all at OneLevel only; and
        /// description on container objects at Base and OneLevel. Holding every posixAccount write
        /// but lacking gecos, for example, still makes the whole check fail.
        /// </summary>
        private static AccessRight GetModifyProfilesInComputersForComputersContainer()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead, string.Empty, "serviceConnectionPoint", QueryScope.OneLevel),
                AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel),
                AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel),
                AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel),
                AccessRight.WriteProperty("uid", "posixAccount", QueryScope.OneLevel),
                AccessRight.WriteProperty("uidNumber", "posixAccount", QueryScope.OneLevel),
                AccessRight.WriteProperty("gidNumber", "posixAccount", QueryScope.OneLevel),
                AccessRight.WriteProperty("loginShell", "posixAccount", QueryScope.OneLevel),
                AccessRight.WriteProperty("unixHomeDirectory", "posixAccount", QueryScope.OneLevel),
                AccessRight.WriteProperty("gecos", "posixAccount", QueryScope.OneLevel),
                AccessRight.WriteProperty("description", "container", (QueryScope.Base | QueryScope.OneLevel))).Right;
            return right;
        }

        /// <summary>
        /// Only the computers container entry is queried. The OneLevel entries in the right make
        /// the query cover its direct child objects.
        /// </summary>
        public static bool ModifyProfilesInComputersRightByTokenGroup(Connection conn, DirectoryEntry compContainerEntry, DirectoryEntry trustee)
        {
            AccessRight right1 = GetModifyProfilesInComputersForComputersContainer();
            return AuthzManager.BuildQuery(conn, trustee, compContainerEntry, right1).IsAllowed();
        }

        /// <summary>
        /// Cached counterpart using m_accessCheckCache and a SecurityIdentifier trustee.
        /// </summary>
        public bool ModifyProfilesInComputersRight(DirectoryEntry compContainerEntry, SecurityIdentifier trustee)
        {
            AccessRight right1 = GetModifyProfilesInComputersForComputersContainer();
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed();
        }

        /// <summary>
        /// Single effective step. The rights are the same eleven entries checked by the two
        /// variants above.
        /// </summary>
        public bool ModifyProfilesInComputersRightEffective(DirectoryEntry compContainerEntry, DirectoryEntry trustee,
            out SecurityIdentifier[] sids)
        {
            sids = null;

            AccessRight right1 = GetModifyProfilesInComputersForComputersContainer();
            SecurityIdentifier[] sourceArray;

            bool result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);

            return result;
        }
        #endregion

        #region Manage Assignments In Zone CompZones/CompRoles Container Permission Check
        /// <summary>
        /// Store-entry rights for managing assignments: read and a write of msDS-AzApplicationData
        /// on the store itself; creating container children on msDS-AzScope objects; creating and
        /// deleting msDS-AzRole children; and read plus writes of msDS-AzApplicationData,
        /// msDS-TasksForAzRole, msDS-MembersForAzRole and displayName on msDS-AzRole objects, those
        /// at Base and OneLevel.
        /// </summary>
        private static AccessRight GetManageAssignmentsInZoneCompZonesCompRolesForDzStore()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.GenericRead(QueryScope.Base),
                AccessRight.WriteProperty("msDS-AzApplicationData", QueryScope.Base),
                AccessRight.CreateChild("container", "msDS-AzScope", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.CreateChild("msDS-AzRole", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.DeleteChild("msDS-AzRole", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead, string.Empty, "msDS-AzRole", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzRole", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.WriteProperty("msDS-TasksForAzRole", "msDS-AzRole", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.WriteProperty("msDS-MembersForAzRole", "msDS-AzRole", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.WriteProperty("displayName", "msDS-AzRole", (QueryScope.Base | QueryScope.OneLevel))).Right;
            return right;
        }

        /// <summary>
        /// Assignment management is checked on the store entry alone. No computers container or
        /// application entry takes part.
        /// </summary>
        public static bool ManageAssignmentsInZoneCompZonesCompRolesByTokenGroup(Connection conn, DirectoryEntry dzStoreEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetManageAssignmentsInZoneCompZonesCompRolesForDzStore();
            return AuthzManager.BuildQuery(conn, trustee, dzStoreEntry, right).IsAllowed();
        }

        /// <summary>
        /// Cached counterpart of the token-group assignment check.
        /// </summary>
        public bool ManageAssignmentsInZoneCompZonesCompRolesRight(DirectoryEntry dzStoreEntry, SecurityIdentifier trustee)
        {
            AccessRight right = GetManageAssignmentsInZoneCompZonesCompRolesForDzStore();
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzStoreEntry, right).IsAllowed();
        }

        /// <summary>
        /// One effective step on the store; sids is taken from IntersectSource seeded with null.
        /// </summary>
        public bool ManageAssignmentsInZoneCompZonesCompRolesRightEffective(DirectoryEntry dzStoreEntry, DirectoryEntry trustee,
            out SecurityIdentifier[] sids)
        {
            sids = null;

            AccessRight right = GetManageAssignmentsInZoneCompZonesCompRolesForDzStore();
            SecurityIdentifier[] sourceArray;

            bool result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzStoreEntry, right).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);

            return result;
        }
        #endregion

        #region DelegateMachineOverridePermissions
        /// <summary>
        /// Read and WriteDacl on container objects at Base and OneLevel, covering the computers
        /// container entry and its direct container children.
        /// </summary>
        private static AccessRight GetDelegateMachineOverridePermissionsForComputersContainer()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead, string.Empty, "container", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.WriteDacl, string.Empty, "container", (QueryScope.Base | QueryScope.OneLevel))).Right;
            return right;
        }

        /// <summary>
        /// Of the three builders for this task, only this one uses Base scope alone, so nothing is
        /// required of the store's children.
        /// </summary>
        private static AccessRight GetDelegateMachineOverridePermissionsForDzStore()
        {
            // The store check uses QueryScope.Base with an empty class name, so WriteDacl is
            // required on the store object itself and not on any child class.
            AccessRight right = AccessQuery.Get(
                AccessRight.GenericRead(QueryScope.Base),
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.WriteDacl, string.Empty, string.Empty, QueryScope.Base)).Right;
            return right;
        }

        /// <summary>
        /// Builds the same entries as the computers-container builder. The two checks differ only
        /// in the DirectoryEntry they run against, and each builder can be changed without
        /// affecting the other.
        /// </summary>
        private static AccessRight GetDelegateMachineOverridePermissionsForDzApplication()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead, string.Empty, "container", (QueryScope.Base | QueryScope.OneLevel)),
                AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.WriteDacl, string.Empty, "container", (QueryScope.Base | QueryScope.OneLevel))).Right;
            return right;
        }

        /// <summary>
        /// Three &amp;&amp; checks over conn: computers container, then store, then application.
        /// Any denial returns false without building the later queries.
        /// </summary>
        public static bool DelegateMachineOverridePermissionsByTokenGroup(Connection conn, DirectoryEntry compContainerEntry, DirectoryEntry dzStoreEntry, DirectoryEntry dzAppEntry, DirectoryEntry trustee)
        {
            AccessRight right1 = GetDelegateMachineOverridePermissionsForComputersContainer();
            AccessRight right2 = GetDelegateMachineOverridePermissionsForDzStore();
            AccessRight right3 = GetDelegateMachineOverridePermissionsForDzApplication();

            return AuthzManager.BuildQuery(conn, trustee, compContainerEntry, right1).IsAllowed() &&
                AuthzManager.BuildQuery(conn, trustee, dzStoreEntry, right2).IsAllowed() &&
                AuthzManager.BuildQuery(conn, trustee, dzAppEntry, right3).IsAllowed();
        }

        /// <summary>
        /// Cached counterpart with the same order and short-circuit behaviour as the token-group
        /// variant.
        /// </summary>
        public bool DelegateMachineOverridePermissionsRight(DirectoryEntry compContainerEntry, DirectoryEntry dzStoreEntry, DirectoryEntry dzAppEntry, SecurityIdentifier trustee)
        {
            AccessRight right1 = GetDelegateMachineOverridePermissionsForComputersContainer();
            AccessRight right2 = GetDelegateMachineOverridePermissionsForDzStore();
            AccessRight right3 = GetDelegateMachineOverridePermissionsForDzApplication();

            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed() &&
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzStoreEntry, right2).IsAllowed() &&
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzAppEntry, right3).IsAllowed();
        }

        /// <summary>
        /// Effective chain over the same three entries. Each step's SIDs go through IntersectSource
        /// with the running result.
        /// </summary>
        public bool DelegateMachineOverridePermissionsRightEffective(DirectoryEntry compContainerEntry, DirectoryEntry dzStoreEntry, DirectoryEntry dzAppEntry, DirectoryEntry trustee,
            out SecurityIdentifier[] sids)
        {
            sids = null;

            AccessRight right1 = GetDelegateMachineOverridePermissionsForComputersContainer();
            AccessRight right2 = GetDelegateMachineOverridePermissionsForDzStore();
            AccessRight right3 = GetDelegateMachineOverridePermissionsForDzApplication();
            SecurityIdentifier[] sourceArray;

            bool result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, compContainerEntry, right1).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);
            // Skipped once the container step is denied, and sourceArray then keeps the container
            // step's array for the next IntersectSource call.
            result = result && AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzStoreEntry, right2).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);
            result = result && AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzAppEntry, right3).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);

            return result;
        }
        #endregion
        #region Create /Rename /read  NIS Map Container Permission Check
        /// <summary>
        /// NIS map container rights: read on the entry and the right, held on the entry itself, to
        /// create container-class children.
        /// </summary>
        private static AccessRight GetCreateNismapForNismapContainer()
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.GenericRead(QueryScope.Base),
                AccessRight.CreateChild("container", QueryScope.Base)).Right;
            return right;
        }

        /// <summary>
        /// To delegate permissions to create 'NIS map' this method is used.
        /// </summary>
        public static bool CreateNismapByTokenGroup(Connection conn, DirectoryEntry nismapEntry, DirectoryEntry trustee)
        {
            // Queries over conn without the instance cache, so the static method can be called
            // from anywhere.
            AccessRight right = GetCreateNismapForNismapContainer();
            return AuthzManager.BuildQuery(conn, trustee, nismapEntry, right).IsAllowed();
        }

        /// <summary>
        /// Cached variant of the NIS map create check, for a SecurityIdentifier trustee.
        /// </summary>
        public bool CreateNismapRight(DirectoryEntry nismapEntry, SecurityIdentifier trustee)
        {
            AccessRight right = GetCreateNismapForNismapContainer();
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapEntry, right).IsAllowed();
        }

        /// <summary>
        /// Single effective query on the NIS map entry. The allowed flag is returned and the SIDs
        /// pass through IntersectSource seeded with null.
        /// </summary>
        public bool CreateNismapRightEffective(DirectoryEntry nismapEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            sids = null;

            AccessRight right = GetCreateNismapForNismapContainer();
            SecurityIdentifier[] sourceArray;

            bool result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapEntry, right).IsAllowed(out sourceArray);
            sids = IntersectSource(result, sids, sourceArray);

            return result;
        }
        #endregion
    }
}
