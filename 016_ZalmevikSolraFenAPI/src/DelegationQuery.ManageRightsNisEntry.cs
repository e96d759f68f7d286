/*
 * Decides whether a trustee holds the directory rights needed to manage authorization tasks,
 * authorization operations, or entries under a NIS maps container. It does this by issuing access
 * queries through AuthzManager against a container entry and, for most rights, falling back to a
 * schema class in the resource domain. Each check is a chain of steps joined by &&, so the first
 * failing step stops the remaining queries from running. The effective-right variants also collect
 * the security identifiers that grant access: within one step the container and class results are
 * united, and the running result is intersected across steps. The static by-token-group variants
 * issue a single query over a supplied Connection, while the instance methods use the
 * m_accessCheckCache and m_session fields.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API
{
    public partial class DelegationQuery
    {
        /// <summary>
        /// Returns true only when the trustee passes all six steps on the task container, and on
        /// return sids holds what is left after intersecting each step's granting set. The first
        /// step needs read plus creation of msDS-AzTask children on the container itself, with no
        /// class fallback. Each later step passes if the right is granted on the container's
        /// subtree or, failing that, at base scope on the ms-DS-Az-Task class in resourceDomain.
        /// </summary>
        public bool ManageRolesEffectiveRight(DirectoryEntry taskContainerEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids)
        {
            // sids is an out parameter, so it must be assigned before any return; it starts null
            // and becomes the running set passed to IntersectSource.
            sids = null;
            SecurityIdentifier[] configSids = null;
            // resourceSids starts null so the first fallback step has nothing stale to union in;
            // later steps reset it explicitly before their queries.
            SecurityIdentifier[] resourceSids = null;

            // Both rights are passed to AccessQuery.Get, and its Right is checked as a single
            // entry in one query rather than as two separate steps.
            AccessRight right1 = AccessQuery.Get(AccessRight.GenericRead(QueryScope.Base), AccessRight.CreateChild("msDS-AzTask", QueryScope.Base)).Right;
            // right2 to right6 are checked on the container at subtree scope; right7 to right11
            // are the base-scope rights checked against the class, paired with them in the same
            // order.
            AccessRight right2 = AccessRight.GenericRead(QueryScope.Subtree);
            AccessRight right3 = AccessRight.DeleteChild("msDS-AzTask", QueryScope.Base);
            AccessRight right4 = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzTask", QueryScope.Subtree);
            AccessRight right5 = AccessRight.WriteProperty("rdn", "msDS-AzTask", QueryScope.Subtree);
            AccessRight right6 = AccessRight.WriteProperty("description", "msDS-AzTask", QueryScope.Subtree);
            AccessRight right7 = AccessRight.GenericRead(QueryScope.Base);
            AccessRight right8 = AccessRight.DeleteChild("msDS-AzTask", QueryScope.Base);
            AccessRight right9 = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzTask", QueryScope.Base);
            AccessRight right10 = AccessRight.WriteProperty("rdn", "msDS-AzTask", QueryScope.Base);
            AccessRight right11 = AccessRight.WriteProperty("description", "msDS-AzTask", QueryScope.Base);

            // Step one has no class fallback: if the container denies this right, canManage
            // becomes false and short-circuit evaluation skips every later query.
            bool canManage = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[]
            {
                right1
            }).IsAllowed(out configSids);
            // canManage is passed along so IntersectSource knows whether this step succeeded when
            // it combines the running set with this step's identifiers.
            sids = IntersectSource(canManage, sids, configSids);

            // The container query runs first, and the class query runs only when it fails, so
            // resourceSids is written only in that case.
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[]
            {
                right2
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[]
            {
                right7
            }).IsAllowed(out resourceSids));
            // A right counts when granted on the container or on the ms-DS-Az-Task class in the
            // resource domain, so the groups from both sources are merged before narrowing. If the
            // container query succeeds, the class query is skipped and resourceSids stays null for
            // that step.
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            // Without this reset, a successful container query below would skip the class query
            // and leave the previous step's class identifiers to be merged into this step's
            // result.
            resourceSids = null;
            // Deleting msDS-AzTask children, granted either by the container or by the class.
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[]
            {
                right3
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[]
            {
                right8
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            resourceSids = null;
            // Writing msDS-AzApplicationData on tasks, with the container subtree checked first
            // and the class as fallback.
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[]
            {
                right4
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[]
            {
                right9
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            resourceSids = null;
            // Writing rdn on tasks, with the same container-then-class order.
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[]
            {
                right5
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[]
            {
                right10
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            resourceSids = null;
            // Writing description on tasks, the last of the six steps.
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, taskContainerEntry, new AccessRight[]
            {
                right6
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Task", m_session, resourceDomain, new AccessRight[]
            {
                right11
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            // Example: the container grants steps one to five and only the class grants
            // description writes. canManage is still true, and sids is what survives intersecting
            // all six sets, the last of which includes the class result.
            return canManage;
        }

        /// <summary>
        /// Static check over a supplied Connection that uses neither the cache nor the session. The
        /// single right from GetManageRightsRightForOpContainer is checked only on
        /// opContainerEntry, with no class-level fallback.
        /// </summary>
        public static bool ManageRightsRightByTokenGroup(Connection conn, DirectoryEntry opContainerEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetManageRightsRightForOpContainer();

            return AuthzManager.BuildQuery(conn, trustee, opContainerEntry, new AccessRight[]
            {
                right
            }).IsAllowed();
        }

        /// <summary>
        /// Applies the same six-step rule as the effective-right methods, but to msDS-AzOperation
        /// objects and a trustee given by SID. It uses BuildQuery instead of BuildEffectiveQuery
        /// and returns only pass or fail, with no identifiers.
        /// </summary>
        public bool ManageRightsRight(DirectoryEntry opContainerEntry, SecurityIdentifier trustee, Domain resourceDomain)
        {
            AccessRight right1 = AccessQuery.Get(AccessRight.GenericRead(QueryScope.Base), AccessRight.CreateChild("msDS-AzOperation", QueryScope.Base)).Right;
            AccessRight right2 = AccessRight.GenericRead(QueryScope.Subtree);
            AccessRight right3 = AccessRight.DeleteChild("msDS-AzOperation", QueryScope.Base);
            AccessRight right4 = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzOperation", QueryScope.Subtree);
            AccessRight right5 = AccessRight.WriteProperty("rdn", "msDS-AzOperation", QueryScope.Subtree);
            AccessRight right6 = AccessRight.WriteProperty("description", "msDS-AzOperation", QueryScope.Subtree);
            AccessRight right7 = AccessRight.GenericRead(QueryScope.Base);
            AccessRight right8 = AccessRight.DeleteChild("msDS-AzOperation", QueryScope.Base);
            AccessRight right9 = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzOperation", QueryScope.Base);
            AccessRight right10 = AccessRight.WriteProperty("rdn", "msDS-AzOperation", QueryScope.Base);
            AccessRight right11 = AccessRight.WriteProperty("description", "msDS-AzOperation", QueryScope.Base);
            // Evaluated left to right: each parenthesised pair tries the container before the
            // ms-DS-Az-Operation class, and any false group stops the remaining queries. For
            // example, if the container denies subtree GenericRead but the class grants it at
            // base, the second group still passes.
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right1
            }).IsAllowed() && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right2
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right7
            }).IsAllowed()) && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right3
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right8
            }).IsAllowed()) && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right4
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right9
            }).IsAllowed()) && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right5
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right10
            }).IsAllowed()) && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right6
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right11
            }).IsAllowed());
        }

        /// <summary>
        /// Mirrors ManageRolesEffectiveRight for operation containers, with the same six steps and
        /// identifier bookkeeping but msDS-AzOperation rights and the ms-DS-Az-Operation class.
        /// </summary>
        public bool ManageRightsEffectiveRight(DirectoryEntry opContainerEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids)
        {
            sids = null;
            SecurityIdentifier[] configSids = null;
            SecurityIdentifier[] resourceSids = null;

            AccessRight right1 = AccessQuery.Get(AccessRight.GenericRead(QueryScope.Base), AccessRight.CreateChild("msDS-AzOperation", QueryScope.Base)).Right;
            AccessRight right2 = AccessRight.GenericRead(QueryScope.Subtree);
            AccessRight right3 = AccessRight.DeleteChild("msDS-AzOperation", QueryScope.Base);
            AccessRight right4 = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzOperation", QueryScope.Subtree);
            AccessRight right5 = AccessRight.WriteProperty("rdn", "msDS-AzOperation", QueryScope.Subtree);
            AccessRight right6 = AccessRight.WriteProperty("description", "msDS-AzOperation", QueryScope.Subtree);
            AccessRight right7 = AccessRight.GenericRead(QueryScope.Base);
            AccessRight right8 = AccessRight.DeleteChild("msDS-AzOperation", QueryScope.Base);
            AccessRight right9 = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzOperation", QueryScope.Base);
            AccessRight right10 = AccessRight.WriteProperty("rdn", "msDS-AzOperation", QueryScope.Base);
            AccessRight right11 = AccessRight.WriteProperty("description", "msDS-AzOperation", QueryScope.Base);

            // No fallback for the first step; a failure here leaves canManage false, so every
            // later query is skipped.
            bool canManage = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right1
            }).IsAllowed(out configSids);
            sids = IntersectSource(canManage, sids, configSids);

            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right2
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right7
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            // Cleared so a skipped class query cannot carry the previous step's identifiers into
            // the union below.
            resourceSids = null;
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right3
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right8
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            // Same reset before the msDS-AzApplicationData write step.
            resourceSids = null;
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right4
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right9
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            // Same reset before the rdn write step.
            resourceSids = null;
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right5
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right10
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            // Same reset before the description write step, the last one.
            resourceSids = null;
            canManage = canManage && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, opContainerEntry, new AccessRight[]
            {
                right6
            }).IsAllowed(out configSids) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Operation", m_session, resourceDomain, new AccessRight[]
            {
                right11
            }).IsAllowed(out resourceSids));
            configSids = UnionSource(canManage, configSids, resourceSids);
            sids = IntersectSource(canManage, sids, configSids);

            // True only if every step passed; sids is the value returned by the last
            // IntersectSource call.
            return canManage;
        }

        /// <summary>
        /// All six rights are at QueryScope.All and are passed to AccessQuery.Get, then checked as
        /// one right in one query on the NIS maps container. Unlike AddRemoveNisEntryRight, there
        /// is no class-level fallback.
        /// </summary>
        public static bool AddRemoveNisEntryRightByTokenGroup(Connection conn, DirectoryEntry nismapsEntry, DirectoryEntry trustee)
        {
            AccessRight right = AccessQuery.Get(AccessRight.GenericRead(QueryScope.All), AccessRight.CreateChild("classStore", "container", QueryScope.All), AccessRight.ReadProperty("rdn", "classStore", QueryScope.All), AccessRight.WriteProperty("rdn", "classStore", QueryScope.All), AccessRight.ReadProperty("cn", "classStore", QueryScope.All), AccessRight.WriteProperty("cn", "classStore", QueryScope.All)).Right;

            return AuthzManager.BuildQuery(conn, trustee, nismapsEntry, new AccessRight[]
            {
                right
            }).IsAllowed();
        }

        /// <summary>
        /// Runs six steps on the NIS maps container for a trustee SID. Reading, and reading or
        /// writing rdn and cn on classStore, can each be satisfied by the container at All scope or
        /// by the Class-Store class at base scope in resourceDomain. Creating classStore children
        /// can only be satisfied by the container.
        /// </summary>
        public bool AddRemoveNisEntryRight(DirectoryEntry nismapsEntry, SecurityIdentifier trustee, Domain resourceDomain)
        {
            AccessRight right1 = AccessRight.GenericRead(QueryScope.All);
            AccessRight right2 = AccessRight.CreateChild("classStore", "container", QueryScope.All);
            AccessRight right3 = AccessRight.ReadProperty("rdn", "classStore", QueryScope.All);
            AccessRight right4 = AccessRight.WriteProperty("rdn", "classStore", QueryScope.All);
            AccessRight right5 = AccessRight.ReadProperty("cn", "classStore", QueryScope.All);
            AccessRight right6 = AccessRight.WriteProperty("cn", "classStore", QueryScope.All);
            // right7 to right11 are the base-scope class fallbacks. There is none for right2, so
            // the pairs are right1 with right7, right3 with right8, right4 with right9, right5
            // with right10 and right6 with right11.
            AccessRight right7 = AccessRight.GenericRead(QueryScope.Base);
            AccessRight right8 = AccessRight.ReadProperty("rdn", "classStore", QueryScope.Base);
            AccessRight right9 = AccessRight.WriteProperty("rdn", "classStore", QueryScope.Base);
            AccessRight right10 = AccessRight.ReadProperty("cn", "classStore", QueryScope.Base);
            AccessRight right11 = AccessRight.WriteProperty("cn", "classStore", QueryScope.Base);
            // The CreateChild query sits between the fallback pairs with no alternative, so a
            // trustee whose container lacks that right fails here even if the Class-Store class
            // grants every other right.
            return (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry, new AccessRight[]
            {
                right1
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain, new AccessRight[]
            {
                right7
            }).IsAllowed()) && AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry, new AccessRight[]
            {
                right2
            }).IsAllowed() && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry, new AccessRight[]
            {
                right3
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain, new AccessRight[]
            {
                right8
            }).IsAllowed()) && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry, new AccessRight[]
            {
                right4
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain, new AccessRight[]
            {
                right9
            }).IsAllowed()) && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry, new AccessRight[]
            {
                right5
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain, new AccessRight[]
            {
                right10
            }).IsAllowed()) && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry, new AccessRight[]
            {
                right6
            }).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain, new AccessRight[]
            {
                right11
            }).IsAllowed());
        }
    }
}
