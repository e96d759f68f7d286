/*
 * Decides whether a trustee may edit the RFC 2307 UNIX attributes of users under a directory
 * entry. It builds each required permission as an AccessRight and asks AuthzManager about it. Each
 * requirement passes if either a Subtree-scoped right on the given users entry or a
 * OneLevel-scoped right on an object class ("Service-Connection-Point" or "PosixAccount") in the
 * resource domain is granted. The two instance methods join their requirements with && and share
 * m_accessCheckCache and m_session; the effective variant also passes each step's granted SIDs
 * through UnionSource and IntersectSource into an out array. ModifyRfcScpUserRightByTokenGroup is
 * a static single query over a Connection, using a right chosen by
 * GetModifyRfcScpUserRightForUsersContainer.
 */
using System.Diagnostics.Contracts;
using System.DirectoryServices;
using System.Resources;
using System.Security.Principal;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.Util.AD;
using System.Security.AccessControl;

namespace Zalmevik.SolraFen.API
{
	#region DelegationQuery

	public partial class DelegationQuery
	{
        /// <summary>
        /// Determines whether the specified user has the permission to modify rfcPosixAccount profile or no any writeproperty permission granted for any attributes.
        /// 
        /// For Managed UNIX users, the following permissions are required to modify RFC2307 Attributes, 
        /// 		Write access to 'All RFC2307 Attributes' for Computers and Managed UNIX users
        /// 		Write access to 'cn' for Managed UNIX users
        /// 		Write access to 'keyword' for Managed UNIX users
        /// 		Write access to 'rdn' for Managed UNIX users
        /// </summary>
        public bool ModifyRfcPosixUserRight(DirectoryEntry usersEntry, SecurityIdentifier trustee, Domain resourceDomain, bool isLocalUser = false)
        {
            // The Subtree-scoped rights are checked against usersEntry itself: a generic read plus
            // WriteProperty on cn, rdn and keywords of the serviceConnectionPoint class.
            AccessRight adRight = AccessRight.GenericRead(QueryScope.Subtree); // For computer
			AccessRight cpCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Subtree);
			AccessRight cpRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Subtree);
			AccessRight cpKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Subtree);

			// These are the six posixAccount attributes of the user's UNIX profile, and each gets
			// its own requirement below, so a trustee granted five of the six still gets false.
			AccessRight posixUserUid = AccessRight.WriteProperty("uid", "posixAccount", QueryScope.Subtree);
			AccessRight posixUserUnixUid = AccessRight.WriteProperty("uidNumber", "posixAccount", QueryScope.Subtree);
			AccessRight posixUserGid = AccessRight.WriteProperty("gidNumber", "posixAccount", QueryScope.Subtree);
			AccessRight posixUserLoginShell = AccessRight.WriteProperty("loginShell", "posixAccount", QueryScope.Subtree);
			AccessRight posixUserHomeDir = AccessRight.WriteProperty("unixHomeDirectory", "posixAccount", QueryScope.Subtree);
			AccessRight posixUserGecos = AccessRight.WriteProperty("gecos", "posixAccount", QueryScope.Subtree);

			// These OneLevel rights match the Subtree rights above one for one, with the same
			// attribute and class names. They are used only in the fallback queries that name an
			// object class and resource domain instead of usersEntry.
			AccessRight scpAdRight = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight scpCpCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight scpCpRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight scpCpKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel);

			AccessRight scpPosixUserUid = AccessRight.WriteProperty("uid", "posixAccount", QueryScope.OneLevel);
			AccessRight scpPosixUserUnixUid = AccessRight.WriteProperty("uidNumber", "posixAccount", QueryScope.OneLevel);
			AccessRight scpPosixUserGid = AccessRight.WriteProperty("gidNumber", "posixAccount", QueryScope.OneLevel);
			AccessRight scpPosixUserLoginShell = AccessRight.WriteProperty("loginShell", "posixAccount", QueryScope.OneLevel);
			AccessRight scpPosixUserHomeDir = AccessRight.WriteProperty("unixHomeDirectory", "posixAccount", QueryScope.OneLevel);
			AccessRight scpPosixUserGecos = AccessRight.WriteProperty("gecos", "posixAccount", QueryScope.OneLevel);

			// This is requirement one of ten, read access. Because of the ||, the class-level
			// fallback query runs only when the check on usersEntry denies, so a grant on
			// usersEntry costs a single query.
			bool isAllowed = AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, adRight).IsAllowed()
				|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, scpAdRight).IsAllowed();
			// Each further requirement is ANDed onto the result, so once isAllowed is false both
			// of its queries are skipped. Example: if rdn is denied both on usersEntry and by the
			// Service-Connection-Point fallback, isAllowed becomes false here and the remaining
			// eight requirements issue no queries.
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, cpRdn).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, scpCpRdn).IsAllowed());
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, cpCn).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, scpCpCn).IsAllowed());
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, cpKeywords).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, scpCpKeywords).IsAllowed());
			// The posixAccount requirements fall back to the "PosixAccount" class name rather than
			// "Service-Connection-Point", each with its matching OneLevel right.
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, posixUserUid).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserUid).IsAllowed());
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, posixUserUnixUid).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserUnixUid).IsAllowed());
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, posixUserGid).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserGid).IsAllowed());
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, posixUserLoginShell).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserLoginShell).IsAllowed());
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, posixUserHomeDir).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserHomeDir).IsAllowed());
			isAllowed = isAllowed
				&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, posixUserGecos).IsAllowed()
					|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserGecos).IsAllowed());
			// Local users add an eleventh requirement, so at most 22 queries run, two per
			// requirement.
			if (isLocalUser)
			{
				// This right uses the overload with no class name and only OneLevel scope. The
				// same object goes to both the usersEntry query and the Service-Connection-Point
				// query, unlike the earlier pairs, which use a Subtree right on usersEntry.
				AccessRight cpDescrption = AccessRight.WriteProperty("description", QueryScope.OneLevel);
				isAllowed = isAllowed
					&& ( AuthzManager.BuildQuery(m_accessCheckCache, trustee, usersEntry, cpDescrption).IsAllowed()
						|| AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, cpDescrption).IsAllowed());
			}

			// The result is true only when every requirement was granted by at least one of its
			// two queries.
			return isAllowed;
        }

        /// <summary>
        /// Determines whether the specified user has the permission to modify rfcPosixAccount profile or no any writeproperty permission granted for any attributes.
        /// 
        /// For Managed UNIX users, the following permissions are required to modify RFC2307 Attributes, 
        /// 		Write access to 'All RFC2307 Attributes' for Computers and Managed UNIX users
        /// 		Write access to 'cn' for Managed UNIX users
        /// 		Write access to 'keyword' for Managed UNIX users
        /// 		Write access to 'rdn' for Managed UNIX users
        /// </summary>
        public bool ModifyRfcPosixUserEffectiveRight(DirectoryEntry usersEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids, bool isLocalUser = false)
        {
            // This is assigned first because an out parameter must be set on every path, and it is
            // replaced by whatever IntersectSource returns after each step.
            sids = null;
            // These are per-step scratch arrays: adSids receives the SIDs from the usersEntry
            // query and scpSids those from the class fallback query.
            SecurityIdentifier[] adSids = null, scpSids = null;
            // These are the same ten rights as in ModifyRfcPosixUserRight. A change to one list
            // needs the same change in the other, or the plain and effective checks will disagree.
            AccessRight adRight = AccessRight.GenericRead(QueryScope.Subtree); // For computer
            AccessRight cpCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.Subtree);
            AccessRight cpRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.Subtree);
            AccessRight cpKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.Subtree);

            AccessRight posixUserUid = AccessRight.WriteProperty("uid", "posixAccount", QueryScope.Subtree);
            AccessRight posixUserUnixUid = AccessRight.WriteProperty("uidNumber", "posixAccount", QueryScope.Subtree);
            AccessRight posixUserGid = AccessRight.WriteProperty("gidNumber", "posixAccount", QueryScope.Subtree);
            AccessRight posixUserLoginShell = AccessRight.WriteProperty("loginShell", "posixAccount", QueryScope.Subtree);
            AccessRight posixUserHomeDir = AccessRight.WriteProperty("unixHomeDirectory", "posixAccount", QueryScope.Subtree);
            AccessRight posixUserGecos = AccessRight.WriteProperty("gecos", "posixAccount", QueryScope.Subtree);

            AccessRight scpAdRight = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight scpCpCn = AccessRight.WriteProperty("cn", "serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight scpCpRdn = AccessRight.WriteProperty("rdn", "serviceConnectionPoint", QueryScope.OneLevel);
            AccessRight scpCpKeywords = AccessRight.WriteProperty("keywords", "serviceConnectionPoint", QueryScope.OneLevel);

            AccessRight scpPosixUserUid = AccessRight.WriteProperty("uid", "posixAccount", QueryScope.OneLevel);
            AccessRight scpPosixUserUnixUid = AccessRight.WriteProperty("uidNumber", "posixAccount", QueryScope.OneLevel);
            AccessRight scpPosixUserGid = AccessRight.WriteProperty("gidNumber", "posixAccount", QueryScope.OneLevel);
            AccessRight scpPosixUserLoginShell = AccessRight.WriteProperty("loginShell", "posixAccount", QueryScope.OneLevel);
            AccessRight scpPosixUserHomeDir = AccessRight.WriteProperty("unixHomeDirectory", "posixAccount", QueryScope.OneLevel);
            AccessRight scpPosixUserGecos = AccessRight.WriteProperty("gecos", "posixAccount", QueryScope.OneLevel);

            // adSids is assigned only when the container query runs. scpSids is assigned only when
            // that query fails and the class query runs. scpSids is cleared after each step, so
            // when the container query succeeds it holds no class query result.
            bool isAllowed = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, adRight).IsAllowed(out adSids)
                || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, scpAdRight).IsAllowed(out scpSids);
            // UnionSource receives isAllowed along with both arrays, so it is called even after a
            // denial, and its result replaces adSids.
            adSids = UnionSource(isAllowed, adSids, scpSids);
            // The step's array is then combined with the running sids through IntersectSource,
            // which also receives isAllowed. This pair of calls follows every requirement, so sids
            // is recomputed after each step, whether it was evaluated or skipped.
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            // Once isAllowed is false, neither query runs, so adSids keeps its value from the last
            // evaluated step and scpSids stays cleared when passed to UnionSource.
            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, cpRdn).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, scpCpRdn).IsAllowed(out scpSids));
            // Every step keeps the order UnionSource, then IntersectSource. Swapping the two would
            // give IntersectSource the usersEntry SIDs alone, without the class-query SIDs.
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            // Order matters here, because evaluation stops at the first denial. Which queries run,
            // and which SIDs reach UnionSource, depend on where that denial falls in the sequence.
            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, cpCn).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, scpCpCn).IsAllowed(out scpSids));
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, cpKeywords).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, scpCpKeywords).IsAllowed(out scpSids));
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            // The same pattern repeats for each posixAccount attribute. The out arrays are reused
            // from step to step, and scpSids is cleared after each step.
            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, posixUserUid).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserUid).IsAllowed(out scpSids));
            // This follows the same pattern: the union of the step's two arrays, then its
            // combination with sids, then clearing scpSids.
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, posixUserUnixUid).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserUnixUid).IsAllowed(out scpSids));
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, posixUserGid).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserGid).IsAllowed(out scpSids));
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, posixUserLoginShell).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserLoginShell).IsAllowed(out scpSids));
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, posixUserHomeDir).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserHomeDir).IsAllowed(out scpSids));
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            // This is the last of the ten shared steps, so for a non-local user the sids produced
            // after it is what the caller receives.
            isAllowed = isAllowed
                && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, posixUserGecos).IsAllowed(out adSids)
                    || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "PosixAccount", m_session, resourceDomain, scpPosixUserGecos).IsAllowed(out scpSids));
            adSids = UnionSource(isAllowed, adSids, scpSids);
            sids = IntersectSource(isAllowed, sids, adSids);
            scpSids = null;

            // scpSids is null on entry because the previous step cleared it, and nothing reads it
            // after this block, so no clearing follows here.
            if (isLocalUser)
            {
                // This is the same OneLevel right with no class name as in
                // ModifyRfcPosixUserRight, sent to both the usersEntry effective query and the
                // Service-Connection-Point one.
                AccessRight cpDescrption = AccessRight.WriteProperty("description", QueryScope.OneLevel);
                // These calls collect the description SIDs into adSids and scpSids, which are
                // combined below.
                isAllowed = isAllowed
                    && (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, usersEntry, cpDescrption).IsAllowed(out adSids)
                        || AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Service-Connection-Point", m_session, resourceDomain, cpDescrption).IsAllowed(out scpSids));
                // This happens only for local users and applies the same UnionSource then
                // IntersectSource order, so the description SIDs join sids like every other step.
                adSids = UnionSource(isAllowed, adSids, scpSids);
                sids = IntersectSource(isAllowed, sids, adSids);
            }

            // isAllowed is true only if every requirement in the sequence was granted, and sids
            // holds whatever the last IntersectSource call returned.
            return isAllowed;
        }

        /// <summary>
        /// Determines whether the specified user has the permission to modify rfcScpUser privilege or cannot modify the profile when directoryEntry is 'Users' container.
        /// </summary>
        public static bool ModifyRfcScpUserRightByTokenGroup(Connection conn, DirectoryEntry usersEntry, DirectoryEntry trustee, bool isLocalUser = false)
        {
            // The right depends on isLocalUser and comes from
            // GetModifyRfcScpUserRightForUsersContainer. The permission checked here is therefore
            // defined there, not by the lists in the two methods above.
            AccessRight modifyRfcScpUser = GetModifyRfcScpUserRightForUsersContainer(isLocalUser);
            // This is a single query with no class-level fallback, checked only on usersEntry. It
            // uses the supplied Connection instead of m_accessCheckCache and m_session, which lets
            // the method be static.
            return AuthzManager.BuildQuery(conn, trustee, usersEntry, modifyRfcScpUser).IsAllowed();
        }
    }
}

#endregion
