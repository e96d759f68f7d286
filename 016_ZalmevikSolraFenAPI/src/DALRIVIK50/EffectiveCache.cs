/*
 * Memoizes directory and authorization-store lookups for one Cims session, so that repeated
 * requests for the same object do not query Active Directory again. Each read method first checks
 * one of the private dictionaries declared at the end of the class. On a miss it asks the session,
 * an ADForest connection or the zone and role objects, then stores what it got, including null and
 * not-found answers. Lookups by SID and by trustee DN feed each other: whichever path loads a user
 * or group also indexes it under the other key. Zone, computer and role entries sit in holder
 * classes whose bind flags tell a value cached as null apart from one never cached, and the nested
 * AdObject types copy the needed attributes into plain properties. The iterator methods store a
 * list only once the caller has enumerated it to the end, and the outer dictionaries are only
 * added to or overwritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util;
using ADForest = Zalmevik.Cfw.DirectoryServices.ActiveDirectory.ADForest;
using AD = Zalmevik.SolraFen.Util.AD;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// The cache of all found objects in the searching result such as users, groups and zones
    /// </summary>
    internal class EffectiveCache
    {
        /// <summary>
        /// The constructor of query result cache
        /// </summary>
        /// <param name="cims">the DALRIVIK SDK object, from which we can get credential, target domain name and so on</param>
        internal EffectiveCache(Cims cims)
        {
            // The session supplies everything that reaches the directory: the user name and
            // password for forest connections, the domain controller for a domain, and the SID
            // search used by MatchBySid.
            m_cims = cims;
        }

        /// <summary>
        /// Create or get ADForest object with specific domain controller
        /// </summary>
        /// <param name="server">the domain controller</param>
        /// <returns></returns>
        private ADForest GetForest(string server)
        {
            ADForest forest = null;
            // Forests are keyed by server name, case-insensitively. The first request for a server
            // creates the forest and connects it with the session's credentials before storing it,
            // so if Connect throws, nothing is cached and the next call tries again.
            if (m_forests.ContainsKey(server))
                forest = m_forests[server];
            else
            {
                forest = Cims.GetADForest(server);
                forest.Connect(m_cims.UserName, m_cims.Password);
                m_forests.Add(server, forest);
            }
            return forest;
        }

        /// <summary>
        /// Static, so one attribute list is shared by every EffectiveCache instance; it stays null
        /// until SidSearchRequiredAttributes is first read.
        /// </summary>
        private static string[] g_sidSearchRequiredAttributes;
        private static string[] SidSearchRequiredAttributes
        {
            get
            {
                if (g_sidSearchRequiredAttributes == null)
                {
                    // The SID search runs before the object's class is known, so it asks for the
                    // union of the user and group attribute lists; that way either User.Get or
                    // Group.Get can be built from the same result. The HashSet keeps a name both
                    // lists share only once.
                    var attributes = new HashSet<string>();
                    attributes.UnionWith(API.User.RequiredAttributes);
                    attributes.UnionWith(API.Group.RequiredAttributes);
                    g_sidSearchRequiredAttributes = attributes.ToArray();
                }
                return g_sidSearchRequiredAttributes;
            }
        }

        /// <summary>
        /// Find AD object according to given SID
        /// </summary>
        /// <param name="sid">the SID string</param>
        /// <returns>the found object</returns>
        private SidMatch MatchBySid(string sid)
        {
            // target stays null unless the result is a user or a group; notExist records whether
            // the directory answered that no such SID exists.
            System.DirectoryServices.SearchResult result = null;
            AdObject target = null;
            var notExist = false;
            try
            {
                result = m_cims.SearchBySid(sid, SidSearchRequiredAttributes);
                // notExist becomes true only when the search itself completed and returned no
                // entry. If an exception is thrown below, this line is skipped and notExist stays
                // false.
                notExist = (result == null);
            }
            catch (COMException e)
            {
                // COM and application exceptions are logged and swallowed. The resulting match
                // then has a null target and NotExist false, which callers can tell apart from a
                // confirmed absence.
                Trace.Warning("Failed to load object from SID {0}: {1}", sid, e);
            }
            catch (ApplicationException e)
            {
                Trace.Warning("Failed to load object from SID {0}: {1}", sid, e);
            }
            if (result != null)
            {
                // user is tested before group, so an object whose objectClass list holds both
                // values becomes a User. Any other class, or a missing objectClass, leaves target
                // null.
                var objectClass = Zalmevik.SolraFen.Util.AD.DirectoryEntryEx.GetProperties(result, "objectClass");
                if (objectClass != null && objectClass.Count > 0)
                {
                    if (objectClass.Contains("user"))
                        target = User.Get(result);
                    else if (objectClass.Contains("group"))
                        target = Group.Get(result);
                }
            }
            // The match is stored whatever the outcome, including after a swallowed exception.
            // IsNotExist and GetObjectBySid only call MatchBySid on a miss, so each SID is
            // searched at most once through them.
            var match = new SidMatch(target, notExist);
            m_sid2UserGroup[sid] = match;
            // The loaded object is also indexed by its DN so that TryGetTrustee can find it. An
            // existing trustee entry for that DN is kept rather than replaced.
            if (target != null && !string.IsNullOrEmpty(target.Dn) && !m_trustee.ContainsKey(target.Dn))
                m_trustee.Add(target.Dn, target);
            return match;
        }

        /// <summary>
        /// Returns true only when the SID search ran and found nothing. A lookup that failed, or
        /// that found an object of another class, gives false. The first call for a SID performs
        /// the search.
        /// </summary>
        internal bool IsNotExist(string sid)
        {
            SidMatch match;
            if (!m_sid2UserGroup.TryGetValue(sid, out match))
                match = MatchBySid(sid);
            return match.NotExist;
        }

        /// <summary>
        /// Returns null in three cases: the SID is absent, the lookup failed, or the object is
        /// neither a user nor a group. Use IsNotExist to tell these apart.
        /// </summary>
        internal AdObject GetObjectBySid(string sid)
        {
            SidMatch match;
            if (!m_sid2UserGroup.TryGetValue(sid, out match))
                match = MatchBySid(sid);
            return match.Target;
        }

        internal bool TryGetPrimaryUser(IHierarchicalZone zone, string sid, out UserProfile profileCache)
        {
            // The key joins the zone's DN and the SID with a newline, and the dictionary compares
            // it case-insensitively. For example, zone "CN=Z1,DC=example,DC=com" and SID
            // "S-1-5-21-1-2-3-1001" give "CN=Z1,DC=example,DC=com\nS-1-5-21-1-2-3-1001".
            var key = string.Format("{0}\n{1}", AD.DirectoryServices.GetDNFromLdapPath(zone.ADsPath), sid);
            return m_primaryUsers.TryGetValue(key, out profileCache);
        }

        internal void SetPrimaryUser(IHierarchicalZone zone, string sid, System.DirectoryServices.SearchResult result)
        {
            UserProfile profile = null;
            // A null search result stores a null profile. TryGetPrimaryUser then returns true with
            // a null profile, marking the pair as already looked up and empty.
            if (result != null)
                profile = UserProfile.Get(result);
            var key = string.Format("{0}\n{1}", AD.DirectoryServices.GetDNFromLdapPath(zone.ADsPath), sid);
            m_primaryUsers[key] = profile;
        }

        internal bool TryResolveFsp(string dn, out string resolvedDn, out bool isTrusteeOrphaned, out bool isSucceed)
        {
            // On a miss all three out values keep these defaults (null, false, false); only the
            // return value says whether an entry existed.
            resolvedDn = null;
            isTrusteeOrphaned = isSucceed = false;

            ResolvedFsp resolved;
            var match = m_fspResolve.TryGetValue(dn, out resolved);
            if (match)
            {
                resolvedDn = resolved.ResolvedDn;
                isTrusteeOrphaned = resolved.IsTrusteeOrphaned;
                isSucceed = resolved.IsSucceed;
            }
            return match;
        }

        internal void SetResolveFsp(string dn, string resolvedDn, bool isTrusteeOrphaned, bool isSucceed)
        {
            // A later call for the same DN replaces the earlier record, and DNs are compared
            // case-insensitively.
            var resolve = new ResolvedFsp();
            resolve.ResolvedDn = resolvedDn;
            resolve.IsTrusteeOrphaned = isTrusteeOrphaned;
            resolve.IsSucceed = isSucceed;
            m_fspResolve[dn] = resolve;
        }

        internal bool TryGetTrustee(string dn, out AdObject trustee)
        {
            // Can return true with a null trustee when SetTrustee stored null, meaning the DN was
            // looked up and yielded nothing.
            return m_trustee.TryGetValue(dn, out trustee);
        }

        internal void SetTrustee(string dn, DirectoryEntry entry)
        {
            // A null entry is stored as null so that TryGetTrustee reports the DN as already
            // known.
            if (entry == null)
            {
                m_trustee[dn] = null;
                return;
            }

            // If objectClass holds neither user nor group, nothing is stored for the DN, and
            // TryGetTrustee keeps returning false for it.
            var objectClass = AD.DirectoryEntryEx.GetProperties(entry, "objectClass");
            if (objectClass != null && objectClass.Count > 0)
            {
                if (objectClass.Contains("user"))
                {
                    var user = User.Get(entry);
                    m_trustee[dn] = user;
                    // The trustee map is overwritten, but the SID map keeps its first entry; a SID
                    // already resolved through MatchBySid or an earlier SetTrustee is left
                    // untouched.
                    if (user.Sid != null && !m_sid2UserGroup.ContainsKey(user.Sid.ToString()))
                        m_sid2UserGroup.Add(user.Sid.ToString(), new SidMatch(user, false));
                }
                else if (objectClass.Contains("group"))
                {
                    var grp = Group.Get(entry);
                    m_trustee[dn] = grp;
                    if (grp.Sid != null && !m_sid2UserGroup.ContainsKey(grp.Sid.ToString()))
                        m_sid2UserGroup.Add(grp.Sid.ToString(), new SidMatch(grp, false));
                }
            }
        }

        internal void SetTrustee(string dn, System.DirectoryServices.SearchResult result)
        {
            // Same flow as the DirectoryEntry overload, for search results: null is cached, user
            // is tested before group, and the SID map is filled only where it has no entry yet.
            if (result == null)
            {
                m_trustee[dn] = null;
                return;
            }

            var objectClass = AD.DirectoryEntryEx.GetProperties(result, "objectClass");
            if (objectClass != null && objectClass.Count > 0)
            {
                if (objectClass.Contains("user"))
                {
                    var user = User.Get(result);
                    m_trustee[dn] = user;
                    if (user.Sid != null && !m_sid2UserGroup.ContainsKey(user.Sid.ToString()))
                        m_sid2UserGroup.Add(user.Sid.ToString(), new SidMatch(user, false));
                }
                else if (objectClass.Contains("group"))
                {
                    var grp = Group.Get(result);
                    m_trustee[dn] = grp;
                    if (grp.Sid != null && !m_sid2UserGroup.ContainsKey(grp.Sid.ToString()))
                        m_sid2UserGroup.Add(grp.Sid.ToString(), new SidMatch(grp, false));
                }
            }
        }

        internal void SetTrustee(string dn, AdObject trustee)
        {
            // Any AdObject, or null, is stored as given. Only User and Group values also feed the
            // SID map, because only they carry a Sid.
            m_trustee[dn] = trustee;
            if (trustee != null && trustee is User)
            {
                var user = (User)trustee;
                if (user.Sid != null && !m_sid2UserGroup.ContainsKey(user.Sid.ToString()))
                    m_sid2UserGroup.Add(user.Sid.ToString(), new SidMatch(user, false));
            }
            else if (trustee != null && trustee is Group)
            {
                var grp = (Group)trustee;
                if (grp.Sid != null && !m_sid2UserGroup.ContainsKey(grp.Sid.ToString()))
                    m_sid2UserGroup.Add(grp.Sid.ToString(), new SidMatch(grp, false));
            }
        }

        /// <summary>
        /// Retrieve the parent zone, from cache if avaliable otherwise through DALRIVIK SDK API
        /// </summary>
        /// <param name="zone">the child zone</param>
        /// <returns>the parent zone</returns>
        internal IHierarchicalZone GetParentZone(IHierarchicalZone zone)
        {
            // Parents are cached by the zone's FullName, using the default case-sensitive
            // comparer. A null parent is cached too, so zone.Parent is read at most once per name.
            var path = zone.FullName;
            if (m_hzones.ContainsKey(path))
                return m_hzones[path];

            var parent = zone.Parent;
            m_hzones.Add(path, parent);
            return parent;
        }

        /// <summary>
        /// The cached effective zag list, returned zag objects are valid as usable
        /// </summary>
        internal IDictionary<string, List<IRoleAssignment>> Zags { get { return m_zone2Zags; } }
        internal IEnumerable<IRoleAssignment> GetZags(IComputerRole az)
        {
            // Roles are keyed by name and zone; for example, name "Admins" in a zone whose
            // FullName is "Z1" gives "az:Admins@Z1". A null role gives an empty key, which skips
            // the cache lookup.
            var key = az != null ? string.Format("az:{0}@{1}", az.Name, az.Zone.FullName) : string.Empty;
            List<IRoleAssignment> zags = null;
            // Cache hit: replays the stored list without touching the role.
            if (!string.IsNullOrEmpty(key) && Zags.TryGetValue(key, out zags))
            {
                foreach (var zag in zags)
                    yield return zag;
            }
            else
            {
                // Cache miss: each group assignment is passed to the caller as soon as it is read.
                // The list is stored only after the last item, so if enumeration stops early
                // nothing is cached and the next call reads the role again.
                zags = new List<IRoleAssignment>();
                foreach (IRoleAssignment zag in az.GetAccessGroups())
                {
                    zags.Add(zag);
                    yield return zag;
                }
                // Between yields another enumeration of the same key can run to completion and
                // store its list first; this check keeps that list instead of adding a duplicate
                // key, which would throw.
                if (!Zags.ContainsKey(key))
                    Zags.Add(key, zags);
            }
        }

        /// <summary>
        /// The cached effective assignment list, returned asg objects are valid as usable
        /// </summary>
        internal IDictionary<string, List<IRoleAssignment>> UserAsgs { get { return m_zone2Asgs; } }
        internal IEnumerable<IRoleAssignment> GetUserAsgs(IComputerRole az)
        {
            // Same key scheme and lazy fill as GetZags, but for the role's user assignments, kept
            // in a separate dictionary.
            var key = az != null ? string.Format("az:{0}@{1}", az.Name, az.Zone.FullName) : string.Empty;
            List<IRoleAssignment> asgs = null;
            if (!string.IsNullOrEmpty(key) && UserAsgs.TryGetValue(key, out asgs))
            {
                foreach (var asg in asgs)
                    yield return asg;
            }
            else
            {
                asgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in az.GetUsers())
                {
                    asgs.Add(asg);
                    yield return asg;
                }
                // Guards against a concurrent enumeration of the same role having already stored
                // its list, exactly as in GetZags.
                if (!UserAsgs.ContainsKey(key))
                    UserAsgs.Add(key, asgs);
            }
        }

        /// <summary>
        /// The cached effective assignment list to any authenticated user, returned invalid asg objects as partial usable
        /// </summary>
        internal IEnumerable<IRoleAssignment> GetAsgsToAll(IComputerRole az)
        {
            var key = az != null ? string.Format("az:{0}@{1}", az.Name, az.Zone.FullName) : string.Empty;
            // A null role yields nothing and caches nothing.
            if (string.IsNullOrEmpty(key))
                yield break;
            List<IRoleAssignment> asgsCache = null;
            if (m_zone2AsgsToAll.TryGetValue(key, out asgsCache))
            {
                foreach (var asg in asgsCache)
                    yield return asg;
            }
            else
            {
                asgsCache = new List<IRoleAssignment>();
                // The role must be a concrete ComputerRole, because the cast is needed to reach
                // GetScope; any other IComputerRole implementation throws here.
                var cf = ((ComputerRole)az).GetScope();
                // With no scope the empty list is still cached, so later calls for this role
                // return nothing without asking again.
                if (cf != null)
                {
                    // Selects the assignments within the role's scope that target the all-AD-users
                    // principal type, using the filter of the store the scope belongs to.
                    var filter = cf.Store.GetAssignmentFilter().InScope(cf)
                        .AssignedToPrincipals(new TrusteeType[] { TrusteeType.AllADUsers });
                    var asgs = RoleAssignments.Create(filter);
                    foreach (IRoleAssignment asg in asgs)
                    {
                        asgsCache.Add(asg);
                        yield return asg;
                    }
                }
                // Stored only after the assignments have been fully enumerated; this dictionary
                // compares keys case-insensitively, unlike the ones used by GetZags and
                // GetUserAsgs(IComputerRole).
                if (!m_zone2AsgsToAll.ContainsKey(key))
                    m_zone2AsgsToAll.Add(key, asgsCache);
            }
        }

        /// <summary>
        /// The cached effective computer role list
        /// </summary>
        internal IDictionary<string, List<IComputerRole>> ComputerRoles { get { return m_zone2Azs; } }
        internal IEnumerable<IComputerRole> GetComputerRoles(IHierarchicalZone hz)
        {
            // Computer roles are cached by zone FullName. Like the assignment iterators, this one
            // stores its list only after the caller has read it to the end.
            var key = hz.FullName;
            if (ComputerRoles.ContainsKey(key))
            {
                foreach (var az in ComputerRoles[key])
                    yield return az;
            }
            else
            {
                var zones = new List<IComputerRole>();
                foreach (IComputerRole az in hz.GetComputerRoles())
                {
                    zones.Add(az);
                    yield return az;
                }
                if (!ComputerRoles.ContainsKey(key))
                    ComputerRoles.Add(key, zones);
            }
        }

        /// <summary>
        /// The cached AD object which is the member of group
        /// </summary>
        internal IDictionary<string, List<User>> GroupMemberUsers { get { return m_group2Members; } }
        /// <summary>
        /// Filled together with GroupMemberUsers by CacheNestedMember. It holds every member DN
        /// returned, while GroupMemberUsers holds only the non-computer members as User objects.
        /// </summary>
        internal IDictionary<string, HashSet<string>> GroupMemberDNs { get { return m_gorup2MemberDNs; } }
        internal IEnumerable<User> GetGroupMemberUsers(string groupDn)
        {
            // On a miss the members are loaded all at once before the first yield, so the stored
            // lists are complete even if the caller stops early.
            if (!GroupMemberUsers.ContainsKey(groupDn))
            {
                // The domain controller is chosen from the domain named in the group's DN, and a
                // forest connection is made to it with the session's credentials.
                var dcOnDomain = m_cims.GetDcOnDomain(AD.DirectoryServices.GetDomainNameFromDN(groupDn));
                var forest = Cims.GetADForest(dcOnDomain);
                forest.Connect(m_cims.UserName, m_cims.Password);
                using (var dsObj = forest.GetDirectoryObject(Cfw.DirectoryServices.DistinguishedName.Get(groupDn)))
                {
                    // Fills both member maps for the group; afterwards the GroupMemberUsers
                    // indexer below is certain to find the key.
                    CacheNestedMember(groupDn, dsObj);
                    foreach (var member in GroupMemberUsers[groupDn])
                        yield return member;
                }
            }
            else
            {
                foreach (var member in GroupMemberUsers[groupDn])
                    yield return member;
            }
        }

        private void CacheNestedMember(string groupDn, Cfw.DirectoryServices.DirectoryObject dsObj)
        {
            // Does nothing if the group's member DNs are already cached, so a group is expanded at
            // most once through this method.
            if (!GroupMemberDNs.ContainsKey(groupDn))
            {
                var dns = new HashSet<string>();
                var users = new List<User>();
                // The empty collections are registered first and then filled in place, because the
                // maps hold the same instances.
                GroupMemberDNs.Add(groupDn, dns);
                GroupMemberUsers.Add(groupDn, users);

                // Asks the directory object for members of the User class type only.
                foreach (var member in Cfw.DirectoryServices.Group.GetMembers(dsObj, new Cfw.DirectoryServices.ClassType[] { Cfw.DirectoryServices.ClassType.User }))
                {
                    var memberDn = member.DN.ToString();
                    if (!dns.Contains(memberDn))
                        dns.Add(memberDn);
                    // Every member DN is recorded for membership tests, but members of the
                    // Computer class type are left out of the user list.
                    if (member.ClassType != Cfw.DirectoryServices.ClassType.Computer)
                        users.Add(User.Get(member.DirectoryEntry));
                }
            }
        }

        /// <summary>
        /// Check whether group is a domain local group and do not belong to the destination domain
        /// </summary>
        /// <param name="groupDn">the dn of group</param>
        /// <param name="computerDn">the dn of destination computer</param>
        /// <returns>true if group is an external domain local group, otherwise false</returns>
        private HashSet<string> m_domainLocalGroup = new HashSet<string>();
        internal bool IsExternalDomainLocalGroup(string groupDn, string computerDn)
        {
            // Both domains are taken from the DNs. When they match, the method returns false
            // without contacting the directory.
            var groupDomain = AD.DirectoryServices.GetDomainNameFromDN(groupDn);
            var computerDomain = AD.DirectoryServices.GetDomainNameFromDN(computerDn);
            if (!groupDomain.Equals(computerDomain, StringComparison.CurrentCultureIgnoreCase))
            {
                // Only positive answers are remembered. A group found not to be domain local is
                // looked up again on each call.
                if (m_domainLocalGroup.Contains(groupDn))
                    return true;

                var dcOnDomain = m_cims.GetDcOnDomain(AD.DirectoryServices.GetDomainNameFromDN(groupDn));
                using (var entry = GetForest(dcOnDomain).GetDirectoryObject(Cfw.DirectoryServices.DistinguishedName.Get(groupDn)))
                {
                    // Reads the first groupType value as an int; the group must carry that
                    // attribute.
                    var gt = (int)AD.DirectoryEntryEx.GetProperties(entry.DirectoryEntry, "groupType")[0];
                    // A set bit 4 in groupType is what this method treats as a domain local group.
                    // For example, a groupType whose value includes 4 returns true and adds the DN
                    // to m_domainLocalGroup.
                    if ((gt & 4) != 0)
                    {
                        m_domainLocalGroup.Add(groupDn);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Search whether the specified group has member of specific object
        /// </summary>
        /// <param name="groupDn">the dn of group</param>
        /// <param name="memberDn">the dn of member</param>
        /// <param name="skipExternalDomainLocalGroups">whether to skip the domain local group outside of the computer's domain</param>
        /// <returns>true if group has specified member, otherwise false</returns>
        private readonly Dictionary<string, HashSet<string>> m_hasMemberCache = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Per-pair answers: for a group DN, the member DNs found to be members and those found not
        /// to be. HasMember consults them only when the group's full member set is not cached.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> m_nonMemberCache = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Parent zones keyed by child FullName, read and filled by GetParentZone.
        /// </summary>
        private Dictionary<string, IHierarchicalZone> m_hzones = new Dictionary<string, IHierarchicalZone>();
        internal bool HasMember(string groupDn, string memberDn, bool skipExternalDomainLocalGroups)
        {
            // dns is reused for three successive lookups: the full member set, then the positive
            // set, then the negative set.
            HashSet<string> dns = null;
            if (skipExternalDomainLocalGroups)
            {
                // The member's DN takes the place of the computer DN, so a group counts as
                // external when its domain differs from the member's. For example, a domain local
                // group in a.example with a member in b.example returns false before any
                // membership lookup.
                if (IsExternalDomainLocalGroup(groupDn, memberDn))
                    return false;
            }
            // Once the full member set is loaded it is authoritative, and the answer comes from it
            // alone.
            if (GroupMemberDNs.TryGetValue(groupDn, out dns))
            {
                return dns.Contains(memberDn);
            }
            if (m_hasMemberCache.TryGetValue(groupDn, out dns))
            {
                if (dns.Contains(memberDn))
                    return true;
            }
            if (m_nonMemberCache.TryGetValue(groupDn, out dns))
            {
                if (dns.Contains(memberDn))
                    return false;
            }
            // Slow path: expands the group through the domain controller of its domain, using the
            // forest cached by GetForest, then tests the member against the fresh set.
            var match = false;
            var dcOnDomain = m_cims.GetDcOnDomain(AD.DirectoryServices.GetDomainNameFromDN(groupDn));
            using (var entry = GetForest(dcOnDomain).GetDirectoryObject(Cfw.DirectoryServices.DistinguishedName.Get(groupDn)))
            {
                CacheNestedMember(groupDn, entry);
                match = GroupMemberDNs[groupDn].Contains(memberDn);
            }

            // The answer goes into the positive or the negative per-pair cache, creating that
            // group's set on first use.
            var dict = match ? m_hasMemberCache : m_nonMemberCache;
            HashSet<string> cachedDns = null;
            if (!dict.TryGetValue(groupDn, out cachedDns))
            {
                cachedDns = new HashSet<string>();
                dict.Add(groupDn, cachedDns);
            }
            cachedDns.Add(memberDn);
            return match;
        }

        /// <summary>
        /// Check whether the specific role has been cached by specific role
        /// </summary>
        /// <param name="role">the role object</param>
        /// <returns>true if query result is cached for this role, otherwise false</returns>
        internal bool ContainsPams(IRole role)
        {
            // Role-keyed caches use the GUID in "D" format, 32 hex digits in hyphenated groups.
            // Roles that share a GUID therefore share one entry.
            string key = role.Guid.ToString("D");
            return m_role2Pams.ContainsKey(key);
        }

        /// <summary>
        /// Get dzpam objects of specified role from cache
        /// </summary>
        /// <param name="role">the specified role object</param>
        /// <returns>cached query results</returns>
        internal IEnumerable<Zalmevik.SolraFen.API.Dz.Pam> GetPams(IRole role)
        {
            string key = role.Guid.ToString("D");
            // Uses the dictionary indexer, which throws KeyNotFoundException for an uncached role;
            // call ContainsPams first.
            return m_role2Pams[key];
        }

        /// <summary>
        /// Cache the query results which are the dzpam objects of specified role
        /// </summary>
        /// <param name="role">the specified role object</param>
        /// <param name="pams">the query results</param>
        internal void AddPams(IRole role, List<Zalmevik.SolraFen.API.Dz.Pam> pams)
        {
            string key = role.Guid.ToString("D");
            // Replaces any list already stored for the role. The list is kept by reference, so
            // later changes the caller makes to it show up in the cache.
            if (m_role2Pams.ContainsKey(key))
                m_role2Pams[key] = pams;
            else
                m_role2Pams.Add(key, pams);
        }

        internal bool ContainsCmds(IRole role)
        {
            // Same GUID "D" key scheme as the pam cache, over a separate dictionary of command
            // lists.
            string key = role.Guid.ToString("D");
            return m_role2Cmds.ContainsKey(key);
        }

        internal IEnumerable<Command> GetCmds(IRole role)
        {
            // Throws KeyNotFoundException when the role has no cached commands; check ContainsCmds
            // first.
            string key = role.Guid.ToString("D");
            return m_role2Cmds[key];
        }

        internal void AddCmds(IRole role, List<Command> cmds)
        {
            // Adds the command list, or replaces it if one is already stored for the role; it is
            // stored by reference.
            string key = role.Guid.ToString("D");
            if (m_role2Cmds.ContainsKey(key))
                m_role2Cmds[key] = cmds;
            else
                m_role2Cmds.Add(key, cmds);
        }

        internal bool ContainsSshRights(IRole role)
        {
            // Reports whether SSH rights were cached for the role's GUID.
            string key = role.Guid.ToString("D");
            return m_role2Sshs.ContainsKey(key);
        }

        internal IEnumerable<Ssh> GetSshRights(IRole role)
        {
            // Throws KeyNotFoundException for an uncached role; ContainsSshRights must be true
            // first.
            string key = role.Guid.ToString("D");
            return m_role2Sshs[key];
        }

        internal void AddSshRights(IRole role, List<Ssh> sshs)
        {
            // Adds the SSH rights, or overwrites an existing entry; the list is kept by reference.
            string key = role.Guid.ToString("D");
            if (m_role2Sshs.ContainsKey(key))
                m_role2Sshs[key] = sshs;
            else
                m_role2Sshs.Add(key, sshs);
        }

        internal bool ContainsWindowsDesktops(IRole role)
        {
            // Reports whether a Windows desktop list was cached for the role's GUID.
            string key = role.Guid.ToString("D");
            return m_role2WindowsDesktops.ContainsKey(key);
        }

        internal IEnumerable<WindowsDesktop> GetWindowsDesktops(IRole role)
        {
            // Indexer lookup that throws for an uncached role; guard with ContainsWindowsDesktops.
            string key = role.Guid.ToString("D");
            return m_role2WindowsDesktops[key];
        }

        internal void AddWindowsDesktops(IRole role, List<WindowsDesktop> windowsDesktops)
        {
            // Adds the desktop list, or replaces the one already cached for the same GUID.
            string key = role.Guid.ToString("D");
            if (m_role2WindowsDesktops.ContainsKey(key))
                m_role2WindowsDesktops[key] = windowsDesktops;
            else
                m_role2WindowsDesktops.Add(key, windowsDesktops);
        }

        internal bool ContainsWindowsApplications(IRole role)
        {
            // Reports whether a Windows application list was cached for the role's GUID.
            string key = role.Guid.ToString("D");
            return m_role2WindowsApplications.ContainsKey(key);
        }

        internal IEnumerable<WindowsApplication> GetWindowsApplications(IRole role)
        {
            // Throws KeyNotFoundException when nothing is cached; guard with
            // ContainsWindowsApplications.
            string key = role.Guid.ToString("D");
            return m_role2WindowsApplications[key];
        }

        internal void AddWindowsApplications(IRole role, List<WindowsApplication> windowsApplications)
        {
            // Adds the application list, or replaces the one already cached for the same GUID.
            string key = role.Guid.ToString("D");
            if (m_role2WindowsApplications.ContainsKey(key))
                m_role2WindowsApplications[key] = windowsApplications;
            else
                m_role2WindowsApplications.Add(key, windowsApplications);
        }

        internal bool ContainsNetworkAccesses(IRole role)
        {
            // Reports whether a network access list was cached for the role's GUID.
            string key = role.Guid.ToString("D");
            return m_role2NetworkAccesses.ContainsKey(key);
        }

        internal IEnumerable<NetworkAccess> GetNetworkAccesses(IRole role)
        {
            // Throws KeyNotFoundException when nothing is cached; guard with
            // ContainsNetworkAccesses.
            string key = role.Guid.ToString("D");
            return m_role2NetworkAccesses[key];
        }

        internal void AddNetworkAccesses(IRole role, List<NetworkAccess> networkAccesses)
        {
            // Adds the network access list, or replaces the one already cached for the same GUID.
            string key = role.Guid.ToString("D");
            if (m_role2NetworkAccesses.ContainsKey(key))
                m_role2NetworkAccesses[key] = networkAccesses;
            else
                m_role2NetworkAccesses.Add(key, networkAccesses);
        }

        /// <summary>
        /// Exposes the computer dictionary directly; callers read and fill it themselves, and keys
        /// are compared case-sensitively.
        /// </summary>
        internal IDictionary<string, HierarchicalZoneComputer> Computers { get { return m_computers; } }
        /// <summary>
        /// Also exposed for callers to fill, mapping a path to a flag with the default
        /// case-sensitive comparer.
        /// </summary>
        internal IDictionary<string, bool> IsComputerZone { get { return m_mzPaths; } }

        internal Group GetAzGroup(ComputerRole az)
        {
            Group grp = null;
            DirectoryEntry entry;
            // Groups are cached by the role's FullName, case-insensitively, so az.GetGroup runs at
            // most once per name.
            if (!m_azGroups.TryGetValue(az.FullName, out grp))
            {
                // A using statement accepts a null entry. When the entry is not null it is
                // disposed after Group.Get has copied its values into the Group object.
                using (entry = az.GetGroup())
                {
                    if (entry != null)
                    {
                        grp = Group.Get(entry);
                        m_azGroups.Add(az.FullName, grp);
                    }
                    else
                    {
                        // A role without a group is cached as null, so later calls return null
                        // without asking the role again.
                        m_azGroups.Add(az.FullName, null);
                    }
                }
            }
            return grp;
        }
        private readonly Dictionary<string, Group> m_azGroups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);

        internal bool TryGetZone(string zoneDn, out ZoneObjectCache zone)
        {
            // Returns true only when SetZone has been called for this DN. The zone it yields may
            // be null if null was stored.
            zone = null;
            var find = false;
            ZoneCache value;
            if (m_zones.TryGetValue(zoneDn, out value))
            {
                if (value.IsZoneObjectBound)
                {
                    zone = value.ZoneObject;
                    find = true;
                }
            }
            return find;
        }

        internal void SetZone(string zoneDn, ZoneObjectCache zone)
        {
            ZoneCache value;
            // Creates the zone's holder on first use. The holder is shared with the store,
            // application and assignment caches for the same DN.
            if (!m_zones.TryGetValue(zoneDn, out value))
            {
                value = new ZoneCache();
                m_zones.Add(zoneDn, value);
            }
            value.ZoneObject = zone;
        }

        /// <summary>
        /// Get DZ store from cache
        /// </summary>
        /// <param name="zoneDn">the zone DN</param>
        /// <param name="store">StoreObjectCache represent the DZ store</param>
        /// <returns>true if DZ store exists, false otherwise</returns>
        internal bool TryGetDzStore(string zoneDn, out StoreObjectCache store)
        {
            // The bind flag, not the value, decides the result: a store cached as null returns
            // true with a null store.
            store = null;
            var find = false;
            ZoneCache value;
            if (m_zones.TryGetValue(zoneDn, out value))
            {
                if (value.IsStoreBound)
                {
                    store = value.Store;
                    find = true;
                }
            }
            return find;
        }

        /// <summary>
        /// Put DZ store object into cache
        /// </summary>
        /// <param name="zoneDn">the zone DN</param>
        /// <param name="store">StoreObjectCache represent the DZ Store</param>
        internal void SetDzStore(string zoneDn, StoreObjectCache store)
        {
            // Setting the store marks it bound even when the value is null, recording that the
            // lookup already happened.
            ZoneCache value;
            if (!m_zones.TryGetValue(zoneDn, out value))
            {
                value = new ZoneCache();
                m_zones.Add(zoneDn, value);
            }
            value.Store = store;
        }

        internal bool TryGetAzApplication(string zoneDn, out System.DirectoryServices.SearchResult result)
        {
            // As with TryGetDzStore, a null application result cached by SetAzApplication still
            // counts as found.
            result = null;
            var find = false;
            ZoneCache value;
            if (m_zones.TryGetValue(zoneDn, out value))
            {
                if (value.IsAzApplicationBound)
                {
                    result = value.AzAppplication;
                    find = true;
                }
            }
            return find;
        }

        internal void SetAzApplication(string zoneDn, System.DirectoryServices.SearchResult result)
        {
            ZoneCache value;
            // Creates the holder if needed and records the search result, null included, as bound.
            if (!m_zones.TryGetValue(zoneDn, out value))
            {
                value = new ZoneCache();
                m_zones.Add(zoneDn, value);
            }
            value.AzAppplication = result;
        }

        internal IEnumerable<IRoleAssignment> GetAsgsToAll(IHierarchicalZone hz)
        {
            // Zone entries are keyed by the DN taken from the zone's ADsPath, the same key that
            // SetZone, SetDzStore and SetAzApplication use.
            var zoneDn = AD.DirectoryServices.GetDNFromLdapPath(hz.ADsPath);
            ZoneCache cache;
            if (!m_zones.TryGetValue(zoneDn, out cache))
            {
                cache = new ZoneCache();
                m_zones.Add(zoneDn, cache);
            }

            // All four zone assignment iterators share one bucketed assignment set. Once any of
            // them has run to completion, the others read their bucket from it.
            if (cache.IsAssignmentsBound)
            {
                List<IRoleAssignment> asgs;
                if (cache.Assignments.TryGetValue(ZoneCache.KEY_ALL_AD_USERS, out asgs))
                {
                    foreach (var asg in asgs)
                        yield return asg;
                }
            }
            else
            {
                // Unbound: reads every role assignment of the zone but yields only the
                // all-AD-users ones. The full set is kept so it can fill the shared cache.
                var asgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in hz.GetRoleAssignments())
                {
                    asgs.Add(asg);
                    if (asg.TrusteeType == API.TrusteeType.AllADUsers)
                        yield return asg;
                }
                // Another iterator over the same zone may have bound the assignments while this
                // one was suspended, so the set is stored only if none is bound yet.
                if (!cache.IsAssignmentsBound)
                    cache.SetAssignments(asgs);
            }
        }

        internal IEnumerable<IRoleAssignment> GetUserAsgs(IHierarchicalZone hz)
        {
            var zoneDn = AD.DirectoryServices.GetDNFromLdapPath(hz.ADsPath);
            ZoneCache cache;
            if (!m_zones.TryGetValue(zoneDn, out cache))
            {
                cache = new ZoneCache();
                m_zones.Add(zoneDn, cache);
            }

            // Goes through every bucket, including the one for users with no DN, and yields the
            // user-type assignments. The result matches the unbound path's filter.
            if (cache.IsAssignmentsBound)
            {
                foreach (KeyValuePair<string, List<IRoleAssignment>> pair in cache.Assignments)
                {
                    foreach (var asg in pair.Value)
                    {
                        if (asg.TrusteeType == API.TrusteeType.User)
                            yield return asg;
                    }
                }
            }
            else
            {
                // Unbound: the first full enumeration caches every type of assignment, not just
                // the user ones it yields.
                var cachedAsgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in hz.GetRoleAssignments())
                {
                    cachedAsgs.Add(asg);
                    if (asg.TrusteeType == API.TrusteeType.User)
                        yield return asg;
                }
                if (!cache.IsAssignmentsBound)
                    cache.SetAssignments(cachedAsgs);
            }
        }

        internal IEnumerable<IRoleAssignment> GetUserAsgs(IHierarchicalZone hz, string userDn)
        {
            // Called with a user DN, this overload reads the bucket for that DN from the same
            // zone-level cache.
            var zoneDn = AD.DirectoryServices.GetDNFromLdapPath(hz.ADsPath);
            ZoneCache cache;
            if (!m_zones.TryGetValue(zoneDn, out cache))
            {
                cache = new ZoneCache();
                m_zones.Add(zoneDn, cache);
            }

            if (cache.IsAssignmentsBound)
            {
                List<IRoleAssignment> asgs;
                // Buckets are keyed by TrusteeDn with a case-insensitive comparer, which matches
                // the OrdinalIgnoreCase test on the unbound path below.
                if (cache.Assignments.TryGetValue(userDn, out asgs))
                {
                    foreach (var asg in asgs)
                        yield return asg;
                }
            }
            else
            {
                var cachedAsgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in hz.GetRoleAssignments())
                {
                    cachedAsgs.Add(asg);
                    // Yields a user assignment only when its trustee DN equals userDn, ignoring
                    // case; the whole zone's assignments are still cached.
                    if (asg.TrusteeType == API.TrusteeType.User && userDn.Equals(asg.TrusteeDn, StringComparison.OrdinalIgnoreCase))
                        yield return asg;
                }
                if (!cache.IsAssignmentsBound)
                    cache.SetAssignments(cachedAsgs);
            }
        }

        internal IEnumerable<IRoleAssignment> GetZags(IHierarchicalZone hz)
        {
            // Group assignments come from the group bucket of the same zone-level assignment
            // cache.
            var zoneDn = AD.DirectoryServices.GetDNFromLdapPath(hz.ADsPath);
            ZoneCache cache;
            if (!m_zones.TryGetValue(zoneDn, out cache))
            {
                cache = new ZoneCache();
                m_zones.Add(zoneDn, cache);
            }

            if (cache.IsAssignmentsBound)
            {
                List<IRoleAssignment> asgs;
                if (cache.Assignments.TryGetValue(ZoneCache.KEY_AD_GROUP, out asgs))
                {
                    foreach (var asg in asgs)
                        yield return asg;
                }
            }
            else
            {
                // Unbound: all assignments are kept for the cache, but only group-type ones are
                // yielded.
                var asgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in hz.GetRoleAssignments())
                {
                    asgs.Add(asg);
                    if (asg.TrusteeType == API.TrusteeType.Group)
                        yield return asg;
                }
                if (!cache.IsAssignmentsBound)
                    cache.SetAssignments(asgs);
            }
        }

        internal IEnumerable<IRoleAssignment> GetAsgsToAll(IHierarchicalZoneComputer mz)
        {
            // The computer key is the first non-empty of ProfileADsPath, ComputerZoneADsPath and
            // ADsPath, or the empty string if all are empty. The path is used as given, not
            // reduced to a DN as for zones.
            var computerDn = !string.IsNullOrEmpty(mz.ProfileADsPath) ? mz.ProfileADsPath : (!string.IsNullOrEmpty(mz.ComputerZoneADsPath) ? mz.ComputerZoneADsPath : (!string.IsNullOrEmpty(mz.ADsPath) ? mz.ADsPath : string.Empty));
            ComputerCache cache;
            if (!m_computerZones.TryGetValue(computerDn, out cache))
            {
                cache = new ComputerCache();
                m_computerZones.Add(computerDn, cache);
            }

            // Computer-level assignments follow the same shared, bucketed scheme as the zone
            // iterators, using m_computerZones.
            if (cache.IsAssignmentsBound)
            {
                List<IRoleAssignment> asgs;
                if (cache.Assignments.TryGetValue(ComputerCache.KEY_ALL_AD_USERS, out asgs))
                {
                    foreach (var asg in asgs)
                        yield return asg;
                }
            }
            else
            {
                var cachedAsgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in mz.GetRoleAssignments())
                {
                    cachedAsgs.Add(asg);
                    if (asg.TrusteeType == API.TrusteeType.AllADUsers)
                        yield return asg;
                }
                // Stored only if no other enumeration for this computer key bound the assignments
                // first.
                if (!cache.IsAssignmentsBound)
                    cache.SetAssignments(cachedAsgs);
            }
        }

        /// <summary>
        /// Yields the user-type assignments of the computer, reading every bucket of the cache,
        /// including the one for users with no DN, when it is bound.
        /// </summary>
        internal IEnumerable<IRoleAssignment> GetUserAsgs(IHierarchicalZoneComputer mz)
        {
            var computerDn = !string.IsNullOrEmpty(mz.ProfileADsPath) ? mz.ProfileADsPath : (!string.IsNullOrEmpty(mz.ComputerZoneADsPath) ? mz.ComputerZoneADsPath : (!string.IsNullOrEmpty(mz.ADsPath) ? mz.ADsPath : string.Empty));
            ComputerCache cache;
            if (!m_computerZones.TryGetValue(computerDn, out cache))
            {
                cache = new ComputerCache();
                m_computerZones.Add(computerDn, cache);
            }

            if (cache.IsAssignmentsBound)
            {
                foreach (KeyValuePair<string, List<IRoleAssignment>> pair in cache.Assignments)
                {
                    foreach (var asg in pair.Value)
                    {
                        if (asg.TrusteeType == API.TrusteeType.User)
                            yield return asg;
                    }
                }
            }
            else
            {
                var cachedAsgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in mz.GetRoleAssignments())
                {
                    cachedAsgs.Add(asg);
                    if (asg.TrusteeType == API.TrusteeType.User)
                        yield return asg;
                }
                if (!cache.IsAssignmentsBound)
                    cache.SetAssignments(cachedAsgs);
            }
        }

        internal IEnumerable<IRoleAssignment> GetUserAsgs(IHierarchicalZoneComputer mz, string userDn)
        {
            // Same key choice as the other computer iterators; returns only the assignments of one
            // user, matched case-insensitively.
            var computerDn = !string.IsNullOrEmpty(mz.ProfileADsPath) ? mz.ProfileADsPath : (!string.IsNullOrEmpty(mz.ComputerZoneADsPath) ? mz.ComputerZoneADsPath : (!string.IsNullOrEmpty(mz.ADsPath) ? mz.ADsPath : string.Empty));
            ComputerCache cache;
            if (!m_computerZones.TryGetValue(computerDn, out cache))
            {
                cache = new ComputerCache();
                m_computerZones.Add(computerDn, cache);
            }

            if (cache.IsAssignmentsBound)
            {
                List<IRoleAssignment> asgs;
                if (cache.Assignments.TryGetValue(userDn, out asgs))
                {
                    foreach (var asg in asgs)
                        yield return asg;
                }
            }
            else
            {
                var cachedAsgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in mz.GetRoleAssignments())
                {
                    cachedAsgs.Add(asg);
                    if (asg.TrusteeType == API.TrusteeType.User && userDn.Equals(asg.TrusteeDn, StringComparison.OrdinalIgnoreCase))
                        yield return asg;
                }
                if (!cache.IsAssignmentsBound)
                    cache.SetAssignments(cachedAsgs);
            }
        }

        internal IEnumerable<IRoleAssignment> GetZags(IHierarchicalZoneComputer mz)
        {
            // Returns the computer's group-type assignments, using the group bucket once the cache
            // is bound.
            var computerDn = !string.IsNullOrEmpty(mz.ProfileADsPath) ? mz.ProfileADsPath : (!string.IsNullOrEmpty(mz.ComputerZoneADsPath) ? mz.ComputerZoneADsPath : (!string.IsNullOrEmpty(mz.ADsPath) ? mz.ADsPath : string.Empty));
            ComputerCache cache;
            if (!m_computerZones.TryGetValue(computerDn, out cache))
            {
                cache = new ComputerCache();
                m_computerZones.Add(computerDn, cache);
            }

            if (cache.IsAssignmentsBound)
            {
                List<IRoleAssignment> asgs;
                if (cache.Assignments.TryGetValue(ComputerCache.KEY_AD_GROUP, out asgs))
                {
                    foreach (var asg in asgs)
                        yield return asg;
                }
            }
            else
            {
                var asgs = new List<IRoleAssignment>();
                foreach (IRoleAssignment asg in mz.GetRoleAssignments())
                {
                    asgs.Add(asg);
                    if (asg.TrusteeType == API.TrusteeType.Group)
                        yield return asg;
                }
                if (!cache.IsAssignmentsBound)
                    cache.SetAssignments(asgs);
            }
        }

        internal bool TryGetRole(string roleDn, out RoleObjectCache role)
        {
            // Returns true once SetRole has run for this DN, even if the role object stored was
            // null.
            role = null;
            var find = false;
            RoleCache value;
            if (m_roles.TryGetValue(roleDn, out value))
            {
                if (value.IsRoleObjectBound)
                {
                    role = value.RoleObject;
                    find = true;
                }
            }
            return find;
        }

        internal void SetRole(string roleDn, RoleObjectCache role)
        {
            RoleCache value;
            // Creates the role holder on first use; roles are keyed case-insensitively by DN.
            if (!m_roles.TryGetValue(roleDn, out value))
            {
                value = new RoleCache();
                m_roles.Add(roleDn, value);
            }
            value.RoleObject = role;
        }

        /// <summary>
        /// Get forest by domain from cache
        /// </summary>
        /// <param name="domain">domain name</param>
        /// <param name="forest">forest name</param>
        /// <returns>true if forest exists, false otherwise</returns>
        internal bool TryGetForestByDomain(string domain, out string forest)
        {
            // Domain names are compared case-insensitively.
            return m_domain2Forest.TryGetValue(domain, out forest);
        }

        /// <summary>
        /// Put forest name into cache according to domain
        /// </summary>
        /// <param name="domain">domain name</param>
        /// <param name="forest">forest name</param>
        internal void SetForestByDomain(string domain, string forest)
        {
            // Overwrites any forest already recorded for the domain.
            m_domain2Forest[domain] = forest;
        }

        /// <summary>
        /// Outcome of one foreign security principal resolution, as stored by SetResolveFsp and
        /// copied out by TryResolveFsp.
        /// </summary>
        private class ResolvedFsp
        {
            public string ResolvedDn;
            public bool IsTrusteeOrphaned;
            public bool IsSucceed;
        }
        /// <summary>
        /// Outcome of one SID lookup. Target is set only for users and groups. NotExist is true
        /// only when the search completed and returned no entry.
        /// </summary>
        private class SidMatch
        {
            public AdObject Target { get; private set; }
            public bool NotExist { get; private set; }
            public SidMatch(AdObject target, bool notExist)
            {
                Target = target;
                NotExist = notExist;
            }
        }
        /// <summary>
        /// Base snapshot holding the object GUID and DN. The subclasses fill it through GetInfo
        /// before reading their own attributes.
        /// </summary>
        internal class AdObject
        {
            public Guid? Id { get; private set; }
            public string Dn { get; private set; }

            #region [Dsa wrapper]
            protected static void GetInfo(System.DirectoryServices.SearchResult result, AdObject obj)
            {
                var id = AD.DirectoryEntryEx.GetProperties(result, "objectGUID");
                // objectGUID is read as a byte array, and its first value builds the Guid; when
                // the attribute is missing, Id is null. Dn takes the first distinguishedName
                // value, or null.
                obj.Id = (id == null || id.Count <= 0) ? null : (Guid?)(new Guid((byte[])id[0]));
                id = AD.DirectoryEntryEx.GetProperties(result, "distinguishedName");
                obj.Dn = (id == null || id.Count <= 0) ? null : id[0] as string;
            }
            /// <summary>
            /// Same as the SearchResult overload, reading from a directory entry instead.
            /// </summary>
            protected static void GetInfo(System.DirectoryServices.DirectoryEntry entry, AdObject obj)
            {
                var id = AD.DirectoryEntryEx.GetProperties(entry, "objectGUID");
                obj.Id = (id == null || id.Count <= 0) ? null : (Guid?)(new Guid((byte[])id[0]));
                id = AD.DirectoryEntryEx.GetProperties(entry, "distinguishedName");
                obj.Dn = (id == null || id.Count <= 0) ? null : id[0] as string;
            }
            #endregion
        }
        /// <summary>
        /// Snapshot of a user's identity, account and Unix attributes. Only the static Get methods
        /// create it, because the constructor is private.
        /// </summary>
        internal class User : AdObject
        {
            public SecurityIdentifier Sid { get; private set; }
            public string SamAccountName { get; private set; }
            public string DisplayName { get; private set; }
            public string Description { get; private set; }
            public string Upn { get; private set; }
            public int? UserAccountControl { get; private set; }

            public string NisDomain { get; private set; }
            public UserSfuProfile.SfuVersion SfuVersion { get; private set; }

            public long? Uid { get; private set; }
            public long? Gid { get; private set; }
            public string Name { get; private set; }
            public string Shell { get; private set; }
            public string HomeDirectory { get; private set; }
            public string Gecos { get; private set; }

            #region [Get object cache]
            public static User Get(System.DirectoryServices.SearchResult result)
            {
                User cache = new User();
                GetInfo(result, cache);
                var attr = AD.DirectoryEntryEx.GetProperties(result, "objectSid");
                // objectSid is parsed from its binary form starting at offset 0. A missing
                // attribute leaves Sid null, which keeps the user out of the SID map in
                // SetTrustee.
                cache.Sid = (attr == null || attr.Count <= 0) ? null : new System.Security.Principal.SecurityIdentifier((byte[])attr[0], 0);
                attr = AD.DirectoryEntryEx.GetProperties(result, "sAMAccountName");
                cache.SamAccountName = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(result, "displayName");
                cache.DisplayName = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(result, "description");
                cache.Description = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(result, "userPrincipalName");
                cache.Upn = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(result, "userAccountControl");
                // userAccountControl is taken as its first value cast to int, or null when absent.
                cache.UserAccountControl = (attr == null || attr.Count <= 0) ? null : (int?)(int)attr[0];

                attr = AD.DirectoryEntryEx.GetProperties(result, "msSFU30NisDomain");
                cache.NisDomain = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                // The SFU version is asked for only when msSFU30NisDomain has a value. Without it
                // the version is Unknown and all the Unix fields stay null.
                cache.SfuVersion = string.IsNullOrEmpty(cache.NisDomain) ? UserSfuProfile.SfuVersion.Unknown : UserSfuProfile.GetSfuVersion(result);
                // Version SFU_30 reads the msSFU30 name, shell, home directory and id numbers,
                // with gecos read from the attribute named gecos.
                if (cache.SfuVersion == UserSfuProfile.SfuVersion.SFU_30)
                {
                    attr = AD.DirectoryEntryEx.GetProperties(result, "msSFU30Name");
                    cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(result, "msSFU30LoginShell");
                    cache.Shell = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(result, "msSFU30HomeDirectory");
                    cache.HomeDirectory = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(result, "gecos");
                    cache.Gecos = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    cache.Uid = AD.DirectoryServices.GetUIntFromProperty(result, "msSFU30UidNumber");
                    cache.Gid = AD.DirectoryServices.GetUIntFromProperty(result, "msSFU30GidNumber");
                }
                else if (cache.SfuVersion == UserSfuProfile.SfuVersion.SFU_40)
                {
                    // Version SFU_40 reads uid, loginShell, unixHomeDirectory, uidNumber and
                    // gidNumber, with gecos read from msSFU30Gecos.
                    attr = AD.DirectoryEntryEx.GetProperties(result, "uid");
                    cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(result, "loginShell");
                    cache.Shell = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(result, "unixHomeDirectory");
                    cache.HomeDirectory = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(result, "msSFU30Gecos");
                    cache.Gecos = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    cache.Uid = AD.DirectoryServices.GetUIntFromProperty(result, "uidNumber");
                    cache.Gid = AD.DirectoryServices.GetUIntFromProperty(result, "gidNumber");
                }
                else
                {
                    // Any other version leaves every Unix field null.
                    cache.Name = null;
                    cache.Shell = null;
                    cache.HomeDirectory = null;
                    cache.Gecos = null;
                    cache.Uid = null;
                    cache.Gid = null;
                }
                return cache;
            }
            /// <summary>
            /// Mirrors the SearchResult overload attribute for attribute, but reads from a
            /// directory entry. The two overloads must be changed together.
            /// </summary>
            public static User Get(System.DirectoryServices.DirectoryEntry entry)
            {
                User cache = new User();
                GetInfo(entry, cache);
                var attr = AD.DirectoryEntryEx.GetProperties(entry, "objectSid");
                cache.Sid = (attr == null || attr.Count <= 0) ? null : new System.Security.Principal.SecurityIdentifier((byte[])attr[0], 0);
                attr = AD.DirectoryEntryEx.GetProperties(entry, "sAMAccountName");
                cache.SamAccountName = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(entry, "displayName");
                cache.DisplayName = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(entry, "description");
                cache.Description = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(entry, "userPrincipalName");
                cache.Upn = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(entry, "userAccountControl");
                cache.UserAccountControl = (attr == null || attr.Count <= 0) ? null : (int?)(int)attr[0];

                attr = AD.DirectoryEntryEx.GetProperties(entry, "msSFU30NisDomain");
                cache.NisDomain = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                cache.SfuVersion = string.IsNullOrEmpty(cache.NisDomain) ? UserSfuProfile.SfuVersion.Unknown : UserSfuProfile.GetSfuVersion(entry);
                if (cache.SfuVersion == UserSfuProfile.SfuVersion.SFU_30)
                {
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "msSFU30Name");
                    cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "msSFU30LoginShell");
                    cache.Shell = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "msSFU30HomeDirectory");
                    cache.HomeDirectory = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "gecos");
                    cache.Gecos = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    cache.Uid = AD.DirectoryServices.GetUIntFromProperty(entry, "msSFU30UidNumber");
                    cache.Gid = AD.DirectoryServices.GetUIntFromProperty(entry, "msSFU30GidNumber");
                }
                else if (cache.SfuVersion == UserSfuProfile.SfuVersion.SFU_40)
                {
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "uid");
                    cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "loginShell");
                    cache.Shell = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "unixHomeDirectory");
                    cache.HomeDirectory = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "msSFU30Gecos");
                    cache.Gecos = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    cache.Uid = AD.DirectoryServices.GetUIntFromProperty(entry, "uidNumber");
                    cache.Gid = AD.DirectoryServices.GetUIntFromProperty(entry, "gidNumber");
                }
                else
                {
                    cache.Name = null;
                    cache.Shell = null;
                    cache.HomeDirectory = null;
                    cache.Gecos = null;
                    cache.Uid = null;
                    cache.Gid = null;
                }
                return cache;
            }
            #endregion

            private User() { }
        }
        /// <summary>
        /// Snapshot of a group's SID and Unix group attributes, created only through Get.
        /// </summary>
        internal class Group : AdObject
        {
            public SecurityIdentifier Sid { get; private set; }

            public string NisDomain { get; private set; }
            public GroupSfuProfile.SfuVersion SfuVersion { get; private set; }

            public string Name { get; private set; }
            public long? Gid { get; private set; }

            #region [Get object cache]
            public static Group Get(System.DirectoryServices.SearchResult result)
            {
                Group cache = new Group();
                GetInfo(result, cache);
                var attr = AD.DirectoryEntryEx.GetProperties(result, "objectSid");
                // A group without objectSid gets a null Sid and is not indexed in the SID map.
                cache.Sid = (attr == null || attr.Count <= 0) ? null : new System.Security.Principal.SecurityIdentifier((byte[])attr[0], 0);

                attr = AD.DirectoryEntryEx.GetProperties(result, "msSFU30NisDomain");
                cache.NisDomain = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                cache.SfuVersion = string.IsNullOrEmpty(cache.NisDomain) ? GroupSfuProfile.SfuVersion.Unknown : GroupSfuProfile.GetSfuVersion(result);
                // Version SFU_30 takes the name from msSFU30Name and the id from msSFU30GidNumber.
                if (cache.SfuVersion == GroupSfuProfile.SfuVersion.SFU_30)
                {
                    attr = AD.DirectoryEntryEx.GetProperties(result, "msSFU30Name");
                    cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    cache.Gid = AD.DirectoryServices.GetUIntFromProperty(result, "msSFU30GidNumber");
                }
                else if (cache.SfuVersion == GroupSfuProfile.SfuVersion.SFU_40)
                {
                    // Version SFU_40 uses cn as the Unix name and gidNumber as the id.
                    attr = AD.DirectoryEntryEx.GetProperties(result, "cn");
                    cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    cache.Gid = AD.DirectoryServices.GetUIntFromProperty(result, "gidNumber");
                }
                else
                {
                    cache.Name = null;
                    cache.Gid = null;
                }
                return cache;
            }
            /// <summary>
            /// DirectoryEntry twin of the SearchResult overload, with the same attribute choices
            /// per SFU version.
            /// </summary>
            public static Group Get(System.DirectoryServices.DirectoryEntry entry)
            {
                Group cache = new Group();
                GetInfo(entry, cache);
                var attr = AD.DirectoryEntryEx.GetProperties(entry, "objectSid");
                cache.Sid = (attr == null || attr.Count <= 0) ? null : new System.Security.Principal.SecurityIdentifier((byte[])attr[0], 0);

                attr = AD.DirectoryEntryEx.GetProperties(entry, "msSFU30NisDomain");
                cache.NisDomain = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                cache.SfuVersion = string.IsNullOrEmpty(cache.NisDomain) ? GroupSfuProfile.SfuVersion.Unknown : GroupSfuProfile.GetSfuVersion(entry);
                if (cache.SfuVersion == GroupSfuProfile.SfuVersion.SFU_30)
                {
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "msSFU30Name");
                    cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    cache.Gid = AD.DirectoryServices.GetUIntFromProperty(entry, "msSFU30GidNumber");
                }
                else if (cache.SfuVersion == GroupSfuProfile.SfuVersion.SFU_40)
                {
                    attr = AD.DirectoryEntryEx.GetProperties(entry, "cn");
                    cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                    cache.Gid = AD.DirectoryServices.GetUIntFromProperty(entry, "gidNumber");
                }
                else
                {
                    cache.Name = null;
                    cache.Gid = null;
                }
                return cache;
            }
            #endregion

            private Group() { }
        }
        /// <summary>
        /// Snapshot of a zone profile built from a search result. It always reads the uid,
        /// loginShell, unixHomeDirectory, gecos, uidNumber and gidNumber attributes, with no SFU
        /// version branch.
        /// </summary>
        internal class UserProfile : AdObject
        {
            public string DisplayName { get; private set; }
            public string[] Keywords { get; private set; }

            public long? Uid { get; private set; }
            public long? Gid { get; private set; }
            public string Name { get; private set; }
            public string Shell { get; private set; }
            public string HomeDirectory { get; private set; }
            public string Gecos { get; private set; }

            #region [Get object cache]
            public static UserProfile Get(System.DirectoryServices.SearchResult result)
            {
                UserProfile cache = new UserProfile();
                GetInfo(result, cache);
                var attr = AD.DirectoryEntryEx.GetProperties(result, "displayName");
                cache.DisplayName = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(result, "keywords");
                // Copies every keywords value in order. If the attribute is missing, the result is
                // an empty array rather than null.
                if (attr != null && attr.Count > 0)
                {
                    cache.Keywords = new string[attr.Count];
                    int iKeyword = 0;
                    foreach (var key in attr)
                    {
                        cache.Keywords[iKeyword] = (string)key;
                        iKeyword++;
                    }
                }
                else
                    cache.Keywords = new string[0];

                attr = AD.DirectoryEntryEx.GetProperties(result, "uid");
                cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(result, "loginShell");
                cache.Shell = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(result, "unixHomeDirectory");
                cache.HomeDirectory = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(result, "gecos");
                cache.Gecos = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                cache.Uid = AD.DirectoryServices.GetUIntFromProperty(result, "uidNumber");
                cache.Gid = AD.DirectoryServices.GetUIntFromProperty(result, "gidNumber");
                return cache;
            }
            #endregion

            private UserProfile() { }
        }
        /// <summary>
        /// Snapshot of a zone object: its name, display name and the values of its description
        /// attribute.
        /// </summary>
        internal class ZoneObjectCache : AdObject
        {
            public string Name { get; private set; }
            public string DisplayName { get; private set; }
            public string[] CramAttributes { get; private set; }

            #region [Get object cache]
            public static ZoneObjectCache Get(System.DirectoryServices.DirectoryEntry entry)
            {
                ZoneObjectCache cache = new ZoneObjectCache();
                GetInfo(entry, cache);
                var attr = AD.DirectoryEntryEx.GetProperties(entry, "name");
                cache.Name = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(entry, "displayName");
                cache.DisplayName = (attr == null || attr.Count <= 0) ? null : attr[0] as string;
                attr = AD.DirectoryEntryEx.GetProperties(entry, "description");
                // Every description value is copied into CramAttributes in order; with none, the
                // array is empty rather than null.
                if (attr != null && attr.Count > 0)
                {
                    cache.CramAttributes = new string[attr.Count];
                    int i = 0;
                    foreach (string v in attr)
                        cache.CramAttributes[i++] = v;
                }
                else
                    cache.CramAttributes = new string[0];
                return cache;
            }
            #endregion

            private ZoneObjectCache() { }
        }
        /// <summary>
        /// Snapshot of a role definition. Get returns null when the entry is not one, and callers
        /// must handle that.
        /// </summary>
        internal class RoleObjectCache
        {
            public string Reference { get; private set; }
            public string Name { get; private set; }
            public string Description { get; private set; }
            public string AppData { get; private set; }

            #region [Get object cache]
            public static RoleObjectCache Get(System.DirectoryServices.DirectoryEntry roleEntry)
            {
                RoleObjectCache cache = null;
                // The entry must carry msDS-AzTaskIsRoleDefinition set to true; otherwise a
                // warning is logged and null is returned.
                if (!roleEntry.Properties.Contains("msDS-AzTaskIsRoleDefinition") || !(bool)(AD.DirectoryEntryEx.GetProperties(roleEntry, "msDS-AzTaskIsRoleDefinition").Value))
                {
                    Trace.Warning(string.Format("{0} is not a DZ role object", roleEntry.Path));
                }
                else if (!roleEntry.Properties.Contains("cn") || !roleEntry.Properties.Contains("objectGUID"))
                {
                    // A role without cn or objectGUID is logged and yields null.
                    Trace.Warning("Corrupted DZ role: missing rdn/objectGUID,\n\tpath: {0}", roleEntry.Path);
                }
                else
                {
                    var guid = new Guid((byte[])(AD.DirectoryEntryEx.GetProperties(roleEntry, "objectGUID").Value));
                    string domainName = AD.DirectoryServices.GetDomainNameFromLdapPath(roleEntry.Path);
                    cache = new RoleObjectCache();
                    // The reference joins the object GUID and the domain taken from the LDAP path;
                    // for example, a role in example.com gives "<guid>@example.com".
                    cache.Reference = guid.ToString() + "@" + domainName;
                    cache.Name = (string)(AD.DirectoryEntryEx.GetProperties(roleEntry, "cn").Value);
                    if (roleEntry.Properties.Contains("description"))
                        cache.Description = (string)(AD.DirectoryEntryEx.GetProperties(roleEntry, "description")[0]);
                    if (roleEntry.Properties.Contains("msDS-AzApplicationData"))
                        cache.AppData = (string)(AD.DirectoryEntryEx.GetProperties(roleEntry, "msDS-AzApplicationData").Value);
                }
                return cache;
            }

            #endregion

            private RoleObjectCache() { }
        }
        /// <summary>
        /// Snapshot of a store application: its id taken from cn, a reference built from objectGUID
        /// and domain, and a numeric version.
        /// </summary>
        internal class StoreObjectCache
        {
            public Guid AppId { get; private set; }
            public string AppRef { get; private set; }
            public int Version { get; private set; }

            #region [Get object cache]
            public static StoreObjectCache Get(System.DirectoryServices.SearchResult result)
            {
                StoreObjectCache cache = null;

                // All three of cn, objectGUID and msDS-AzApplicationVersion must be present;
                // otherwise null is returned after a warning.
                if (!result.Properties.Contains("cn") || !result.Properties.Contains("objectGUID") ||
                        !result.Properties.Contains("msDS-AzApplicationVersion"))
                {
                    Trace.Warning("Corrupted DZ application: missing rdn/objectGUID/version,\n\tpath: {0}", result.Path);
                }
                else
                {
                    cache = new StoreObjectCache();
                    // The cn value must be a GUID string; new Guid throws FormatException
                    // otherwise.
                    var appId = new Guid((string)(AD.DirectoryEntryEx.GetProperties(result, "cn")[0]));
                    var appGuid = new Guid((byte[])(AD.DirectoryEntryEx.GetProperties(result, "objectGUID")[0]));
                    string domainName = AD.DirectoryServices.GetDomainNameFromLdapPath(result.Path);
                    string version = (string)(AD.DirectoryEntryEx.GetProperties(result, "msDS-AzApplicationVersion")[0]);
                    int iVersion;
                    // The version string must be longer than the "$CimsDZContainerVersion" prefix,
                    // and the remainder must parse as an int. For example, the prefix followed by
                    // "3" gives Version 3, while the bare prefix or the prefix followed by "x" is
                    // logged as invalid.
                    if (version.Length <= "$CimsDZContainerVersion".Length || !int.TryParse(version.Substring("$CimsDZContainerVersion".Length), out iVersion))
                    {
                        Trace.Warning("Corrupted DZ application: invalid version,\n\tpath: {0},\n\tversion string: {1}",
                            result.Path, version);
                    }
                    else
                    {
                        cache.AppId = appId;
                        // The reference has the same "guid@domain" form as
                        // RoleObjectCache.Reference, built from objectGUID and the domain of the
                        // result's path.
                        cache.AppRef = appGuid.ToString() + "@" + domainName;
                        cache.Version = iVersion;
                    }
                }
                return cache;
            }

            #endregion

            private StoreObjectCache() { }
        }

        /// <summary>
        /// Per-zone holder for the zone object, store, application search result and bucketed
        /// assignments, each with its own bound flag.
        /// </summary>
        internal class ZoneCache
        {
            #region [key of assignments]
            /// <summary>
            /// Bucket keys in the assignment dictionary: "a" holds all-AD-users assignments, "g"
            /// holds group assignments, and "uo" holds user assignments with no trustee DN. Every
            /// other bucket is keyed by the user's DN.
            /// </summary>
            internal const string KEY_ALL_AD_USERS = "a";
            internal const string KEY_AD_GROUP = "g";
            internal const string KEY_AD_USER_ORPHAN = "uo";
            #endregion

            #region [State of binding]
            /// <summary>
            /// Each member is a separate bit (1, 2, 4, 8), so each part of the zone cache can be
            /// bound on its own; no code clears a bit.
            /// </summary>
            [Flags]
            private enum BindState : uint
            {
                ZoneObject = 1,
                Store = 2,
                AzApplication = 4,
                Assignments = 8
            }
            /// <summary>
            /// Starts at zero, meaning nothing bound. Each setter ORs in its own bit.
            /// </summary>
            private BindState m_bindState;
            public bool IsZoneObjectBound
            {
                get
                {
                    return ((m_bindState & BindState.ZoneObject) == BindState.ZoneObject);
                }
            }
            public bool IsStoreBound
            {
                get
                {
                    return ((m_bindState & BindState.Store) == BindState.Store);
                }
            }
            public bool IsAzApplicationBound
            {
                get
                {
                    return ((m_bindState & BindState.AzApplication) == BindState.AzApplication);
                }
            }
            public bool IsAssignmentsBound
            {
                get
                {
                    return ((m_bindState & BindState.Assignments) == BindState.Assignments);
                }
            }
            #endregion

            private ZoneObjectCache m_zoneObject;
            private StoreObjectCache m_store;
            private System.DirectoryServices.SearchResult m_azApp;
            /// <summary>
            /// Assignment buckets compare keys case-insensitively, so user DNs that differ only in
            /// case share one bucket.
            /// </summary>
            private Dictionary<string, List<IRoleAssignment>> m_asgs = new Dictionary<string, List<IRoleAssignment>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Setting any of these properties marks it bound, even to null, which is how the Try
            /// methods tell a cached null from a miss.
            /// </summary>
            public ZoneObjectCache ZoneObject
            {
                get
                {
                    return m_zoneObject;
                }
                internal set
                {
                    m_bindState |= BindState.ZoneObject;
                    m_zoneObject = value;
                }
            }
            public StoreObjectCache Store
            {
                get
                {
                    return m_store;
                }
                internal set
                {
                    m_bindState |= BindState.Store;
                    m_store = value;
                }
            }
            public System.DirectoryServices.SearchResult AzAppplication
            {
                get
                {
                    return m_azApp;
                }
                internal set
                {
                    m_bindState |= BindState.AzApplication;
                    m_azApp = value;
                }
            }
            public Dictionary<string, List<IRoleAssignment>> Assignments
            {
                get
                {
                    return m_asgs;
                }
            }

            public void SetAssignments(IEnumerable<IRoleAssignment> asgs)
            {
                // Marks the assignments bound and discards any earlier buckets before refilling
                // them from the given sequence.
                m_bindState |= BindState.Assignments;
                m_asgs.Clear();
                foreach (var asg in asgs)
                {
                    string key = null;
                    // User assignments are bucketed by trustee DN, or under "uo" when the DN is
                    // empty. Group and all-AD-users assignments go to "g" and "a"; other trustee
                    // types are dropped. For example, users with DNs A and B, one group and one
                    // all-users assignment give four buckets: A, B, "g" and "a".
                    if (asg.TrusteeType == API.TrusteeType.User)
                    {
                        key = asg.TrusteeDn;
                        if (string.IsNullOrEmpty(key))
                            key = ZoneCache.KEY_AD_USER_ORPHAN;
                    }
                    else if (asg.TrusteeType == API.TrusteeType.Group)
                        key = ZoneCache.KEY_AD_GROUP;
                    else if (asg.TrusteeType == API.TrusteeType.AllADUsers)
                        key = ZoneCache.KEY_ALL_AD_USERS;
                    else
                        continue;
                    List<IRoleAssignment> cachedAsgs;
                    if (!m_asgs.TryGetValue(key, out cachedAsgs))
                    {
                        cachedAsgs = new List<IRoleAssignment>();
                        m_asgs.Add(key, cachedAsgs);
                    }
                    cachedAsgs.Add(asg);
                }
            }
        }
        /// <summary>
        /// Per-computer counterpart of ZoneCache, holding only the bucketed assignments with the
        /// same keys and rules.
        /// </summary>
        internal class ComputerCache
        {
            #region [key of assignments]
            internal const string KEY_ALL_AD_USERS = "a";
            internal const string KEY_AD_GROUP = "g";
            internal const string KEY_AD_USER_ORPHAN = "uo";
            #endregion

            #region [State of binding]
            [Flags]
            private enum BindState : uint
            {
                Assignments = 1
            }
            private BindState m_bindState;
            public bool IsAssignmentsBound
            {
                get
                {
                    return ((m_bindState & BindState.Assignments) == BindState.Assignments);
                }
            }
            #endregion

            private Dictionary<string, List<IRoleAssignment>> m_asgs = new Dictionary<string, List<IRoleAssignment>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<IRoleAssignment>> Assignments
            {
                get
                {
                    return m_asgs;
                }
            }

            /// <summary>
            /// Same bucketing as ZoneCache.SetAssignments: the flag is bound, old buckets are
            /// cleared, and assignments are split by trustee type.
            /// </summary>
            public void SetAssignments(IEnumerable<IRoleAssignment> asgs)
            {
                m_bindState |= BindState.Assignments;
                m_asgs.Clear();
                foreach (var asg in asgs)
                {
                    string key = null;
                    if (asg.TrusteeType == API.TrusteeType.User)
                    {
                        key = asg.TrusteeDn;
                        if (string.IsNullOrEmpty(key))
                            key = ComputerCache.KEY_AD_USER_ORPHAN;
                    }
                    else if (asg.TrusteeType == API.TrusteeType.Group)
                        key = ComputerCache.KEY_AD_GROUP;
                    else if (asg.TrusteeType == API.TrusteeType.AllADUsers)
                        key = ComputerCache.KEY_ALL_AD_USERS;
                    else
                        continue;
                    List<IRoleAssignment> cachedAsgs;
                    if (!m_asgs.TryGetValue(key, out cachedAsgs))
                    {
                        cachedAsgs = new List<IRoleAssignment>();
                        m_asgs.Add(key, cachedAsgs);
                    }
                    cachedAsgs.Add(asg);
                }
            }
        }
        /// <summary>
        /// Holder that pairs a role snapshot with a bound flag, so that a role cached as null is
        /// not looked up again.
        /// </summary>
        internal class RoleCache
        {
            #region [State of binding]
            [Flags]
            private enum BindState : uint
            {
                RoleObject = 1
            }
            private BindState m_bindState;
            public bool IsRoleObjectBound
            {
                get
                {
                    return ((m_bindState & BindState.RoleObject) == BindState.RoleObject);
                }
            }
            #endregion

            private RoleObjectCache m_roleObject;
            public RoleObjectCache RoleObject
            {
                get
                {
                    return m_roleObject;
                }
                internal set
                {
                    m_bindState |= BindState.RoleObject;
                    m_roleObject = value;
                }
            }
        }

        /// <summary>
        /// Filled only through SetForestByDomain and read through TryGetForestByDomain.
        /// </summary>
        private Dictionary<string, string> m_domain2Forest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Connected forests per server, managed by GetForest.
        /// </summary>
        private Dictionary<string, ADForest> m_forests = new Dictionary<string, ADForest>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Role-keyed group assignment lists, using "az:name@zone" keys compared case-sensitively.
        /// </summary>
        private readonly Dictionary<string, List<IRoleAssignment>> m_zone2Zags = new Dictionary<string, List<IRoleAssignment>>();
        /// <summary>
        /// Role-keyed user assignment lists, with the same key scheme and comparer as m_zone2Zags.
        /// </summary>
        private readonly Dictionary<string, List<IRoleAssignment>> m_zone2Asgs = new Dictionary<string, List<IRoleAssignment>>();
        /// <summary>
        /// All-AD-users assignment lists per role, compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, List<IRoleAssignment>> m_zone2AsgsToAll = new Dictionary<string, List<IRoleAssignment>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Computer roles per zone FullName, filled by GetComputerRoles.
        /// </summary>
        private readonly Dictionary<string, List<IComputerRole>> m_zone2Azs = new Dictionary<string, List<IComputerRole>>();
        /// <summary>
        /// Member DN sets per group DN; CacheNestedMember fills this map together with
        /// m_group2Members.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> m_gorup2MemberDNs = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<string, List<User>> m_group2Members = new Dictionary<string, List<User>>();
        /// <summary>
        /// The role-keyed right caches below all use the GUID "D" string of a role as the key, with
        /// the default comparer.
        /// </summary>
        private readonly Dictionary<string, List<Zalmevik.SolraFen.API.Dz.Pam>> m_role2Pams = new Dictionary<string, List<Zalmevik.SolraFen.API.Dz.Pam>>();
        private readonly Dictionary<string, List<Zalmevik.SolraFen.API.Dz.Command>> m_role2Cmds = new Dictionary<string, List<Zalmevik.SolraFen.API.Dz.Command>>();
        private readonly Dictionary<string, List<Zalmevik.SolraFen.API.Dz.Ssh>> m_role2Sshs = new Dictionary<string, List<Zalmevik.SolraFen.API.Dz.Ssh>>();
        private readonly Dictionary<string, List<Zalmevik.SolraFen.API.Dz.WindowsDesktop>> m_role2WindowsDesktops = new Dictionary<string, List<Zalmevik.SolraFen.API.Dz.WindowsDesktop>>();
        private readonly Dictionary<string, List<Zalmevik.SolraFen.API.Dz.WindowsApplication>> m_role2WindowsApplications = new Dictionary<string, List<Zalmevik.SolraFen.API.Dz.WindowsApplication>>();
        private readonly Dictionary<string, List<Zalmevik.SolraFen.API.Dz.NetworkAccess>> m_role2NetworkAccesses = new Dictionary<string, List<Zalmevik.SolraFen.API.Dz.NetworkAccess>>();
        private readonly Dictionary<string, HierarchicalZoneComputer> m_computers = new Dictionary<string, HierarchicalZoneComputer>();
        private readonly Dictionary<string, bool> m_mzPaths = new Dictionary<string, bool>();

        /// <summary>
        /// Primary user profiles keyed by zone DN and SID joined with a newline.
        /// </summary>
        private readonly Dictionary<string, UserProfile> m_primaryUsers = new Dictionary<string, UserProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// SID to lookup outcome. It is filled by MatchBySid and, where no entry exists, by the
        /// SetTrustee overloads.
        /// </summary>
        private readonly Dictionary<string, SidMatch> m_sid2UserGroup = new Dictionary<string, SidMatch>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DN to user or group snapshot, where null means the DN was looked up and yielded nothing.
        /// </summary>
        private readonly Dictionary<string, AdObject> m_trustee = new Dictionary<string, AdObject>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ResolvedFsp> m_fspResolve = new Dictionary<string, ResolvedFsp>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Zone holders keyed by zone DN, shared by the zone, store, application and zone
        /// assignment methods.
        /// </summary>
        private readonly Dictionary<string, ZoneCache> m_zones = new Dictionary<string, ZoneCache>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Computer holders keyed by the first non-empty of a computer's profile, computer zone or
        /// own ADsPath.
        /// </summary>
        private readonly Dictionary<string, ComputerCache> m_computerZones = new Dictionary<string, ComputerCache>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RoleCache> m_roles = new Dictionary<string, RoleCache>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set once in the constructor; every directory access in this class goes through this
        /// session.
        /// </summary>
        private readonly Cims m_cims;
    }
}
