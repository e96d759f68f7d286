using System;
using Zalmevik;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;
using System.Security.Principal;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using System.IO;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The accesscheck wrapper to get the effective or actual permissions for objects in Active Directory.
    /// </summary>
    public partial class DelegationQuery
    {
        /// <summary>
        /// Gets the Remove-ADGroup right for the domain object.
        /// The required right is on group object.
        /// </summary>
        /// <param name="groupsEntry">The group object.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveGroupRight(DirectoryEntry groupsEntry, SecurityIdentifier trustee, Domain resourceDomain, bool isLocalGroup = false)
        {
            // Every right here is scoped to QueryScope.OneLevel, so it is checked against the
            // objects below groupsEntry rather than against groupsEntry itself.
            AccessRight getPropertyRight = AccessRight.GenericRead(QueryScope.OneLevel);
            // removeChildRight is checked on groupsEntry and removeObjectRight against the
            // Service-Connection-Point class in resourceDomain, so either grant can satisfy the
            // delete step.
            AccessRight removeChildRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight removeObjectRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);

            // for local group only
            AccessRight writeDescPropertyRight = AccessRight.WriteProperty("description", QueryScope.OneLevel);

            // check if trustee has recursive right on child objects and read permission to container
            bool getPropertyResult =
                AuthzManager.BuildQuery(
                    m_accessCheckCache,
                    trustee,
                    groupsEntry,
                    new[] { getPropertyRight }).IsAllowed() ||
                AuthzManager.BuildQuery(
                    m_accessCheckCache,
                    trustee,
                    "Service-Connection-Point",
                    m_session,
                    resourceDomain,
                    new[] { getPropertyRight }).IsAllowed();

            // check if the trustee has right to delete child object
            bool getPropertyObjResult =
                getPropertyResult &&
                (AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     groupsEntry,
                     new[] { removeChildRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { removeObjectRight }).IsAllowed());

            // Without isLocalGroup, the result is just the read-and-delete outcome; the
            // description write is never queried.
            bool writeResult = getPropertyObjResult;

            // since this check is for local group right checking only, only checking required right on local group container if getPropertyResult and getPropertyObjResult are both true
            if (isLocalGroup)
            {
                // The && keeps a local group from passing on the description write alone; both
                // earlier steps must already hold before either description query runs.
                writeResult = getPropertyObjResult &&
                    (AuthzManager.BuildQuery(
                         m_accessCheckCache,
                         trustee,
                         groupsEntry,
                         new[] { writeDescPropertyRight }).IsAllowed() ||
                     AuthzManager.BuildQuery(
                         m_accessCheckCache,
                         trustee,
                         "Service-Connection-Point",
                         m_session,
                         resourceDomain,
                         new[] { writeDescPropertyRight }).IsAllowed());
            }

            // Each step accepts a grant on either groupsEntry or the Service-Connection-Point
            // class in resourceDomain, so the trustee may hold read on one and delete on the other
            // and still pass.
            return writeResult;
        }

        /// <summary>
        /// Gets the Remove-ADGroup right for the domain object.
        /// The required right is on group object.
        /// </summary>
        /// <param name="groupsEntry">The group object.</param>
        /// <param name="trustee">The directory object (user/computer/group)</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveGroupEffectiveRight(DirectoryEntry groupsEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids, bool isLocalGroup = false)
        {
            // sids is folded step by step below, starting from null, so callers get null whenever
            // no step ran or none was folded in.
            sids = null;
            // These two hold the granting identities from the entry query and the class query of
            // the current step; they are reused by every later step.
            SecurityIdentifier[] sidsForGetProperty = null;
            SecurityIdentifier[] sidsForGetPropertyObj = null;

            // The rights match RemoveGroupRight, so the effective and the SID-based checks ask the
            // same questions and should agree for the same trustee.
            AccessRight getPropertyRight = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight removeChildRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight removeObjectRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);

            // for local group only
            AccessRight writeDescPropertyRight = AccessRight.WriteProperty("description", QueryScope.OneLevel);

            // check if trustee has recursive right on child objects and read permission to container
            bool getPropertyResult =
                AuthzManager.BuildEffectiveQuery(
                    m_accessCheckCache,
                    trustee,
                    groupsEntry,
                    new[] { getPropertyRight }).IsAllowed(out sidsForGetProperty) ||
                AuthzManager.BuildEffectiveQuery(
                m_accessCheckCache,
                trustee,
                "Service-Connection-Point",
                m_session,
                resourceDomain,
                new[] { getPropertyRight }).IsAllowed(out sidsForGetPropertyObj);

            // Because of ||, the class query only runs when the entry query is denied. When the
            // entry grants read, sidsForGetPropertyObj stays null from its declaration and only
            // the entry identities are combined.
            sidsForGetProperty = UnionSource(getPropertyResult, sidsForGetProperty, sidsForGetPropertyObj);
            // getPropertyResult is passed along so the fold can tell a granted step from a denied
            // one; the sids returned depend on that flag as well as on the arrays.
            sids = IntersectSource(getPropertyResult, sids, sidsForGetProperty);
            sidsForGetPropertyObj = null;

            // check if trustee has required right
            bool getPropertyObjResult = getPropertyResult &&
                (AuthzManager.BuildEffectiveQuery(
                     m_accessCheckCache,
                     trustee,
                     groupsEntry,
                     new[] { removeChildRight }).IsAllowed(out sidsForGetProperty) ||
                 AuthzManager.BuildEffectiveQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { removeObjectRight }).IsAllowed(out sidsForGetPropertyObj));

            // If getPropertyResult is false, && skips both delete queries, so neither out variable
            // is written here and both keep the values from the read step.
            sidsForGetProperty = UnionSource(getPropertyObjResult, sidsForGetProperty, sidsForGetPropertyObj);
            // This second fold runs for every call, so sids reflects both the read and the delete
            // step whenever the trustee got this far.
            sids = IntersectSource(getPropertyObjResult, sids, sidsForGetProperty);

            // Outside a local group, the method returns the read-and-delete outcome and sids stays
            // as folded above.
            bool writeDescPropResult = getPropertyObjResult;

            // Only for a local group is the description write added as a third required step, as
            // in RemoveGroupRight.
            if (isLocalGroup)
            {
                // These two queries collect the description identities into the same arrays,
                // which the fold below combines.
                sidsForGetPropertyObj = null;
                writeDescPropResult = getPropertyObjResult &&
                         (AuthzManager.BuildEffectiveQuery(
                              m_accessCheckCache,
                              trustee,
                              groupsEntry,
                              new[] { writeDescPropertyRight }).IsAllowed(out sidsForGetProperty) ||
                          AuthzManager.BuildEffectiveQuery(
                              m_accessCheckCache,
                              trustee,
                              "Service-Connection-Point",
                              m_session,
                              resourceDomain,
                              new[] { writeDescPropertyRight }).IsAllowed(out sidsForGetPropertyObj));

                // The fold still runs with the new result flag, so a denied description write is
                // reflected in the call.
                sidsForGetProperty = UnionSource(writeDescPropResult, sidsForGetProperty, sidsForGetPropertyObj);
                sids = IntersectSource(writeDescPropResult, sids, sidsForGetProperty);
            }

            // The return value and sids come from the same chain of steps; a false here means at
            // least one step was denied.
            return writeDescPropResult;
        }


        /// <summary>
        /// Gets the Remove-ADComputer right for the domain object for by token groups.
        /// </summary>
        private static AccessRight GetRemoveComputerRightForComputersContainer()
        {
            // The read and delete parts are merged into one AccessRight, so a single query must
            // grant both together on the same object.
            AccessRight removeChildRight = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight removeObjectRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);
            // AccessQuery.Get combines the listed rights; the token-group methods below depend on
            // this one combined right instead of two separate queries.
            return AccessQuery.Get(new[] { removeChildRight, removeObjectRight }).Right;
        }

        /// <summary>
        /// Gets the Remove-ADComputer right for the computer based on the computer container.
        /// The required right is delete-child descendants. Only applies to "Computers" container.
        /// </summary>
        /// <param name="computersEntry">The computers container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public static bool RemoveComputerRightByTokenGroup(Connection conn, DirectoryEntry computersEntry, DirectoryEntry trustee)
        {
            // Unlike RemoveComputerRight, this goes through the given Connection rather than
            // m_accessCheckCache, and it never falls back to the Service-Connection-Point class in
            // a resource domain.
            AccessRight removeChildRight = GetRemoveComputerRightForComputersContainer();
            // Static, so it needs no instance state; the caller supplies the connection and the
            // trustee entry.
            return AuthzManager.BuildQuery(conn, trustee, computersEntry, new[] { removeChildRight }).IsAllowed();
        }

        /// <summary>
        /// wrapper
        /// Gets the Remove-ADComputer right for the computer based on the computer container.
        /// The required right is delete-child descendants. Only applies to "Computers" container.
        /// </summary>
        /// <param name="computersEntry">The computers container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <param name="resourceDomain">The domain of the object which has ACE stored</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveComputerRight(DirectoryEntry computersEntry, SecurityIdentifier trustee, Domain resourceDomain)
        {
            // remove computer requires both the delete and read properties access.
            AccessRight getPropertyRight = AccessRight.GenericRead(QueryScope.OneLevel);
            // This right is checked on computersEntry and the one below on the
            // Service-Connection-Point class, so either location can grant the delete step.
            AccessRight removeObjectRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight removeChildRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);

            // Read is evaluated first; if neither location grants it, && skips all delete queries.
            // Example: read on the class plus delete on computersEntry returns true.
            return
                (AuthzManager.BuildQuery(
                    m_accessCheckCache,
                    trustee,
                    computersEntry,
                    new[] { getPropertyRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { getPropertyRight }).IsAllowed()) &&
                (AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     computersEntry,
                     new[] { removeObjectRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { removeChildRight }).IsAllowed());
        }

        /// <summary>
        /// Gets the Remove-ADComputer right for the computer based on the computer container.
        /// The required right is delete-child descendants. Only applies to "Computers" container.
        /// </summary>
        /// <param name="computersEntry">The computers container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveComputerEffectiveRight(DirectoryEntry computersEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids)
        {
            // sids is only written by the folds below, so it starts null, as in
            // RemoveGroupEffectiveRight.
            sids = null;
            // These names say child and object, but in this method they hold the entry query and
            // the class query identities of each step.
            SecurityIdentifier[] sidsForRemoveChild = null;
            SecurityIdentifier[] sidsForRemoveObject = null;

            // remove computer requires both the delete and read properties access.
            AccessRight getPropertyRight = AccessRight.GenericRead(QueryScope.OneLevel);
            // Same pair of rights as RemoveComputerRight, so both forms check the same thing for
            // the same trustee.
            AccessRight removeObjectRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight removeChildRight = AccessRight.DeleteChild("serviceConnectionPoint", QueryScope.OneLevel);

            // || short-circuits: when computersEntry grants read, the class query is skipped and
            // sidsForRemoveObject stays null.
            bool getPropertyResult =
                AuthzManager.BuildEffectiveQuery(
                    m_accessCheckCache,
                    trustee,
                    computersEntry,
                    new[] { getPropertyRight }).IsAllowed(out sidsForRemoveChild) ||
                AuthzManager.BuildEffectiveQuery(
                    m_accessCheckCache,
                    trustee,
                    "Service-Connection-Point",
                    m_session,
                    resourceDomain,
                    new[] { getPropertyRight }).IsAllowed(out sidsForRemoveObject);

            // The entry and class identities for the read step are combined before they are folded
            // into sids.
            sidsForRemoveChild = UnionSource(getPropertyResult, sidsForRemoveChild, sidsForRemoveObject);
            // The first fold starts from the null sids set above.
            sids = IntersectSource(getPropertyResult, sids, sidsForRemoveChild);
            sidsForRemoveObject = null;

            // When the read step fails, && skips both delete queries and the out variables keep
            // their read-step values.
            bool getPropertyObjResult = getPropertyResult &&
                (AuthzManager.BuildEffectiveQuery(
                     m_accessCheckCache,
                     trustee,
                     computersEntry,
                     new[] { removeObjectRight }).IsAllowed(out sidsForRemoveChild) ||
                 AuthzManager.BuildEffectiveQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { removeChildRight }).IsAllowed(out sidsForRemoveObject));            
            // The delete-step identities are combined, then folded with the read-step result
            // already in sids.
            sidsForRemoveChild = UnionSource(getPropertyObjResult, sidsForRemoveChild, sidsForRemoveObject);
            sids = IntersectSource(getPropertyObjResult, sids, sidsForRemoveChild);

            // As with groups, the result needs read and delete each granted at one of the two
            // locations.
            return getPropertyObjResult;
        }

        /// <summary>
        /// Gets the Remove-CloudComputer right for the domain object.
        /// </summary>
        private static AccessRight GetRemoveComputerZoneRightForCompZoneScope()
        {
            // Read and delete are combined into one right, so the same object must grant both at
            // once.
            AccessRight readPropActionRight = AccessRight.GenericRead(QueryScope.OneLevel);
            // The Delete and DeleteTree flags are OR'd into one custom action on child objects;
            // the two empty strings are passed to DoCustomActionOnClass as they stand.
            AccessRight removeActionRight = AccessRight.DoCustomActionOnClass(
                ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree,
                string.Empty,
                string.Empty,
                QueryScope.OneLevel);
            // The combined right is built again on each call, so the token-group, SID-based and
            // effective forms always ask for the same bits.
            return AccessQuery.Get(new[] { readPropActionRight, removeActionRight }).Right;
        }

        /// <summary>
        /// Gets the Remove-CloudComputer right for the computer zone based on the zone container.
        /// The required right is do extended controls {Delete tree, Delete}
        /// Only applies to "RedirectedZones" container.
        /// </summary>
        /// <param name="computersEntry">The computers container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public static bool RemoveComputerZoneRightByTokenGroup(Connection conn, DirectoryEntry computersEntry, DirectoryEntry trustee)
        {
            // Goes through the supplied Connection, not the instance cache, and checks only
            // computersEntry with no class fallback.
            AccessRight removeZoneRight = GetRemoveComputerZoneRightForCompZoneScope();
            return AuthzManager.BuildQuery(conn, trustee, computersEntry, new[] { removeZoneRight }).IsAllowed();
        }

        /// <summary>
        /// wrapper
        /// Gets the Remove-CloudComputer right for the computer zone.
        /// The required right is do extended controls {Delete tree, Delete}.
        /// </summary>
        /// <param name="resource">The object to check.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveComputerZoneRight(DirectoryEntry resource, SecurityIdentifier trustee)
        {
            // A single query on resource; there is no Service-Connection-Point fallback here,
            // unlike the group and computer checks.
            AccessRight removeZoneRight = GetRemoveComputerZoneRightForCompZoneScope();
            return
                AuthzManager.BuildQuery(
                    m_accessCheckCache,
                    trustee,
                    resource,
                    new[] { removeZoneRight }).IsAllowed();
        }

        /// <summary>
        /// Gets the Remove-CloudComputer right for the computer zone.
        /// The required right is do extended controls {Delete tree, Delete}.
        /// </summary>
        /// <param name="resource">The object to check.</param>
        /// <param name="trustee">The trustee object.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveComputerZoneEffectiveRight(DirectoryEntry resource, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            // sids comes straight from the one effective query with no union or intersect step,
            // since only one right is checked.
            AccessRight removeZoneRight = GetRemoveComputerZoneRightForCompZoneScope();
            return
                AuthzManager.BuildEffectiveQuery(
                    m_accessCheckCache,
                    trustee,
                    resource,
                    new[] { removeZoneRight }).IsAllowed(out sids);
        }

        /// <summary>
        /// Gets the Remove-CloudComputer right for the domain object.
        /// </summary>
        private static AccessRight GetRemoveWindowsComputerRight()
        {
            // The variable name says zone, but it holds the read part of the Windows computer
            // right.
            AccessRight removeZoneRight = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight deleteObjectRight = AccessRight.DoCustomActionOnClass(
                ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree,
                string.Empty,
                string.Empty,
                QueryScope.OneLevel);
            // Built from the same parts as the zone rights, so a trustee who passes one of these
            // combined checks on an object asks for the same bits on the others.
            return AccessQuery.Get(new[] { removeZoneRight, deleteObjectRight }).Right;
        }

        /// <summary>
        /// Gets the Remove-CloudComputer right for the computer zone based on the zone container.
        /// The required right is do extended controls {Delete tree, Delete}
        /// Only applies to "RedirectedZones" container.
        /// </summary>
        /// <param name="zoneEntry">The zone container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public static bool RemoveWindowsComputerRightByTokenGroup(Connection conn, DirectoryEntry zoneEntry, DirectoryEntry trustee)
        {
            // Checks zoneEntry through the caller's Connection, bypassing m_accessCheckCache.
            AccessRight removeRight = GetRemoveWindowsComputerRight();
            return AuthzManager.BuildQuery(conn, trustee, zoneEntry, new[] { removeRight }).IsAllowed();
        }

        /// <summary>
        /// wrapper
        /// Gets the remove right for the Windows computer.
        /// The required right is do extended controls {Delete tree, Delete}.
        /// </summary>
        /// <param name="resource">The object to check.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveWindowsComputerRight(DirectoryEntry resource, SecurityIdentifier trustee)
        {
            // Single combined query on resource; no resource-domain fallback exists for this
            // right.
            AccessRight removeRight = GetRemoveWindowsComputerRight();
            return
                AuthzManager.BuildQuery(
                    m_accessCheckCache,
                    trustee,
                    resource,
                    new[] { removeRight }).IsAllowed();
        }

        /// <summary>
        /// Gets the remove right for the Windows computer.
        /// The required right is do extended controls {Delete tree, Delete}.
        /// </summary>
        /// <param name="resource">The object to check.</param>
        /// <param name="trustee">The trustee object.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveWindowsComputerEffectiveRight(DirectoryEntry resource, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            // The returned sids are exactly those reported by the single effective query.
            AccessRight removeRight = GetRemoveWindowsComputerRight();
            return
                AuthzManager.BuildEffectiveQuery(
                    m_accessCheckCache,
                    trustee,
                    resource,
                    new[] { removeRight }).IsAllowed(out sids);
        }

        /// <summary>
        /// Gets the remove zone right for the domain object.
        /// </summary>
        private static AccessRight GetRemoveZoneRightForZone()
        {
            // Again the read part, despite the name; the delete part follows.
            AccessRight removeZoneRight = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight deleteObjectRight = AccessRight.DoCustomActionOnClass(
                ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree,
                string.Empty,
                string.Empty,
                QueryScope.OneLevel);
            // Read and Delete with DeleteTree must all be granted together on the children of the
            // checked object.
            return AccessQuery.Get(new[] { removeZoneRight, deleteObjectRight }).Right;
        }

        /// <summary>
        /// Gets the remove zone right based on the zone container.
        /// The required right is do extended controls {Delete tree, Delete}.
        /// </summary>
        /// <param name="zoneEntry">The zone container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public static bool RemoveZoneRightByTokenGroup(Connection conn, DirectoryEntry zoneEntry, DirectoryEntry trustee)
        {
            // Static and cache-free, like the other token-group checks.
            AccessRight removeRight = GetRemoveZoneRightForZone();
            return AuthzManager.BuildQuery(conn, trustee, zoneEntry, new[] { removeRight }).IsAllowed();
        }

        /// <summary>
        /// wrapper
        /// Gets the remove zone right based on the zone container.
        /// The required right is do extended controls {Delete tree, Delete}.
        /// </summary>
        /// <param name="zoneEntry">The zone container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveZoneRight(DirectoryEntry zoneEntry, SecurityIdentifier trustee)
        {
            // Uses the same combined right as the token-group and effective forms, so the three
            // agree on what is required.
            AccessRight removeRight = GetRemoveZoneRightForZone();
            return
                AuthzManager.BuildQuery(
                    m_accessCheckCache,
                    trustee,
                    zoneEntry,
                    new[] { removeRight }).IsAllowed();
        }

        /// <summary>
        /// Gets the remove zone right based on the zone container.
        /// The required right is do extended controls {Delete tree, Delete}.
        /// </summary>
        /// <param name="zoneEntry">The zone container.</param>
        /// <param name="trustee">The trustee object.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool RemoveZoneEffectiveRight(DirectoryEntry zoneEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            // One query, so sids needs no combining.
            AccessRight removeRight = GetRemoveZoneRightForZone();
            return
                AuthzManager.BuildEffectiveQuery(
                    m_accessCheckCache,
                    trustee,
                    zoneEntry,
                    new[] { removeRight }).IsAllowed(out sids);
        }

        /// <summary>
        /// Gets the Join-AD right for the domain object.
        /// The required right is on computer container.
        /// </summary>
        /// <returns>The combined access right.</returns>
        private static AccessRight GetJoinComputerRightForComputersContainer()
        {
            // Read is required alongside create, so a trustee able to create but not read below
            // the container is refused.
            AccessRight getPropertyRight = AccessRight.GenericRead(QueryScope.OneLevel);
            // Creating serviceConnectionPoint children is the join requirement here, scoped to
            // QueryScope.OneLevel.
            AccessRight createChildRight = AccessRight.CreateChild("serviceConnectionPoint", QueryScope.OneLevel);

            // Both parts go into one right, so they must be granted together on the same
            // container.
            return AccessQuery.Get(new[] { getPropertyRight, createChildRight }).Right;
        }

        /// <summary>
        /// Gets the Join-ADComputers right for the computer based on the computer container.
        /// The required right is to create serviceConnectionPoint. Only applies to "Computers" container.
        /// </summary>
        /// <param name="computersEntry">The computers container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public static bool JoinComputerRightByTokenGroup(Connection conn, DirectoryEntry computersEntry, DirectoryEntry trustee)
        {
            // Uses the supplied Connection and checks only computersEntry.
            AccessRight createChildRight = GetJoinComputerRightForComputersContainer();
            return AuthzManager.BuildQuery(conn, trustee, computersEntry, new[] { createChildRight }).IsAllowed();
        }

        /// <summary>
        /// wrapper
        /// Gets the Join-ADComputers right for the computer based on the computer container.
        /// The required right is to create serviceConnectionPoint. Only applies to "Computers" container.
        /// </summary>
        /// <param name="computersEntry">The computers container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool JoinComputerRight(DirectoryEntry computersEntry, SecurityIdentifier trustee)
        {
            // Through m_accessCheckCache, and with no Service-Connection-Point class fallback,
            // unlike the remove checks.
            AccessRight createChildRight = GetJoinComputerRightForComputersContainer();
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, computersEntry, new[] { createChildRight }).IsAllowed();
        }

        /// <summary>
        /// Gets the Join-ADComputers right for the computer based on the computer container.
        /// The required right is to create serviceConnectionPoint. Only applies to "Computers" container.
        /// </summary>
        /// <param name="computersEntry">The computers container.</param>
        /// <param name="trustee">The trustee object.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool JoinComputerEffectiveRight(DirectoryEntry computersEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            // sids is taken directly from the single effective query.
            AccessRight createChildRight = GetJoinComputerRightForComputersContainer();
            return AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, computersEntry, new[] { createChildRight }).IsAllowed(out sids);
        }

        /// <summary>
        /// Gets the Import-Right right for the domain object.
        /// The required right is on service connection point container.
        /// </summary>
        /// <returns>The combined access right.</returns>
        private static AccessRight GetImportRightForScpContainer()
        {
            // Here scope is QueryScope.Base, so the rights apply to the checked object itself,
            // not its children.
            AccessRight getPropertyRight = AccessRight.GenericRead(QueryScope.Base);
            // Each WriteProperty names both the attribute and the serviceConnectionPoint class it
            // applies to.
            AccessRight writeKeywordsPropertyRight = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeCnPropertyRight = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeRdnPropertyRight = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeDispPropertyRight = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeManByPropertyRight = AccessRight.WriteProperty("managedBy", "serviceConnectionPoint", QueryScope.Base);

            // All six rights are merged, so the token-group import check passes only if one object
            // grants read and every listed write together.
            return AccessQuery.Get(new[]
            {
                getPropertyRight,
                writeKeywordsPropertyRight,
                writeCnPropertyRight,
                writeRdnPropertyRight,
                writeDispPropertyRight,
                writeManByPropertyRight
            }).Right;
        }

        /// <summary>
        /// Gets the Import-Right right for the domain object.
        /// The required right is on service connection point container.
        /// </summary>
        /// <param name="scpContainerEntry">The Service Connection Point container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public static bool ImportRightByTokenGroup(Connection conn, DirectoryEntry scpContainerEntry, DirectoryEntry trustee)
        {
            // Uses the Connection given by the caller, and only scpContainerEntry is checked.
            AccessRight importRight = GetImportRightForScpContainer();
            return AuthzManager.BuildQuery(conn, trustee, scpContainerEntry, new[] { importRight }).IsAllowed();
        }

        /// <summary>
        /// Gets the Import-Right right for the domain object.
        /// The required right is on service connection point container.
        /// </summary>
        /// <param name="scpContainerEntry">The Service Connection Point container.</param>
        /// <param name="trustee">The token group SID or the trustee object SID.</param>
        /// <returns>A boolean to indicate if the trustee has the right in the forest</returns>
        public bool ImportRight(DirectoryEntry scpContainerEntry, SecurityIdentifier trustee, Domain resourceDomain)
        {
            // These Object-scope rights are checked on scpContainerEntry itself.
            AccessRight getPropertyRight = AccessRight.GenericRead(QueryScope.Base);
            AccessRight writeRdnPropertyRight = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeCnPropertyRight = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeKeywordsPropertyRight = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeDispPropertyRight = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeManByPropertyRight = AccessRight.WriteProperty("managedBy", "serviceConnectionPoint", QueryScope.Base);

            // The Children-scope copies are only used against the Service-Connection-Point class
            // in resourceDomain, each as the fallback for its Object-scope partner.
            AccessRight writeRdnPropertyRightContainer = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight writeCnPropertyRightContainer = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight writeKeywordsPropertyRightContainer = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight writeDispPropertyRightContainer = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", QueryScope.OneLevel);
            // The same five attributes as in GetImportRightForScpContainer, but here each is
            // checked as a separate step instead of one combined right.
            AccessRight writeManByPropertyRightContainer = AccessRight.WriteProperty("managedBy", "serviceConnectionPoint", QueryScope.OneLevel);

            // check if trustee has recursive right on child objects and read permission to container
            return
                (AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     scpContainerEntry,
                     new[] { getPropertyRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { getPropertyRight }).IsAllowed()) &&
                (AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     scpContainerEntry,
                     new[] { writeRdnPropertyRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { writeRdnPropertyRightContainer }).IsAllowed()) &&
                (AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     scpContainerEntry,
                     new[] { writeCnPropertyRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { writeCnPropertyRightContainer }).IsAllowed()) &&
                (AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     scpContainerEntry,
                     new[] { writeKeywordsPropertyRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { writeKeywordsPropertyRightContainer }).IsAllowed()) &&
                (AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     scpContainerEntry,
                     new[] { writeDispPropertyRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { writeDispPropertyRightContainer }).IsAllowed()) &&
                (AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     scpContainerEntry,
                     new[] { writeManByPropertyRight }).IsAllowed() ||
                 AuthzManager.BuildQuery(
                     m_accessCheckCache,
                     trustee,
                     "Service-Connection-Point",
                     m_session,
                     resourceDomain,
                     new[] { writeManByPropertyRightContainer }).IsAllowed());
        }
    }
}
