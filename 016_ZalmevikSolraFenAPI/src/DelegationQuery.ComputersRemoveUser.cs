/*
 * Answers whether a trustee holds the directory rights to modify computer entries and computer
 * roles, and to remove users or groups. It does this by building AccessRight values and running
 * them through AuthzManager queries. Static ...ByTokenGroup methods merge all needed rights into
 * one AccessRight with AccessQuery.Get and test it once against a single entry over a
 * caller-supplied Connection. Instance methods test each right on its own, and every right must
 * pass. Each right may be granted either on the given entry or through the class-name query that
 * uses m_session and resourceDomain. The ...EffectiveRight variants run the same chain through
 * BuildEffectiveQuery and fold the returned SID arrays step by step with UnionSource and
 * IntersectSource, sharing the instance's m_accessCheckCache.
 */
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    public partial class DelegationQuery
    {
        /// <summary>
        /// Merges read plus writes of keywords, displayName, cn and rdn on serviceConnectionPoint,
        /// all scoped to Base, into one AccessRight via AccessQuery.Get(...).Right. These are the
        /// same five Base rights that ModifyComputerRight tests one by one, listed in a different
        /// order.
        /// </summary>
        private static AccessRight GetModifyComputerRightForComputersContainer()
        {
            return AccessQuery.Get(
                AccessRight.GenericRead(QueryScope.Base),
                AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base),
                AccessRight.WriteProperty("displayName", "serviceConnectionPoint", QueryScope.Base),
                AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base),
                AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base))
                .Right;
        }

        /// <summary>
        /// Check User is able to modify Computer as a member of the Token Group
        /// </summary>
        public static bool ModifyComputerRightByTokenGroup(Connection conn, DirectoryEntry computersEntry, DirectoryEntry trustee)
        {
            // Because the rights are merged, the trustee must hold all five together on
            // computersEntry itself. There is no fallback to the class-name query that the
            // instance overload tries.
            AccessRight modifyComputerRight = GetModifyComputerRightForComputersContainer();
            // Being static, this path has no m_accessCheckCache or m_session and queries through
            // the caller's Connection instead.
            AccessQuery queryModifyComputer = AuthzManager.BuildQuery(conn, trustee, computersEntry, new[] { modifyComputerRight });

            return queryModifyComputer.IsAllowed();
        }

        /// <summary>
        /// Check User is able to modify Computer
        /// </summary>
        public bool ModifyComputerRight(
            DirectoryEntry computersEntry,
            SecurityIdentifier trustee,
            Domain resourceDomain)
        {
            // from domain targetEntry(Computers Container).
            AccessRight readProperty = AccessRight.GenericRead(QueryScope.Base);
            // Each Base-scoped right here is tested against computersEntry and is paired with a
            // OneLevel|Subtree twin built just below.
            AccessRight writeRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeKeywodrs = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeDisplayName = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", QueryScope.Base);

            // from domain controller all scope.
            AccessRight readPropertyCtrl = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            // The Ctrl twins use OneLevel|Subtree scope and go to the BuildQuery overload taking
            // the class name "Service-Connection-Point", m_session and resourceDomain rather than
            // an entry.
            AccessRight writeRdnCtrl = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeCnCtrl = AccessRight.WriteProperty("cn", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeKeywodrsCtrl = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            // In the return below, five pairs are joined by &&, and each pair is an || whose
            // class-name query runs only when the entry query fails. For example, if read passes
            // on computersEntry and rdn fails there but passes through writeRdnCtrl, evaluation
            // moves on to cn. If cn then fails both ways, the result is false and keywords and
            // displayName are never queried.
            AccessRight writeDisplayNameCtrl = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));

            // Check direct delegation, then the controls from domain controller.
            return (AuthzManager.BuildQuery(m_accessCheckCache, trustee, computersEntry, new[] { readProperty }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { readPropertyCtrl }).IsAllowed()) &&
                (AuthzManager.BuildQuery(m_accessCheckCache, trustee, computersEntry, new[] { writeRdn }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { writeRdnCtrl }).IsAllowed()) &&
                (AuthzManager.BuildQuery(m_accessCheckCache, trustee, computersEntry, new[] { writeCn }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { writeCnCtrl }).IsAllowed()) &&
                (AuthzManager.BuildQuery(m_accessCheckCache, trustee, computersEntry, new[] { writeKeywodrs }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { writeKeywodrsCtrl }).IsAllowed()) &&
                (AuthzManager.BuildQuery(m_accessCheckCache, trustee, computersEntry, new[] { writeDisplayName }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { writeDisplayNameCtrl }).IsAllowed());
        }

        /// <summary>
        /// Get the sids who can modify SCP
        /// </summary>
        public bool ModifyComputerEffectiveRight(
            DirectoryEntry computersEntry,
            DirectoryEntry trustee,
            Domain resourceDomain,
            out SecurityIdentifier[] sids)
        {
            // The out parameter is set up front so every path assigns it, and this null is what
            // the first IntersectSource call receives as the running value.
            sids = null;
            SecurityIdentifier[] sidsFromCnt = null;
            // Starts null because the class-name query is skipped whenever the entry query
            // succeeds; UnionSource then receives null for the class side.
            SecurityIdentifier[] sidsFromDC = null;

            // from domain targetEntry(Computers Container). property and control.
            AccessRight readProperty = AccessRight.GenericRead(QueryScope.Base);
            // Base-scoped rights for the entry-side queries on computersEntry.
            AccessRight writeRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight writeCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight keywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            AccessRight displayName = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", QueryScope.Base);

            // from domain controller all scope. property and control.
            AccessRight readPropertyCtrl = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            // OneLevel|Subtree twins for the "Service-Connection-Point" class-name queries.
            AccessRight writeRdnCtrl = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeCnCtrl = AccessRight.WriteProperty("cn", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight keywordsCtrl = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight displayNameCtrl = AccessRight.WriteProperty("displayName", "serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));

            // Check User, then the controls from domain controller.
            bool isReadAllowed = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, computersEntry, new[] { readProperty }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { readPropertyCtrl }).IsAllowed(out sidsFromDC);
            // Every step folds its results the same way. UnionSource receives the step's outcome
            // with the entry-side and class-side arrays, and its result goes with the running sids
            // into IntersectSource, so sids is rebuilt after each of the five rights.
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);
            // Reset so that an array from this step is not handed to the next step's UnionSource
            // when that step's class-side query is skipped by short-circuiting.
            sidsFromDC = null;
            // Once isReadAllowed is false, && skips both queries in every later step. sidsFromCnt
            // then still holds the previous UnionSource result and sidsFromDC is null, and
            // UnionSource and IntersectSource still run, receiving false.
            isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, computersEntry, new[] { writeRdn }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { writeRdnCtrl }).IsAllowed(out sidsFromDC));
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);
            sidsFromDC = null;

            // Same step for the cn write, with the same fold and reset after it.
            isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, computersEntry, new[] { writeCn }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { writeCnCtrl }).IsAllowed(out sidsFromDC));
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);
            sidsFromDC = null;
            // Same step for the keywords write.
            isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, computersEntry, new[] { keywords }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { keywordsCtrl }).IsAllowed(out sidsFromDC));
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);
            sidsFromDC = null;
            // Last step, for displayName; no reset follows because no further query runs.
            isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, computersEntry, new[] { displayName }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { displayNameCtrl }).IsAllowed(out sidsFromDC));
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);

            // The boolean and sids are separate outputs. sids holds whatever the final
            // IntersectSource call returned, including when false is returned.
            return isReadAllowed;
        }

        /// <summary>
        /// Check User is able to modify computer roles as a member of the Token Group
        /// </summary>
        public static bool ModifyComputerRolesRightByTokenGroup(Connection conn, DirectoryEntry dzScopeEntry, DirectoryEntry trustee)
        {
            // Unlike ModifyComputerRolesRight, which scopes its entry-side rights to Base, every
            // merged right here is OneLevel|Subtree on msDS-AzScope.
            AccessRight modifyCompRolesRight = AccessQuery.Get(
                AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
                AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree)),
                AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree)),
                AccessRight.WriteProperty("description", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree)))
                .Right;

            // All four rights must be granted together on dzScopeEntry through conn; no class-name
            // fallback is tried.
            AccessQuery queryModifyCompRoles = AuthzManager.BuildQuery(conn, trustee, dzScopeEntry, new[] { modifyCompRolesRight});

            return queryModifyCompRoles.IsAllowed();
        }

        /// <summary>
        /// Check User is able to modify computer roles
        /// </summary>
        public bool ModifyComputerRolesRight(
            DirectoryEntry dzScopeEntry,
            SecurityIdentifier trustee,
            Domain resourceDomain)
        {
            // from domain targetEntry(AZ Scope Container).
            AccessRight readProperty = AccessRight.GenericRead(QueryScope.Base);
            // Base-scoped rights for the queries on dzScopeEntry itself.
            AccessRight writeMsDsAppData = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", QueryScope.Base);
            AccessRight writeMsDsScopeName = AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", QueryScope.Base);
            AccessRight writeDesc = AccessRight.WriteProperty("description", "msDS-AzScope", QueryScope.Base);

            // from domain controller all scope.
            AccessRight readPropertyCtrl = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            // OneLevel|Subtree twins for the "ms-DS-Az-Scope" class-name queries.
            AccessRight writeMsDsAppDataCtrl = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeMsDsScopeNameCtrl = AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree));
            // The return below has the same shape as in ModifyComputerRight: four && pairs, entry
            // query first and class query only when it fails, stopping at the first pair where
            // both fail.
            AccessRight writeDescCtrl = AccessRight.WriteProperty("description", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree));

            // Check direct delegation, then the controls from domain controller.
            return (AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzScopeEntry, new[] { readProperty }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, new[] { readPropertyCtrl }).IsAllowed()) &&
                (AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzScopeEntry, new[] { writeMsDsAppData }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, new[] { writeMsDsAppDataCtrl }).IsAllowed()) &&
                (AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzScopeEntry, new[] { writeMsDsScopeName }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, new[] { writeMsDsScopeNameCtrl }).IsAllowed()) &&
                (AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzScopeEntry, new[] { writeDesc }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, new[] { writeDescCtrl }).IsAllowed());
        }

        /// <summary>
        /// Get the sids who can modify computer roles
        /// </summary>
        public bool ModifyComputerRolesEffectiveRight(
            DirectoryEntry dzScopeEntry,
            DirectoryEntry trustee,
            Domain resourceDomain,
            out SecurityIdentifier[] sids)
        {
            // Assigned up front so the out parameter is set on every path; this null is the
            // starting value given to the first IntersectSource.
            sids = null;
            // Declared without an initializer. The first query's out argument sits in the left
            // operand of ||, which always runs, so it is definitely assigned before UnionSource
            // reads it.
            SecurityIdentifier[] sidsFromCnt;
            // Starts null because the class-name query only runs when the entry query fails.
            SecurityIdentifier[] sidsFromDC = null;
            // from domain targetEntry(AZ Scope Container). property and Control.
            AccessRight readProperty = AccessRight.GenericRead(QueryScope.Base);
            AccessRight writeMsDsAppData = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", QueryScope.Base);
            AccessRight writeMsDsScopeName = AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", QueryScope.Base);
            AccessRight writeDescription = AccessRight.WriteProperty("description", "msDS-AzScope", QueryScope.Base);

            // from domain controller all scope. property and control.
            AccessRight readPropertyCtrl = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            // OneLevel|Subtree twins, each paired with the Base right of the same attribute in the
            // steps below.
            AccessRight writeMsDsAppDataCtrl = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeMsDsScopeNameCtrl = AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight writeDescriptionCtrl = AccessRight.WriteProperty("description", "msDS-AzScope", (QueryScope.OneLevel | QueryScope.Subtree));

            // Check User, then the controls from domain controller.
            bool isReadAllowed = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzScopeEntry, new[] { readProperty }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, new[] { readPropertyCtrl }).IsAllowed(out sidsFromDC);
            // UnionSource combines this step's two arrays with its outcome, and IntersectSource
            // then merges that result into the running sids.
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);
            // Cleared so a skipped class-side query in the next step leaves null here rather than
            // this step's array.
            sidsFromDC = null;

            // When read already failed, && skips both queries. sidsFromCnt keeps the previous
            // UnionSource result, and the fold below runs with false.
            isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzScopeEntry, new[] { writeMsDsAppData }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, new[] { writeMsDsAppDataCtrl }).IsAllowed(out sidsFromDC));
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);
            // Same reset before the scope-name step.
            sidsFromDC = null;

            isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzScopeEntry, new[] { writeMsDsScopeName }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, new[] { writeMsDsScopeNameCtrl }).IsAllowed(out sidsFromDC));
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);
            // Same reset before the description step.
            sidsFromDC = null;

            isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzScopeEntry, new[] { writeDescription }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, new[] { writeDescriptionCtrl }).IsAllowed(out sidsFromDC));
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            // The final fold after description; its result is what the caller receives in sids.
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);

            // True only when read and all three writes passed, each on dzScopeEntry or through the
            // class-name query.
            return isReadAllowed;
        }

        /// <summary>
        /// Merges read and DeleteChild of serviceConnectionPoint, both OneLevel|Subtree. With the
        /// default isLocalUser false, nothing more is required.
        /// </summary>
        private static AccessRight GetRemoveUserRightForUsersContainer(bool isLocalUser = false)
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
                AccessRight.DeleteChild("serviceConnectionPoint",(QueryScope.OneLevel | QueryScope.Subtree))).Right;
            // AccessQuery.Get takes an already merged right here, so for local users the
            // description write, which names no object class, is layered onto the first result.
            right = isLocalUser? AccessQuery.Get(
                right,
                AccessRight.WriteProperty("description", (QueryScope.OneLevel | QueryScope.Subtree))).Right: right;

            return right;
        }

        /// <summary>
        /// Check User is able to create/remove user as a member of the Token Group
        /// </summary>
        public static bool RemoveUserRightByTokenGroup(Connection conn, DirectoryEntry usersEntry, DirectoryEntry trustee, bool isLocalUser = false)
        {
            // isLocalUser decides whether the description write is part of the single merged right
            // tested on usersEntry.
            AccessRight removeUserRight = GetRemoveUserRightForUsersContainer(isLocalUser);
            // One query through conn against usersEntry only; no class-name fallback.
            AccessQuery queryRemoveUser = AuthzManager.BuildQuery(conn, trustee, usersEntry, new[] { removeUserRight });

            return queryRemoveUser.IsAllowed();
        }
        /// <summary>
        /// Check User is able to create/remove user
        /// </summary>
        public bool RemoveUserRight(
            DirectoryEntry usersEntry,
            SecurityIdentifier trustee,
            Domain resourceDomain,
            bool isLocalUser = false)
        {
            // Unlike the computer checks, even the entry-side rights here are OneLevel|Subtree,
            // and this same readProperty is sent to both the entry query and the class-name query.
            AccessRight readProperty = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            // DeleteChild for serviceConnectionPoint children, tested on usersEntry.
            AccessRight deleteChild = AccessRight.DeleteChild("serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));

            // for domain controller.
            AccessRight deleteChildCtrl = AccessRight.DeleteChild("serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));

            // Check direct delegation.
            // From inherit from DC if it is.
            bool isReadAllowed =  (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new[] { readProperty }).IsAllowed() ||
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { readProperty }).IsAllowed());
            // Reached only when read passed one way or the other; otherwise && skips both
            // delete-child queries and false carries through.
            isReadAllowed = isReadAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new[] { deleteChild }).IsAllowed() ||
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { deleteChildCtrl }).IsAllowed());

            // For local users a third condition is added: description must be writable on
            // usersEntry or through the class-name query. With isLocalUser false, read and
            // delete-child alone decide the result.
            if (isLocalUser)
            {
                // A description write with no object class, OneLevel|Subtree, used for both the
                // entry and class-name queries.
                AccessRight editDescription = AccessRight.WriteProperty("description", (QueryScope.OneLevel | QueryScope.Subtree));

                isReadAllowed = isReadAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, new[] { editDescription }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { editDescription }).IsAllowed());
            }

            // A single false stops later checks; the result is true only if every required pair
            // had one passing side.
            return isReadAllowed;
        }

        /// <summary>
        /// Get the sid who can remove user
        /// </summary>
        public bool RemoveUserEffectiveRight(
            DirectoryEntry usersEntry,
            DirectoryEntry trustee,
            Domain resourceDomain,
            out SecurityIdentifier[] sids,
            bool isLocalUser = false)
        {
            // Assigned first so the out parameter is set on every path; this null is the starting
            // value for the first IntersectSource.
            sids = null;
            SecurityIdentifier[] sidsFromCnt = null;
            // Null until a class-name query runs, which happens only when the matching entry query
            // fails.
            SecurityIdentifier[] sidsFromDC = null;
            // Both rights are OneLevel|Subtree, and each object is reused for the entry query and
            // the class-name query.
            AccessRight readProperty = AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree));
            AccessRight deleteChild = AccessRight.DeleteChild("serviceConnectionPoint", (QueryScope.OneLevel | QueryScope.Subtree));

            // Check User, then the controls from domain controller.
            bool isReadAllowed = (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, new[] { readProperty }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { readProperty }).IsAllowed(out sidsFromDC));
            // Folds read's two arrays with UnionSource, then merges into the running sids with
            // IntersectSource.
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);
            // Cleared so the delete-child step's UnionSource does not see read's class-side array
            // if that step's class query is skipped.
            sidsFromDC = null;
            // If read failed, && skips both delete-child queries. sidsFromCnt keeps the read
            // fold's result and the fold below runs with false.
            isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, new[] { deleteChild }).IsAllowed(out sidsFromCnt) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { deleteChild }).IsAllowed(out sidsFromDC));
            sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
            // Without isLocalUser this is the last fold, and its result is what the caller
            // receives.
            sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);

            // Local users add a third step for the description write, folded the same way.
            if (isLocalUser)
            {
                AccessRight editDescription = AccessRight.WriteProperty("description", (QueryScope.OneLevel | QueryScope.Subtree));
                // This step collects sidsFromCnt and sidsFromDC through out arguments, as the
                // earlier steps do, before they are folded below.
                sidsFromDC = null;
                // If an earlier step failed, both queries are skipped here and sidsFromCnt keeps
                // the delete-child fold's result.
                isReadAllowed = isReadAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, new[] { editDescription }).IsAllowed(out sidsFromCnt) ||
                    AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, new[] { editDescription }).IsAllowed(out sidsFromDC));
                sidsFromCnt = UnionSource(isReadAllowed, sidsFromCnt, sidsFromDC);
                // The final fold for local users; sids is set even when false is returned.
                sids = IntersectSource(isReadAllowed, sids, sidsFromCnt);

            }

            // True only when every required right passed on usersEntry or through the class-name
            // query.
            return isReadAllowed;
        }

        /// <summary>
        /// Same shape as GetRemoveUserRightForUsersContainer: read and DeleteChild of
        /// serviceConnectionPoint in OneLevel|Subtree, plus a description write with no object
        /// class when isLocalGroup is true.
        /// </summary>
        private static AccessRight GetRemoveGroupRightForGroupsContainer(bool isLocalGroup = false)
        {
            AccessRight right = AccessQuery.Get(
                AccessRight.GenericRead((QueryScope.OneLevel | QueryScope.Subtree)),
                AccessRight.DeleteChild("serviceConnectionPoint",(QueryScope.OneLevel | QueryScope.Subtree))).Right;
            right = isLocalGroup ? AccessQuery.Get(
                right,
                AccessRight.WriteProperty("description",(QueryScope.OneLevel | QueryScope.Subtree))).Right : right;

            return right;
        }

        /// <summary>
        /// Check User is able to remove group as a member of the Token Group
        /// </summary>
        public static bool RemoveGroupRightByTokenGroup(Connection conn, DirectoryEntry groupsEntry, DirectoryEntry trustee, bool isLocalGroup = false)
        {
            // isLocalGroup decides whether the description write is folded into the single right.
            AccessRight removeGroupRight = GetRemoveGroupRightForGroupsContainer(isLocalGroup);
            // One query through conn against groupsEntry only, so every merged right must be
            // granted there together.
            AccessQuery queryRemoveGroup = AuthzManager.BuildQuery(conn, trustee, groupsEntry, new[] { removeGroupRight });

            return queryRemoveGroup.IsAllowed();
        }
    }
}
