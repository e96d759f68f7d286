/*
 * Checks whether a trustee may write the attributes stored on service connection point objects for
 * users and groups. It asks an authorization helper about each needed right, first on a given
 * container entry and otherwise on the Service-Connection-Point class of a resource domain. Each
 * right is tested as a container-or-domain pair, and the pairs are chained with &&, so the first
 * right that neither side allows stops all later queries and gives false. A local-user or
 * local-group flag adds one more check, a write on description. The effective-rights variant also
 * gathers the SIDs that each query reports, while the static group helpers merge their rights into
 * one combined AccessRight that is checked with a single query.
 */
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using System.DirectoryServices;
using System.Security.Principal;

namespace Zalmevik.SolraFen.API
{
    public partial class DelegationQuery
    {
        /// <summary>
        /// Query if the given user has right to modify a list of attributes in Zalmevik_SCP on the target domain
        /// </summary>
        /// <param name="usersEntry">Target user container entry</param>
        /// <param name="resourceDomain">Target domain</param>
        /// <param name="isLocalUser">If this is a query for adding local user</param>
        public bool ModifyRfcScpUserRight(DirectoryEntry usersEntry, SecurityIdentifier trustee, Domain resourceDomain, bool isLocalUser = false)
        {
            // The container-side rights use QueryScope.All, and the domain-side rights below use
            // QueryScope.Base. In each list the first right is GenericRead and the other nine are
            // WriteProperty rights on named attributes of the serviceConnectionPoint class.
            AccessRight right1OnContainer = AccessRight.GenericRead(QueryScope.All);
            AccessRight right2OnContainer = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.All);
            AccessRight right3OnContainer = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.All);
            AccessRight right4OnContainer = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.All);
            AccessRight right5OnContainer = AccessRight.WriteProperty("uid", "serviceConnectionPoint", QueryScope.All);
            AccessRight right6OnContainer = AccessRight.WriteProperty("uidNumber", "serviceConnectionPoint", QueryScope.All);
            AccessRight right7OnContainer = AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.All);
            AccessRight right8OnContainer = AccessRight.WriteProperty("loginShell", "serviceConnectionPoint", QueryScope.All);
            AccessRight right9OnContainer = AccessRight.WriteProperty("unixHomeDirectory", "serviceConnectionPoint", QueryScope.All);
            AccessRight right10OnContainer = AccessRight.WriteProperty("gecos", "serviceConnectionPoint", QueryScope.All);

            AccessRight right1OnDomain = AccessRight.GenericRead(QueryScope.Base);
            AccessRight right2OnDomain = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right3OnDomain = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right4OnDomain = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right5OnDomain = AccessRight.WriteProperty("uid", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right6OnDomain = AccessRight.WriteProperty("uidNumber", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right7OnDomain = AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right8OnDomain = AccessRight.WriteProperty("loginShell", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right9OnDomain = AccessRight.WriteProperty("unixHomeDirectory", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right10OnDomain = AccessRight.WriteProperty("gecos", "serviceConnectionPoint", QueryScope.Base);

            // A right counts as granted if either the container query or the domain-wide query for
            // the Service-Connection-Point class allows it. The || skips the domain query when the
            // container already allows the right. Both queries get m_accessCheckCache as their
            // first argument.
            var result = AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right1OnContainer).IsAllowed() ||
                         AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right1OnDomain).IsAllowed();
            // Every later step is guarded by result &&, so no queries run after a right fails.
            // Example: the container allows read but denies rdn write, and the domain allows rdn
            // write. Step one then makes one query and gives true, and step two makes two queries
            // and stays true. If both sides deny cn write, result turns false at step three and
            // the last seven steps make no queries. A full pass makes between 10 and 20 queries.
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right2OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right2OnDomain).IsAllowed());
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right3OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right3OnDomain).IsAllowed());
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right4OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right4OnDomain).IsAllowed());
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right5OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right5OnDomain).IsAllowed());
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right6OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right6OnDomain).IsAllowed());
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right7OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right7OnDomain).IsAllowed());
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right8OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right8OnDomain).IsAllowed());
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right9OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right9OnDomain).IsAllowed());
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, right10OnContainer).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right10OnDomain).IsAllowed());

            // For a local user one more pair must pass. It runs only if all ten rights above
            // passed, so with the flag a full pass makes between 11 and 22 queries.
            if (isLocalUser)
            {
                // The two description rights are built the same way, with no object class and with
                // QueryScope.Base. They differ only in which query they are passed to.
                var rightOnContainer = AccessRight.WriteProperty("description", QueryScope.Base);
                var rightOnDomain = AccessRight.WriteProperty("description", QueryScope.Base);

                result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, rightOnContainer).IsAllowed() ||
                           AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, rightOnDomain).IsAllowed());
            }

            // True only if every required right was allowed, each by either the container or the
            // domain class. Each right may come from a different side than the others.
            return result;
        }

        /// <summary>
        /// Query if the given user has right to modify a list of attributes in Zalmevik_SCP on the target domain
        /// </summary>
        /// <param name="usersEntry">Target user container entry</param>
        /// <param name="sids">Out sids for targets that have modify rights</param>
        /// <param name="isLocalUser">If this is a query for adding local user</param>
        public bool ModifyRfcScpUserEffectiveRight(DirectoryEntry usersEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids, bool isLocalUser = false)
        {
            // sids starts null, and that null is handed to the first IntersectSource call.
            // IntersectSource runs after every step, so the caller always gets the value returned
            // by the last of those calls, even when the method returns false.
            sids = null;
            // These temps receive the out SIDs of each query pair. An out argument is written only
            // when its query actually runs, so a temp can still hold a value from an earlier step.
            // That is why tempSidsOnDomain is reset after each step.
            SecurityIdentifier[] tempSidsOnContainer = null;
            SecurityIdentifier[] tempSidsOnDomain = null;

            // These are the same ten container and domain rights, with the same scopes, as in
            // ModifyRfcScpUserRight. Here the trustee is a DirectoryEntry, and every query goes
            // through BuildEffectiveQuery so that it can report SIDs.
            AccessRight right1OnContainer = AccessRight.GenericRead(QueryScope.All);
            AccessRight right2OnContainer = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.All);
            AccessRight right3OnContainer = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.All);
            AccessRight right4OnContainer = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.All);
            AccessRight right5OnContainer = AccessRight.WriteProperty("uid", "serviceConnectionPoint", QueryScope.All);
            AccessRight right6OnContainer = AccessRight.WriteProperty("uidNumber", "serviceConnectionPoint", QueryScope.All);
            AccessRight right7OnContainer = AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.All);
            AccessRight right8OnContainer = AccessRight.WriteProperty("loginShell", "serviceConnectionPoint", QueryScope.All);
            AccessRight right9OnContainer = AccessRight.WriteProperty("unixHomeDirectory", "serviceConnectionPoint", QueryScope.All);
            AccessRight right10OnContainer = AccessRight.WriteProperty("gecos", "serviceConnectionPoint", QueryScope.All);

            AccessRight right1OnDomain = AccessRight.GenericRead(QueryScope.Base);
            AccessRight right2OnDomain = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right3OnDomain = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right4OnDomain = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right5OnDomain = AccessRight.WriteProperty("uid", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right6OnDomain = AccessRight.WriteProperty("uidNumber", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right7OnDomain = AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right8OnDomain = AccessRight.WriteProperty("loginShell", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right9OnDomain = AccessRight.WriteProperty("unixHomeDirectory", "serviceConnectionPoint", QueryScope.Base);
            AccessRight right10OnDomain = AccessRight.WriteProperty("gecos", "serviceConnectionPoint", QueryScope.Base);

            //Right1
            var result = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right1OnContainer).IsAllowed(out tempSidsOnContainer) ||
                         AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right1OnDomain).IsAllowed(out tempSidsOnDomain);
            // When the container query allows the right, the || short-circuits and the domain
            // query never runs. tempSidsOnDomain is then null: it starts so and is cleared after
            // each step.
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            // The step flag, the running sids and this step's combined SIDs are passed to
            // IntersectSource, and its return value replaces sids. This happens after every step,
            // including a step that failed or was skipped.
            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right2
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right2OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right2OnDomain).IsAllowed(out tempSidsOnDomain));
            // When result is already false, the && skips both queries and neither out argument is
            // written. tempSidsOnContainer then still holds the previous step's combined value and
            // tempSidsOnDomain holds the null from the reset. Both reach UnionSource together with
            // the false flag.
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right3
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right3OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right3OnDomain).IsAllowed(out tempSidsOnDomain));
            // Example: if the container query for cn write allows it, only the container query
            // runs, tempSidsOnDomain stays null from the reset, and only the container's SIDs are
            // combined. If the container denies, the domain query also runs, and the SIDs from
            // both queries go to UnionSource.
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right4
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right4OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right4OnDomain).IsAllowed(out tempSidsOnDomain));
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right5
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right5OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right5OnDomain).IsAllowed(out tempSidsOnDomain));
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right6
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right6OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right6OnDomain).IsAllowed(out tempSidsOnDomain));
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right7
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right7OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right7OnDomain).IsAllowed(out tempSidsOnDomain));
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right8
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right8OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right8OnDomain).IsAllowed(out tempSidsOnDomain));
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right9
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right9OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right9OnDomain).IsAllowed(out tempSidsOnDomain));
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            sids = IntersectSource(result, sids, tempSidsOnContainer);
            tempSidsOnDomain = null;
            //Right10
            result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, right10OnContainer).IsAllowed(out tempSidsOnContainer) ||
                       AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, right10OnDomain).IsAllowed(out tempSidsOnDomain));
            tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

            // No reset of tempSidsOnDomain follows this last fixed step. The local-user block
            // below clears both temps itself before it queries.
            sids = IntersectSource(result, sids, tempSidsOnContainer);
            //Right11
            if (isLocalUser)
            {
                // As in ModifyRfcScpUserRight, the description right has no object class and uses
                // QueryScope.Base on both the container and the domain side.
                AccessRight rightOnContainer = AccessRight.WriteProperty("description", QueryScope.Base);
                AccessRight rightOnDomain = AccessRight.WriteProperty("description", QueryScope.Base);

                // Both temp arrays are cleared first, so a query that does not run contributes no
                // SIDs when they are combined below.
                tempSidsOnContainer = null;
                tempSidsOnDomain = null;
                result = result && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, rightOnContainer).IsAllowed(out tempSidsOnContainer) ||
                           AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, rightOnDomain).IsAllowed(out tempSidsOnDomain));
                tempSidsOnContainer = UnionSource(result, tempSidsOnContainer, tempSidsOnDomain);

                sids = IntersectSource(result, sids, tempSidsOnContainer);
            }

            // The flag follows the same rule as ModifyRfcScpUserRight: every right must be allowed
            // on the container or on the domain. sids holds the SIDs gathered alongside it through
            // the IntersectSource calls.
            return result;
        }

        /// <summary>
        /// Instead of listing separate rights for separate queries, this builds one combined
        /// AccessRight that a caller can check with a single query.
        /// </summary>
        private static AccessRight GetModifyNonRfcGroupRightForGroupsContainer(bool isLocalGroup = false)
        {
            // AccessQuery.Get takes GenericRead and the rdn, cn and keywords writes together, all
            // with QueryScope.All, and only its Right property is kept.
            AccessRight rightOnContainerSubtree = AccessQuery.Get(
                AccessRight.GenericRead(QueryScope.All),
                AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.All),
                AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.All),
                AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.All)
            ).Right;

            // For a local group, the combined right is passed back into AccessQuery.Get with a
            // description write at QueryScope.Base. Without the flag it is returned unchanged.
            rightOnContainerSubtree = isLocalGroup
                ? AccessQuery.Get(rightOnContainerSubtree, AccessRight.WriteProperty("description", QueryScope.Base)).Right
                : rightOnContainerSubtree;

            return rightOnContainerSubtree;
        }

        /// <summary>
        /// Extends the non-RFC group right with a write to gidNumber on posixGroup objects in the
        /// subtree. The local-group flag is passed on, so description is included when the flag is
        /// set.
        /// </summary>
        private static AccessRight GetModifyRfcPosixGroupRightForGroupsContainer(bool isLocalGroup = false)
        {
            AccessRight rightOnContainer = GetModifyNonRfcGroupRightForGroupsContainer(isLocalGroup);
            // The base right is passed to AccessQuery.Get again together with the extra right, the
            // same pattern used for description.
            rightOnContainer = AccessQuery.Get(rightOnContainer,
                AccessRight.WriteProperty("gidNumber", "posixGroup", QueryScope.All)).Right;

            return rightOnContainer;
        }

        /// <summary>
        /// Same pattern as the posixGroup variant, but the added gidNumber write is for
        /// serviceConnectionPoint objects.
        /// </summary>
        private static AccessRight GetModifyRfcScpGroupRightForGroupsContainer(bool isLocalGroup = false)
        {
            AccessRight rightOnContainerSubtree = GetModifyNonRfcGroupRightForGroupsContainer(isLocalGroup);
            rightOnContainerSubtree = AccessQuery.Get(rightOnContainerSubtree,
                AccessRight.WriteProperty("gidNumber", "serviceConnectionPoint", QueryScope.All)).Right;

            return rightOnContainerSubtree;
        }

        /// <summary>
        /// A static variant with no fallback to the domain class. It passes the given Connection
        /// where the instance methods pass m_accessCheckCache, and it asks only about groupsEntry.
        /// </summary>
        public static bool ModifyNonRfcGroupRightByTokenGroup(Connection conn, DirectoryEntry groupsEntry, DirectoryEntry trustee, bool isLocalGroup = false)
        {
            AccessRight rightOnContainerSubtree = GetModifyNonRfcGroupRightForGroupsContainer(isLocalGroup);
            // One query covers the whole combined right, so this returns a single IsAllowed answer
            // rather than an AND of separate pairs.
            return AuthzManager.BuildQuery(conn, trustee, groupsEntry, rightOnContainerSubtree).IsAllowed();
        }

        /// <summary>
        /// Query if the given user has right to modify a list of non-RFC group attributes in container on the target domain
        /// </summary>
        /// <param name="groupsEntry">Target group containter</param>
        /// <param name="trustee">TThe queried user or group</param>
        /// <param name="resourceDomain">Target doamin</param>
        /// <param name="isLocalGroup">If this is a query for adding local group</param>
        public bool ModifyNonRfcGroupRight(DirectoryEntry groupsEntry, SecurityIdentifier trustee, Domain resourceDomain, bool isLocalGroup = false)
        {
            // Despite the Subtree and BaseObject in their names, these rights follow the user
            // methods: QueryScope.All on the container side and QueryScope.Base on the domain
            // side.
            AccessRight rightOnContainerSubtree = AccessRight.GenericRead(QueryScope.All);
            AccessRight rightOnContainerBaseObject1 = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.All);
            AccessRight rightOnContainerBaseObject2 = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.All);
            AccessRight rightOnContainerBaseObject3 = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.All);

            AccessRight rightOnDomainSubtree = AccessRight.GenericRead(QueryScope.Base);
            AccessRight rightOnDomainBaseObject1 = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight rightOnDomainBaseObject2 = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Base);
            AccessRight rightOnDomainBaseObject3 = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Base);

            // The read pair is checked first. If neither side allows read, the && below skips all
            // three write pairs.
            var result = AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, rightOnContainerSubtree).IsAllowed() ||
                         AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, rightOnDomainSubtree).IsAllowed();
            // The three write pairs are joined by && inside one expression, so the first pair that
            // neither side allows skips the rest. Example: if read passes and the container allows
            // all three writes, three more queries run; if every container query denies and every
            // domain query allows, six more queries run.
            result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, rightOnContainerBaseObject1).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, rightOnDomainBaseObject1).IsAllowed()) &&
                   (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, rightOnContainerBaseObject2).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, rightOnDomainBaseObject2).IsAllowed()) &&
                   (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, rightOnContainerBaseObject3).IsAllowed() ||
                       AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, rightOnDomainBaseObject3).IsAllowed());

            // A local group adds a description pair, which is checked only if all four earlier
            // pairs passed.
            if (isLocalGroup)
            {
                // As in the user methods, both description rights have no object class and use
                // QueryScope.Base.
                var rightOnContainerBaseObject4 = AccessRight.WriteProperty("description", QueryScope.Base);
                var rightOnDomainBaseObject4 = AccessRight.WriteProperty("description", QueryScope.Base);

                result = result && (AuthzManager.BuildQuery(m_accessCheckCache, trustee, groupsEntry, rightOnContainerBaseObject4).IsAllowed() ||
                                AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, rightOnDomainBaseObject4).IsAllowed());
            }

            // True only when read, the rdn, cn and keywords writes and, for a local group, the
            // description write were each allowed by the container or by the domain class.
            return result;
        }
    }
}
