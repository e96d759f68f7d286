/*
 * Decides whether a trustee holds a fixed chain of directory rights: read, then write on rdn, cn
 * and keywords, then gidNumber for the two RFC variants, and description when isLocalGroup is set.
 * Each step asks AuthzManager for the right on groupsEntry and, only if that is denied, for the
 * matching right looked up by schema class name in resourceDomain. Steps are joined with &&, so
 * the first step denied on both sides skips every later query. The EffectiveRight methods also
 * feed each step's out SID arrays through UnionSource and IntersectSource into sids. Instance
 * methods share m_accessCheckCache and m_session, while the static ByTokenGroup methods run one
 * prebuilt query over a Connection.
 */
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using System.Security.Principal;

namespace Zalmevik.SolraFen.API {
    public partial class DelegationQuery {
        /// <summary>
        /// Effective-rights check for the non-RFC flavour. It runs four steps (container read, then
        /// rdn, cn and keywords writes on serviceConnectionPoint) with no gidNumber step, plus
        /// description when isLocalGroup is true. It returns true only if every step was granted on
        /// at least one side. The trustee is a DirectoryEntry, as BuildEffectiveQuery takes it,
        /// unlike the SecurityIdentifier taken by ModifyRfcPosixGroupRight and
        /// ModifyRfcScpGroupRight.
        /// </summary>
        public bool ModifyNonRfcGroupEffectiveRight(DirectoryEntry groupsEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids, bool isLocalGroup = false)
        {
            // An out parameter must be assigned on every path before return. This null is also
            // what the first IntersectSource call receives as its running result.
            sids = null;
            SecurityIdentifier[] sidsGroupsContainer = null;
            // Starts null because the class-side query in the right operand of || may never run.
            // Without this initializer the compiler would not treat the local as definitely
            // assigned when UnionSource reads it.
            SecurityIdentifier[] sidsServiceConnectionPointApp = null;
            // Each base-scope right is checked against groupsEntry itself, and each one-level
            // right against the Service-Connection-Point class in resourceDomain. The pairs line
            // up by step: read with read, rdn with rdn, cn with cn, keywords with keywords.
            var accessRightGroupsContainerRead = AccessRight.GenericRead(QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            var accessRightAppContainerRead = AccessRight.GenericRead(QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel);
            // The || short-circuits. The schema-class query runs only when the groupsEntry query
            // denies, so only one of the two out arrays is written by this step. The other keeps
            // its earlier value, which is cleared after each step.
            var isAllowed = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightGroupsContainerRead).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightAppContainerRead).IsAllowed(out sidsServiceConnectionPointApp);
            // The isAllowed flag is passed in so the helpers can tell a granted step from a denied one.
            // The same union-then-intersect pair follows every check, so sids tracks the
            // identities across all steps checked so far.
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            // Only this array needs clearing. When a step runs, its container query is always
            // evaluated and, as an out argument, always overwrites sidsGroupsContainer. The class
            // query may be skipped, though, and without this reset it would pass this step's
            // class-side SIDs into the next step's union.
            sidsServiceConnectionPointApp = null;
            // Example: the container grants read, so the class read query never runs. Here the
            // container denies rdn and the class query grants it, so isAllowed stays true and both
            // arrays are written for the union. Had the class query also denied, isAllowed turns
            // false and the cn, keywords and description steps run no query at all.
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteRdn).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteRdn).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            sidsServiceConnectionPointApp = null;
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteCn).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteCn).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            sidsServiceConnectionPointApp = null;
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteKeywords).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteKeywords).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            // When isLocalGroup is false, the result and sids stand as the keywords step left
            // them. When an earlier step was denied, the description step below runs no query and
            // only passes isAllowed false and the leftover arrays to the helpers.
            if (isLocalGroup)
            {
                // This check collects the description SIDs into both arrays, which the following
                // Union and Intersect calls combine.
                sidsServiceConnectionPointApp = null;
                // Both sides of the description step use the same one-level right with no class
                // name. So here the groupsEntry side is checked at one-level scope, not at the
                // base scope of the earlier container checks.
                isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed(out sidsServiceConnectionPointApp));
                sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
                sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            }
            // The fewest queries for a true result is four for a non-local group, one container
            // query per step. A denial on both sides of the first read ends the chain after two
            // queries. At most eight queries run, or ten for a local group.
            return isAllowed;
        }

        /// <summary>
        /// Static token-group variant of the posix check. Instead of the per-step chain over the
        /// cache and session, it sends one query built for the container to AuthzManager over conn
        /// and returns its IsAllowed result, without reporting any SIDs.
        /// </summary>
        public static bool ModifyRfcPosixGroupRightByTokenGroup(Connection conn, DirectoryEntry groupsEntry, DirectoryEntry trustee, bool isLocalGroup = false)
        {
            // isLocalGroup goes only to the query builder, which is the only way the local-group
            // flag reaches this check.
            var query = GetModifyRfcPosixGroupRightForGroupsContainer(isLocalGroup);
            return AuthzManager.BuildQuery(conn, trustee, groupsEntry, query).IsAllowed();
        }

        /// <summary>
        /// Plain posix check for a trustee given as a SecurityIdentifier. It uses the same five
        /// steps and optional description as the effective variant, but calls BuildQuery and
        /// IsAllowed without out arrays, so only the boolean comes back.
        /// </summary>
        public bool ModifyRfcPosixGroupRight(DirectoryEntry groupsEntry, SecurityIdentifier trustee, Domain resourceDomain, bool isLocalGroup = false)
        {
            var accessRightGroupsContainerRead = AccessRight.GenericRead(QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            // gidNumber is checked against the posixGroup class, unlike rdn, cn and keywords,
            // which name serviceConnectionPoint.
            var accessRightServiceConnectionPointAppWriteGidNumber = AccessRight.WriteProperty("gidNumber", "posixGroup", QueryScope.Base);
            var accessRightAppContainerRead = AccessRight.GenericRead(QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteGidNumber = AccessRight.WriteProperty("gidNumber", "posixGroup", QueryScope.OneLevel);
            // The first step seeds isAllowed with a plain ||, and each later line uses isAllowed
            // && (...). Example for a non-local group whose cn write is denied on both sides: read
            // and rdn cost one or two queries each, cn costs two, and keywords and gidNumber cost
            // none.
            var isAllowed = AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightGroupsContainerRead).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightAppContainerRead).IsAllowed();
            isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteRdn).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteRdn).IsAllowed());
            isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteCn).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteCn).IsAllowed());
            isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteKeywords).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteKeywords).IsAllowed());
            // The fallback for gidNumber looks up the PosixGroup class name, not
            // Service-Connection-Point. So a posix check can fail here even when every
            // serviceConnectionPoint step passed.
            isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteGidNumber).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "PosixGroup", m_session, resourceDomain, accessRightZalmevikGroupWriteGidNumber).IsAllowed());
            if (isLocalGroup)
            {
                // Runs only for local groups and, like the other steps, issues no query if an
                // earlier step was already denied.
                isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed());
            }
            return isAllowed;
        }

        /// <summary>
        /// Effective-rights posix check. It runs the five-step chain of ModifyRfcPosixGroupRight
        /// through BuildEffectiveQuery with a DirectoryEntry trustee, and collects per-step SIDs
        /// into sids with the same union-then-intersect sequence as the non-RFC method.
        /// </summary>
        public bool ModifyRfcPosixGroupEffectiveRight(DirectoryEntry groupsEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids, bool isLocalGroup = false)
        {
            sids = null;
            SecurityIdentifier[] sidsGroupsContainer = null;
            SecurityIdentifier[] sidsServiceConnectionPointApp = null;
            var accessRightGroupsContainerRead = AccessRight.GenericRead(QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            // These rights must stay in step with the ones built in ModifyRfcPosixGroupRight, or
            // the effective and plain posix checks would judge different attributes.
            var accessRightServiceConnectionPointAppWriteGidNumber = AccessRight.WriteProperty("gidNumber", "posixGroup", QueryScope.Base);
            var accessRightAppContainerRead = AccessRight.GenericRead(QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteGidNumber = AccessRight.WriteProperty("gidNumber", "posixGroup", QueryScope.OneLevel);
            // Only the source that actually ran writes its out array. When the container grants
            // the right, the schema-class array keeps its previous value, cleared after each step.
            var isAllowed = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightGroupsContainerRead).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightAppContainerRead).IsAllowed(out sidsServiceConnectionPointApp);
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            // Reset for the rdn step; the same reset in the non-RFC method shows why only the
            // class-side array is cleared.
            sidsServiceConnectionPointApp = null;
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteRdn).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteRdn).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            sidsServiceConnectionPointApp = null;
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteCn).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteCn).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            sidsServiceConnectionPointApp = null;
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteKeywords).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteKeywords).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            sidsServiceConnectionPointApp = null;
            // The gidNumber fallback uses PosixGroup with the posixGroup one-level right, matching
            // the plain posix check. If this step is denied on both sides, the method returns
            // false and, for a local group, the description step issues no query.
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteGidNumber).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "PosixGroup", m_session, resourceDomain, accessRightZalmevikGroupWriteGidNumber).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            if (isLocalGroup)
            {
                // This description step collects its SIDs into both arrays.
                sidsServiceConnectionPointApp = null;
                isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed(out sidsServiceConnectionPointApp));
                sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
                sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            }
            // Up to ten queries run for a non-local group and twelve for a local one, two per
            // step.
            return isAllowed;
        }

        /// <summary>
        /// Static token-group variant of the serviceConnectionPoint check. Like the posix variant,
        /// it evaluates a single query from GetModifyRfcScpGroupRightForGroupsContainer over conn
        /// and reports no SIDs.
        /// </summary>
        public static bool ModifyRfcScpGroupRightByTokenGroup(Connection conn, DirectoryEntry groupsEntry, DirectoryEntry trustee, bool isLocalGroup = false)
        {
            var query = GetModifyRfcScpGroupRightForGroupsContainer(isLocalGroup);
            return AuthzManager.BuildQuery(conn, trustee, groupsEntry, query).IsAllowed();
        }

        /// <summary>
        /// Plain serviceConnectionPoint check with the same shape as ModifyRfcPosixGroupRight. The
        /// difference is that gidNumber is asked of the serviceConnectionPoint class on both sides,
        /// and its fallback uses the Service-Connection-Point class name.
        /// </summary>
        public bool ModifyRfcScpGroupRight(DirectoryEntry groupsEntry, SecurityIdentifier trustee, Domain resourceDomain, bool isLocalGroup = false)
        {
            var accessRightGroupsContainerRead = AccessRight.GenericRead(QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            // Here gidNumber is tied to serviceConnectionPoint, so every write step in this method
            // names the same class.
            var accessRightServiceConnectionPointAppWriteGidNumber = AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.Base);
            var accessRightAppContainerRead = AccessRight.GenericRead(QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteGidNumber = AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.OneLevel);
            var isAllowed = AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightGroupsContainerRead).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightAppContainerRead).IsAllowed();
            isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteRdn).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteRdn).IsAllowed());
            isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteCn).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteCn).IsAllowed());
            isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteKeywords).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteKeywords).IsAllowed());
            // Besides the gidNumber rights built above, this step differs from the posix chain
            // only in that the class-side fallback queries Service-Connection-Point instead of
            // PosixGroup.
            isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteGidNumber).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteGidNumber).IsAllowed());
            if (isLocalGroup)
            {
                // Description is checked only for local groups, with the same one-level right on
                // both sides.
                isAllowed = isAllowed && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed() || AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed());
            }
            return isAllowed;
        }

        /// <summary>
        /// Effective-rights serviceConnectionPoint check that mirrors ModifyRfcScpGroupRight step
        /// for step. The rights built below must stay in step with that method so both judge the
        /// same attributes.
        /// </summary>
        public bool ModifyRfcScpGroupEffectiveRight(DirectoryEntry groupsEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids, bool isLocalGroup = false)
        {
            sids = null;
            SecurityIdentifier[] sidsGroupsContainer = null;
            SecurityIdentifier[] sidsServiceConnectionPointApp = null;
            var accessRightGroupsContainerRead = AccessRight.GenericRead(QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            var accessRightServiceConnectionPointAppWriteGidNumber = AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.Base);
            var accessRightAppContainerRead = AccessRight.GenericRead(QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel);
            var accessRightZalmevikGroupWriteGidNumber = AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.OneLevel);
            // The first step must run before any && step. It seeds isAllowed and the first SID arrays
            // that the later Union and Intersect calls build on.
            var isAllowed = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightGroupsContainerRead).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightAppContainerRead).IsAllowed(out sidsServiceConnectionPointApp);
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            // Reset for the rdn step, so that a container-side grant leaves null, not the read
            // step's class-side SIDs, for UnionSource.
            sidsServiceConnectionPointApp = null;
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteRdn).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteRdn).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            sidsServiceConnectionPointApp = null;
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteCn).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteCn).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            sidsServiceConnectionPointApp = null;
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteKeywords).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteKeywords).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            sidsServiceConnectionPointApp = null;
            // gidNumber is checked last, so when it is denied, sids still reflects the state from
            // the keywords step, as passed through the helpers with isAllowed false.
            isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, accessRightServiceConnectionPointAppWriteGidNumber).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, accessRightZalmevikGroupWriteGidNumber).IsAllowed(out sidsServiceConnectionPointApp));
            sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
            sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            if (isLocalGroup)
            {
                // This description step runs only for local groups. It collects its SIDs into
                // both arrays.
                sidsServiceConnectionPointApp = null;
                isAllowed = isAllowed && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, groupsEntry, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed(out sidsGroupsContainer) || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, AccessRight.WriteProperty("description", QueryScope.OneLevel)).IsAllowed(out sidsServiceConnectionPointApp));
                sidsGroupsContainer = UnionSource(isAllowed, sidsGroupsContainer, sidsServiceConnectionPointApp);
                sids = IntersectSource(isAllowed, sids, sidsGroupsContainer);
            }
            // Returns false once any step was denied on both sides. sids then holds whatever
            // IntersectSource returned for the last step, because every step calls both helpers
            // even when it ran no query.
            return isAllowed;
        }
    }
}
