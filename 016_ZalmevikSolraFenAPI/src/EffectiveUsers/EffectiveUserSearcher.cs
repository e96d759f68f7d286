/*
 * Computes the effective roles, rights and profiles that role assignments give Active Directory
 * users and local users within a zone, a computer role, or a single UNIX or Windows computer.
 * Callers get an instance from Create, chain filter methods that set private fields and flags,
 * then enumerate FindAll. Nothing touches the directory until enumeration starts. InternalFindAll
 * first loads the filtered AD user and computer, with their tokenGroups SIDs, into the
 * per-searcher Cache, then hands off to one resolver chosen by platform and by which filter is
 * set. Each resolver builds a zone tree through TreeHelper, caches roles, assignments and profiles
 * on its nodes, and turns active assignments into EffectiveUserInfo records that it yields one at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.IO;
using System.Security.AccessControl;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.API.EffectiveUsers;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    /// <summary>
    /// Each filter method returns this same instance, so calls chain and every later guard sees the
    /// fields set by earlier calls. One instance owns one Cache, which the resolvers fill and read
    /// for the whole search.
    /// </summary>
    public class EffectiveUserSearcher
    {
        //Search base data if it is set
        private Zone m_zone = null;
        /// <summary>
        /// The zone, UNIX computer and Windows computer filters exclude each other. InZone and both
        /// InComputer overloads throw if another of the three is already set, so at most one of
        /// them is non-null.
        /// </summary>
        private HierarchicalZoneComputer m_hComputer = null;
        private WindowsComputer m_winComputer = null;
        private User m_adUser = null;
        /// <summary>
        /// The optional role and right given to IncludeEffectiveRoles and IncludeEffectiveRights.
        /// When non-null, they are copied onto each zone node before that node caches its objects
        /// or is visited in the user-driven Windows walk.
        /// </summary>
        private IRole m_role = null;
        private IRight m_right = null;
        /// <summary>
        /// The computer role filter can be set alongside a zone or computer. InternalFindAll uses
        /// it only when neither a zone nor a computer for the chosen platform is set.
        /// </summary>
        private ComputerRole m_computerRole = null;

        internal Session Session { get; private set; }
        /// <summary>
        /// Scratch state shared by one search. InternalFindAll seeds it with the filtered user and
        /// computer, the resolvers add users resolved on demand, and the user-driven walks read the
        /// zone roots that TreeHelper leaves in it.
        /// </summary>
        internal Cache InternalCache { get; private set; }
        internal Cims Cims { get; private set; }
        /// <summary>
        /// These flags are set only by the fluent methods. Each starts false. InternalIsWindows is
        /// the only one ever set back to false, by InComputer for a UNIX computer; the others stay
        /// true for the life of the searcher once set.
        /// </summary>
        internal bool InternalIsZoneLevelOnly { get; private set; }
        /// <summary>
        /// Chooses the Windows or UNIX branch in InternalFindAll. IsWindows and
        /// InComputer(WindowsComputer) set it to true, and InComputer(HierarchicalZoneComputer)
        /// sets it to false.
        /// </summary>
        internal bool InternalIsWindows { get; private set; }
        /// <summary>
        /// When true, GetEffectiveUsers keeps users that have no assignment or only non-visible
        /// rights, and adds assigned users that have no profile. Profile caching also receives the
        /// negation of this flag.
        /// </summary>
        internal bool InternalIsIncludeOmittedUser { get; private set; }
        /// <summary>
        /// When true, each effective role and right records the assignment objects that granted it,
        /// in addition to the merged result.
        /// </summary>
        internal bool InternalIsTrackSource { get; private set; }
        internal bool InternalIsGetRole { get; private set; }
        internal bool InternalIsGetRight { get; private set; }
        /// <summary>
        /// Local users are read only on the UNIX paths, through local user and local group profiles
        /// cached on tree nodes.
        /// </summary>
        internal bool InternalIsIncludeLocalUser { get; private set; }
        /// <summary>
        /// Set by IsIncludeAdUser and also by AdUserEquals. It gates AD profile caching, the
        /// AD-user half of GetEffectiveUsers, and the AD-user assignment lists requested from zone
        /// nodes.
        /// </summary>
        internal bool InternalIsIncludeAdUser { get; private set; }
        internal string ZoneDomain { get; private set; }
        internal string ZoneForest { get; private set; }

        /// <summary>
        /// How deep a search resolves. It decides which directory object types
        /// CacheDzObjectsOnLeafZone and CacheDzObjectsOnAncestorZones load. In GetEffectiveUsers it
        /// also decides whether computer-role assignments or zone/computer assignments are queried.
        /// </summary>
        private enum ResolveLevel { Zone = 0, ComputerRole, Computer }

        /// <summary>
        /// The constructor is private, so this is the only way to get a searcher. Each call builds
        /// a fresh Cache and Cims on the given session, so no cached data is shared between
        /// searchers.
        /// </summary>
        public static EffectiveUserSearcher Create(Session session)
        {
            return new EffectiveUserSearcher { Session = session, InternalCache = new Cache(session), Cims = new Cims(session) };
        }

        private EffectiveUserSearcher() { }

        /// <summary>
        /// Throws if either computer filter is already set. Calling it again replaces the zone. It
        /// must come before IsZoneLevelOnly, IsIncludeOmittedUser and IsIncludeLocalUser, because
        /// those check m_zone.
        /// </summary>
        public EffectiveUserSearcher InZone(Zone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zone cannot be null or empty");
            }
            if (m_hComputer != null)
            {
                throw new ArgumentException("UNIX computer is already set");
            }
            if (m_winComputer != null)
            {
                throw new ArgumentException("Windows computer is already set");
            }
            m_zone = zone;
            return this;
        }

        /// <summary>
        /// Both the directory path and the profile path must be present. A computer missing either
        /// is rejected with InvalidOperationException rather than ArgumentException. This overload
        /// also moves the search to the UNIX branch by clearing InternalIsWindows, even if
        /// IsWindows ran earlier.
        /// </summary>
        public EffectiveUserSearcher InComputer(HierarchicalZoneComputer hComputer)
        {
            if (hComputer == null)
            {
                throw new ArgumentException("Computer cannot be null");
            }
            if (string.IsNullOrEmpty(hComputer.ADsPath) || string.IsNullOrEmpty(hComputer.ProfileADsPath))
            {
                throw new InvalidOperationException("Computer is invalid");
            }
            if (m_zone != null)
            {
                throw new ArgumentException("Zone is already set");
            }
            if (m_winComputer != null)
            {
                throw new ArgumentException("Windows computer is already set");
            }
            m_hComputer = hComputer;
            InternalIsWindows = false;
            return this;
        }

        /// <summary>
        /// Same validation as the UNIX overload, but it sets InternalIsWindows so that
        /// InternalFindAll takes the Windows branch.
        /// </summary>
        public EffectiveUserSearcher InComputer(WindowsComputer winComputer)
        {
            if (winComputer == null)
            {
                throw new ArgumentException("Computer cannot be null");
            }
            if (string.IsNullOrEmpty(winComputer.ADsPath) || string.IsNullOrEmpty(winComputer.ProfileADsPath))
            {
                throw new InvalidOperationException("Computer is invalid");
            }
            if (m_zone != null)
            {
                throw new ArgumentException("Zone is already set");
            }
            if (m_hComputer != null)
            {
                throw new ArgumentException("UNIX computer is already set");
            }
            m_winComputer = winComputer;
            InternalIsWindows = true;
            return this;
        }

        /// <summary>
        /// Only one non-null computer role may be set; a second one throws. Passing null stores
        /// null, which leaves the filter unset and still allows a later call.
        /// </summary>
        public EffectiveUserSearcher InComputerRole(ComputerRole computerRole)
        {
            if (m_computerRole != null)
            {
                throw new ArgumentException("Computer role is already set");
            }
            m_computerRole = computerRole;
            return this;
        }

        /// <summary>
        /// Sets the AD user filter and turns on AD user inclusion. The user's DN later becomes the
        /// cache key that GetTargetUser and ResolveSingleWindowsEffectiveUser use to find it, so
        /// this user is the target on every path. A second call replaces the user.
        /// </summary>
        public EffectiveUserSearcher AdUserEquals(User user)
        {
            if (user == null)
            {
                throw new ArgumentException("AD user cannot be null or empty");
            }
            m_adUser = user;
            InternalIsIncludeAdUser = true;
            return this;
        }

        /// <summary>
        /// Restricts a zone search to assignments at zone level, without going through the zone's
        /// individual computers. Requires InZone to be called first.
        /// </summary>
        public EffectiveUserSearcher IsZoneLevelOnly()
        {
            if (m_zone == null)
            {
                throw new ArgumentException("Must set zone filter first");
            }
            InternalIsZoneLevelOnly = true;
            return this;
        }

        /// <summary>
        /// Throws after InComputer for a UNIX computer. If it runs before that overload, the
        /// overload resets the flag to false.
        /// </summary>
        public EffectiveUserSearcher IsWindows()
        {
            if (m_hComputer != null)
            {
                throw new ArgumentException("UNIX computer is already set");
            }
            InternalIsWindows = true;
            return this;
        }

        /// <summary>
        /// Order matters: call this after InZone or InComputer(HierarchicalZoneComputer), and never
        /// after IsWindows or InComputer(WindowsComputer), or it throws.
        /// </summary>
        public EffectiveUserSearcher IsIncludeOmittedUser()
        {
            if (InternalIsWindows || (m_zone == null && m_hComputer == null))
            {
                throw new ArgumentException("Can include omitted users only if zone/computer filter is set and UNIX computers are requested.");
            }
            InternalIsIncludeOmittedUser = true;
            return this;
        }

        /// <summary>
        /// Same precondition as IsIncludeOmittedUser. Local users take part only in the UNIX
        /// resolution paths, which read local user and group profiles from the tree nodes.
        /// </summary>
        public EffectiveUserSearcher IsIncludeLocalUser()
        {
            if (InternalIsWindows || (m_zone == null && m_hComputer == null))
            {
                throw new ArgumentException("Can include local users only if zone/computer filter is set and UNIX computers are requested.");
            }
            InternalIsIncludeLocalUser = true;
            return this;
        }

        public EffectiveUserSearcher IsIncludeAdUser()
        {
            InternalIsIncludeAdUser = true;
            return this;
        }

        public EffectiveUserSearcher IsTrackSource()
        {
            InternalIsTrackSource = true;
            return this;
        }

        /// <summary>
        /// A null role keeps any role stored earlier, but role collection is still turned on.
        /// </summary>
        public EffectiveUserSearcher IncludeEffectiveRoles(IRole role)
        {
            if (role != null)
            {
                m_role = role;
            }
            InternalIsGetRole = true;
            return this;
        }

        public EffectiveUserSearcher IncludeEffectiveRoles()
        {
            InternalIsGetRole = true;
            return this;
        }

        /// <summary>
        /// A null right keeps any right stored earlier. Turning on right collection also adds
        /// rights to every set of object types that gets cached.
        /// </summary>
        public EffectiveUserSearcher IncludeEffectiveRights(IRight right)
        {
            if (right != null)
            {
                m_right = right;
            }
            InternalIsGetRight = true;
            return this;
        }

        public EffectiveUserSearcher IncludeEffectiveRights()
        {
            InternalIsGetRight = true;
            return this;
        }

        public EffectiveUserSearcher ZoneDomainEquals(string zoneDomain)
        {
            ZoneDomain = zoneDomain;
            return this;
        }

        public EffectiveUserSearcher ZoneForestEquals(string zoneForest)
        {
            ZoneForest = zoneForest;
            return this;
        }

        /// <summary>
        /// Lazy: the returned sequence runs InternalFindAll only when it is enumerated, so filter
        /// validation errors appear on the first MoveNext and not here. Enumerating it twice runs
        /// the search twice against the same Cache. Each internal record is converted with this
        /// searcher as context.
        /// </summary>
        public IEnumerable<EffectiveUser> FindAll()
        {
            return InternalFindAll().Select(effuserInfo => effuserInfo.GetApiEffectiveUser(this));
        }

        /// <summary>
        /// This is an iterator, so the filter check and the loading of the user and computer run on
        /// the first MoveNext. On each platform the order is zone-level-only, zone, computer,
        /// computer role, then AD user. The first filter that matches wins, and yield break ends
        /// the search.
        /// </summary>
        internal IEnumerable<EffectiveUserInfo> InternalFindAll()
        {
            // Must set one of the filters
            if (m_zone == null && m_hComputer == null && m_winComputer == null && m_adUser == null && m_computerRole == null)
            {
                throw new InvalidOperationException("Either one of zone, computer, computer role or AD user must be specified.");
            }

            // The AD user is loaded before any resolver runs so that GetTargetUser and the
            // single-user resolvers can find it in AdUsers by its DN.
            if (m_adUser != null)
            {
                // Create user Dzconfiguration data
                DirectoryEntry userEntry = m_adUser.GetDirectoryEntry();
                if (userEntry == null)
                {
                    throw new ApplicationException(string.Format("Failed to get user object {0}", DirectoryServices.GetDNFromLdapPath(m_adUser.ADsPath)));
                }
                UserInfo userInfo = UserInfo.Create(userEntry);
                if (userInfo == null)
                {
                    throw new ApplicationException(string.Format("Invalid data in user {0}", DirectoryServices.GetDNFromLdapPath(userEntry.Path)));
                }
                InternalCache.AdUsers.Add(userInfo);

                // tokenGroups is a constructed attribute, so it has to be requested explicitly
                // through a cache refresh. The cached flag is set only after the refresh returns.
                // If the refresh throws, the flag stays false and the set stays empty; the failure
                // is logged and the search goes on.
                try
                {
                    DirectoryEntryEx.RefreshCache(userEntry, new string[] { "tokenGroups" });
                    InternalCache.IsUserTokenGroupsCached = true;
                    foreach (byte[] sidValue in DirectoryEntryEx.GetProperties(userEntry, "tokenGroups"))
                    {
                        // Each tokenGroups value is a binary SID that starts at offset 0 of its
                        // byte array.
                        SecurityIdentifier sid = new SecurityIdentifier(sidValue, 0);
                        InternalCache.UserTokenGroups.Add(sid);
                    }
                }
                catch (COMException comEx)
                {
                    Trace.Warning(string.Format("EffectiveUserSearcher.FindAll: Failed to get tokenGroups for user {0}", DirectoryServices.GetDNFromLdapPath(m_adUser.ADsPath)), comEx);
                }
            }

            // The filtered computer, of either platform, is loaded the same way.
            // ResolveUnixComputer and ResolveWindowsComputer later find it in AdComputers by the
            // DN of this entry's path.
            if (m_hComputer != null || m_winComputer != null)
            {
                // Create computer Dzconfiguration data
                DirectoryEntry computerEntry = m_hComputer != null ? m_hComputer.GetDirectoryEntry() : m_winComputer.GetDirectoryEntry();
                if (computerEntry == null)
                {
                    throw new ApplicationException(string.Format("Failed to get computer object {0}", m_hComputer != null ? m_hComputer.Name : m_winComputer.Name));
                }
                ComputerInfo computerInfo = ComputerInfo.Create(computerEntry);
                if (computerInfo == null)
                {
                    throw new ApplicationException(string.Format("Invalid data in computer {0}", DirectoryServices.GetDNFromLdapPath(computerEntry.Path)));
                }
                InternalCache.AdComputers.Add(computerInfo);
                try
                {
                    DirectoryEntryEx.RefreshCache(computerEntry, new string[] { "tokenGroups" });
                    InternalCache.IsComputerTokenGroupsCached = true;
                    foreach (byte[] sidValue in DirectoryEntryEx.GetProperties(computerEntry, "tokenGroups"))
                    {
                        SecurityIdentifier sid = new SecurityIdentifier(sidValue, 0);
                        InternalCache.ComputerTokenGroups.Add(sid);
                    }
                }
                catch (COMException comEx)
                {
                    Trace.Warning(string.Format("EffectiveUserSearcher.FindAll: Failed to get tokenGroups for computer {0}", DirectoryServices.GetDNFromLdapPath(computerEntry.Path)), comEx);
                }
            }

            if (InternalIsWindows)
            {
                // The zone-level-only case must be tested before the plain zone case, because both
                // have m_zone set.
                if (m_zone != null && InternalIsZoneLevelOnly)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveZoneOnlyWindows())
                    {
                        yield return effectiveUserInfo;
                    }
                    yield break;
                }

                if (m_zone != null)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveZoneWindowsComputers())
                    {
                        yield return effectiveUserInfo;
                    }
                    yield break;
                }

                if (m_winComputer != null)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveWindowsComputer())
                    {
                        yield return effectiveUserInfo;
                    }
                    yield break;
                }

                if (m_computerRole != null)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveComputerRoleOnlyWindows())
                    {
                        yield return effectiveUserInfo;
                    }
                    yield break;
                }

                // Reached only when no zone, computer or computer role is set. The zones to search
                // are then found from the user, not given.
                if (m_adUser != null)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveUserForWindows())
                    {
                        yield return effectiveUserInfo;
                    }
                    yield break;
                }
            }
            else
            {
                if (m_zone != null && InternalIsZoneLevelOnly)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveZoneOnlyUnix())
                    {
                        yield return effectiveUserInfo;
                    }

                    yield break;
                }

                if (m_zone != null)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveZoneUnixComputers())
                    {
                        yield return effectiveUserInfo;
                    }

                    yield break;
                }

                if (m_hComputer != null)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveUnixComputer())
                    {
                        yield return effectiveUserInfo;
                    }

                    yield break;
                }
                if (m_computerRole != null)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveComputerRoleOnlyUnix())
                    {
                        yield return effectiveUserInfo;
                    }
                    yield break;
                }

                if (m_adUser != null)
                {
                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveUserForUnix())
                    {
                        yield return effectiveUserInfo;
                    }
                    yield break;
                }
            }
        }

        /// <summary>
        /// The computer role's zone is itself the target, so targetNode and zoneNode are the same
        /// object. The role is passed to leaf-zone caching so its objects load, and
        /// GetEffectiveUsers then queries assignments through the computer-role path.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveComputerRoleOnlyUnix()
        {
            ResolveLevel resolveLevel = ResolveLevel.ComputerRole;
            TreeNode targetNode;
            ZoneTreeNode zoneNode;

            targetNode = zoneNode = TreeHelper.BuildTree(this, (Zone)m_computerRole.Zone);
            CacheDzObjects(resolveLevel, zoneNode, m_computerRole);

            CacheEffectiveUserProfiles(zoneNode);

            return GetEffectiveUsers(resolveLevel, targetNode, zoneNode);
        }

        /// <summary>
        /// Ancestors and the zone are cached at Zone level, so no Computer objects are loaded. The
        /// zone node serves as both the profile source and the assignment source.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveZoneOnlyUnix()
        {
            ResolveLevel resolveLevel = ResolveLevel.Zone;
            TreeNode targetNode;
            ZoneTreeNode zoneNode;

            targetNode = zoneNode = TreeHelper.BuildTree(this, m_zone);
            CacheDzObjects(resolveLevel, zoneNode);

            CacheEffectiveUserProfiles(zoneNode);

            return GetEffectiveUsers(resolveLevel, targetNode, zoneNode);

        }

        /// <summary>
        /// No profiles are cached on the Windows paths, so users come only from the assignment
        /// lists. With an AD user filter, only that user is evaluated; otherwise every trustee
        /// reached by the assignments is expanded. No computer is involved, so membership checks
        /// get a null computer domain and each record has no computer attached.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveComputerRoleOnlyWindows()
        {
            UserInfo targetUser = GetTargetUser();

            var zoneNode = TreeHelper.BuildTree(this, (Zone)m_computerRole.Zone);

            CacheDzObjects(ResolveLevel.ComputerRole, zoneNode, m_computerRole);

            List<RoleAssignmentInfo> asgsToAll;
            List<RoleAssignmentInfo> asgsToGroup;
            Dictionary<string, List<RoleAssignmentInfo>> asgsToUser;
            List<RoleAssignmentInfo> asgsToAllLocal;
            List<RoleAssignmentInfo> asgsToLocalGroup;
            Dictionary<string, List<RoleAssignmentInfo>> asgsToLocalUser;

            zoneNode.GetActiveAssignmentsInComputerRole(InternalIsIncludeAdUser, InternalIsIncludeLocalUser, out asgsToAll, out asgsToGroup, out asgsToUser, out asgsToAllLocal, out asgsToLocalGroup, out asgsToLocalUser);

            if (targetUser != null)
            {
                // target is a specific user
                return ResolveSingleWindowsEffectiveUser(null, asgsToAll, asgsToGroup, asgsToUser, null);
            }

            // no specified users, resolve all

            return ResolveAllWindowsEffectiveUsers(null, asgsToAll, asgsToGroup, asgsToUser, null);
        }


        /// <summary>
        /// Same flow as the computer-role variant, but assignments are queried at zone level, with
        /// GetActiveAssignments and no computer.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveZoneOnlyWindows()
        {
            UserInfo targetUser = GetTargetUser();

            var zoneNode = TreeHelper.BuildTree(this, m_zone);

            CacheDzObjects(ResolveLevel.Zone, zoneNode);

            List<RoleAssignmentInfo> asgsToAll;
            List<RoleAssignmentInfo> asgsToGroup;
            Dictionary<string, List<RoleAssignmentInfo>> asgsToUser;
            List<RoleAssignmentInfo> asgsToAllLocal;
            List<RoleAssignmentInfo> asgsToLocalGroup;
            Dictionary<string, List<RoleAssignmentInfo>> asgsToLocalUser;

            zoneNode.GetActiveAssignments(InternalIsIncludeAdUser, InternalIsIncludeLocalUser, out asgsToAll, out asgsToGroup, out asgsToUser, out asgsToAllLocal, out asgsToLocalGroup, out asgsToLocalUser);

            if (targetUser != null)
            {
                // target is a specific user
                return ResolveSingleWindowsEffectiveUser(null, asgsToAll, asgsToGroup, asgsToUser, null);
            }

            // no specified users, resolve all

            return ResolveAllWindowsEffectiveUsers(null, asgsToAll, asgsToGroup, asgsToUser, null);
        }

        /// <summary>
        /// The directory is checked before any tree is built. If the zone's computer container
        /// holds no UNIX computer marker, the sequence is empty. The zone is cached once at
        /// Computer level, and each computer is then resolved against it.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveZoneUnixComputers()
        {
            ResolveLevel resolveLevel = ResolveLevel.Computer;

            if (!ContainsComputer(m_zone, ManagedComputerType.Unix))
            {
                // no unix computer in the zone, no need to check further
                yield break;
            }
            
            ZoneTreeNode zoneNode = TreeHelper.BuildTree(this, m_zone);

            CacheDzObjects(resolveLevel, zoneNode);

            CacheEffectiveUserProfiles(zoneNode);

            foreach (EffectiveUserInfo effectiveUserInfo in ResolveZoneUnixComputers(zoneNode))
            {
                yield return effectiveUserInfo;
            }
            
        }

        /// <summary>
        /// Used by both the zone search and UnixEffectiveNode. A managed computer whose AD object
        /// is not in AdComputers is skipped. Each remaining computer gets a temporary
        /// ComputerTreeNode under the zone node, and its profiles are cached there before its users
        /// are produced.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveZoneUnixComputers(ZoneTreeNode zoneNode)
        {
            foreach(var managedComputer in zoneNode.GetManagedComputers(ManagedComputerType.Unix, null))
            {
                ComputerInfo computer;
                InternalCache.AdComputers.TryGetValue(managedComputer.ComputerSid, out computer);

                if (computer != null)
                {
                    ComputerTreeNode compNode = new ComputerTreeNode(this, managedComputer);
                    compNode.Parent = zoneNode;

                    CacheEffectiveUserProfiles(compNode);

                    foreach(EffectiveUserInfo effectiveUserInfo in GetEffectiveUsers(ResolveLevel.Computer, compNode, zoneNode, managedComputer, computer))
                    {
                        yield return effectiveUserInfo;
                    }

                    // Because of deferred execution, this runs only after the consumer has
                    // enumerated all of this computer's users. At most one computer node holds
                    // cached data at a time.
                    compNode.Clear();
                }
            }
        }

        /// <summary>
        /// Each Windows computer in the zone gets its own assignment query, using its ComputerInfo
        /// and its own domain taken from the computer's DN. That domain is passed to group
        /// membership checks. The computer node is created only to link the computer to the zone;
        /// no profiles are cached on this path.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveZoneWindowsComputers()
        {
            if (!ContainsComputer(m_zone, ManagedComputerType.Windows))
            {
                // no windows computer in the zone, no need to check further
                yield break;
            }

            UserInfo targetUser = GetTargetUser();

            ZoneTreeNode zoneNode = TreeHelper.BuildTree(this, m_zone);

            CacheDzObjects(ResolveLevel.Computer, zoneNode);

            foreach (var managedComputer in zoneNode.GetManagedComputers(ManagedComputerType.Windows, null))
            {
                ComputerInfo computer;
                InternalCache.AdComputers.TryGetValue(managedComputer.ComputerSid, out computer);

                if (computer != null)
                {
                    string computerDomain = DirectoryServices.GetDomainNameFromDN(computer.Dn);

                    ComputerTreeNode compNode = new ComputerTreeNode(this, managedComputer);
                    compNode.Parent = zoneNode;

                    List<RoleAssignmentInfo> asgsToAll;
                    List<RoleAssignmentInfo> asgsToGroup;
                    Dictionary<string, List<RoleAssignmentInfo>> asgsToUser;
                    List<RoleAssignmentInfo> asgsToAllLocal;
                    List<RoleAssignmentInfo> asgsToLocalGroup;
                    Dictionary<string, List<RoleAssignmentInfo>> asgsToLocalUser;

                    zoneNode.GetActiveAssignments(computer, InternalIsIncludeAdUser, InternalIsIncludeLocalUser, out asgsToAll, out asgsToGroup, out asgsToUser, out asgsToAllLocal, out asgsToLocalGroup, out asgsToLocalUser);

                    IEnumerable<EffectiveUserInfo> effectiveUserInfos;
                    if (targetUser == null)
                    {
                        // no specified users, resolve all
                        effectiveUserInfos = ResolveAllWindowsEffectiveUsers(managedComputer, asgsToAll, asgsToGroup, asgsToUser, computerDomain);
                    }
                    else
                    {
                        // target is a specific user
                        effectiveUserInfos = ResolveSingleWindowsEffectiveUser(managedComputer, asgsToAll, asgsToGroup, asgsToUser, computerDomain);
                    }
                    foreach (EffectiveUserInfo effectiveUserInfo in effectiveUserInfos)
                    {
                        yield return effectiveUserInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the computer that InternalFindAll cached, using the DN of its entry path.
        /// BuildTree returns the computer node with its zone node as Parent. Caching at Computer
        /// level with this ComputerInfo loads the zone's objects for this computer before profiles
        /// are read from the computer node.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveUnixComputer()
        {
            ResolveLevel resolveLevel = ResolveLevel.Computer;
            
            // Get AD computer
            ComputerInfo computerInfo;
            DirectoryEntry computerEntry = m_hComputer.GetDirectoryEntry();
            InternalCache.AdComputers.TryGetValue(DirectoryServices.GetDNFromLdapPath(computerEntry.Path), out computerInfo);

            ComputerTreeNode targetNode = TreeHelper.BuildTree(this, m_hComputer);
            ZoneTreeNode zoneNode = targetNode.Parent;

            CacheDzObjects(resolveLevel, zoneNode, computerInfo);

            CacheEffectiveUserProfiles(targetNode);

            ComputerScopeInfo scopeInfo;
            // If the zone defines a scope keyed by this computer's DNS host name, the scope and
            // the computer are linked both ways. The zone is assigned to the computer whether or
            // not a scope was found.
            if(zoneNode.ComputerScopes.TryGetValue(targetNode.ManagedComputer.DnsHostName, out scopeInfo))
            {
                scopeInfo.ManagedComputer = targetNode.ManagedComputer;
                targetNode.ManagedComputer.Scope = scopeInfo;
            }
            targetNode.ManagedComputer.Zone = zoneNode.Zone;

            return GetEffectiveUsers(resolveLevel, targetNode, zoneNode, targetNode.ManagedComputer, computerInfo);
        }

        private IEnumerable<EffectiveUserInfo> ResolveWindowsComputer()
        {
            // Get target user
            UserInfo targetUser = GetTargetUser();

            // Get AD computer
            ComputerInfo computerInfo;
            DirectoryEntry computerEntry = m_winComputer.GetDirectoryEntry();
            InternalCache.AdComputers.TryGetValue(DirectoryServices.GetDNFromLdapPath(computerEntry.Path), out computerInfo);
            // computerInfo is looked up with the same DN key that InternalFindAll used to add it,
            // so its Dn is read without a null check.
            string computerDomain = DirectoryServices.GetDomainNameFromDN(computerInfo.Dn);

            // Build covered managed zone tree
            ComputerTreeNode targetNode = TreeHelper.BuildTree(this, m_winComputer);

            // Get managed computer
            ZoneTreeNode zoneNode = targetNode.Parent;
            CacheDzObjects(ResolveLevel.Computer, zoneNode, computerInfo);
            ComputerScopeInfo scopeInfo;
            // Same scope and zone linking as in the UNIX computer path, done before the assignment
            // query that uses this managed computer.
            if (zoneNode.ComputerScopes.TryGetValue(targetNode.ManagedComputer.DnsHostName, out scopeInfo))
            {
                scopeInfo.ManagedComputer = targetNode.ManagedComputer;
                targetNode.ManagedComputer.Scope = scopeInfo;
            }
            targetNode.ManagedComputer.Zone = zoneNode.Zone;

            List<RoleAssignmentInfo> asgsToAll;
            List<RoleAssignmentInfo> asgsToGroup;
            Dictionary<string, List<RoleAssignmentInfo>> asgsToUser;
            List<RoleAssignmentInfo> asgsToAllLocal;
            List<RoleAssignmentInfo> asgsToLocalGroup;
            Dictionary<string, List<RoleAssignmentInfo>> asgsToLocalUser;

            zoneNode.GetActiveAssignments(computerInfo, InternalIsIncludeAdUser, InternalIsIncludeLocalUser, out asgsToAll, out asgsToGroup, out asgsToUser, out asgsToAllLocal, out asgsToLocalGroup, out asgsToLocalUser);

            if (targetUser != null)
            {
                // target is a specific user
                return ResolveSingleWindowsEffectiveUser(targetNode.ManagedComputer, asgsToAll, asgsToGroup, asgsToUser, computerDomain);
            }

            // no specified users, resolve all
            return ResolveAllWindowsEffectiveUsers(targetNode.ManagedComputer, asgsToAll, asgsToGroup, asgsToUser, computerDomain);
        }

        /// <summary>
        /// BuildTreeUnix fills InternalCache.Zones with zone nodes for this user, each typed as an
        /// ancestor or an effective node. The walk below visits them depth-first without recursion,
        /// so every yield stays inside this one iterator.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveUserForUnix()
        {
            // build covered UNIX Zone tree
            TreeHelper.BuildTreeUnix(this, m_adUser);

            // For each root node
            foreach (var zoneRootNode in InternalCache.Zones.GetRoots())
            {
                // Do a non-recursive depth-first search
                ZoneTreeNode node = zoneRootNode;
                // Trace for a root R with children A and B. R is visited at -1 and does its work,
                // its index becomes 0, and the walk moves to A. A does its work, has no children,
                // is cleared, and the walk returns to R. R's index becomes 1, so the walk moves to
                // B. After B, R's index becomes 2, R is cleared, and node becomes null.
                while (node != null)
                {
                    // Once a node has been activated, we do NOT return back
                    // until we have traversed all the children
                    if (node.ActiveZoneIndex == -1)
                    {
                        // Ancestor nodes only cache data for their descendants. Effective nodes
                        // produce users: UserEffective asks the zone node for its UNIX computers,
                        // and UserEffectiveComputer uses computers already held in
                        // ManagedComputers. Nodes of any other type are passed through without
                        // work.
                        switch (node.Type)
                        {
                            case ZoneTreeNodeType.UserAncestor:
                                UnixAncestorNode(node);
                                break;
                            case ZoneTreeNodeType.UserEffective:
                                foreach (EffectiveUserInfo effectiveUserInfo in UnixEffectiveNode(node))
                                {
                                    yield return effectiveUserInfo;
                                }
                                break;
                            case ZoneTreeNodeType.UserEffectiveComputer:
                                foreach (EffectiveUserInfo effectiveUserInfo in UnixEffectiveComputerNode(node))
                                {
                                    yield return effectiveUserInfo;
                                }
                                break;
                        }
                    }
                    // zoneNode.ActiveZoneIndex == -1 means this is a new Zone 
                    node.ActiveZoneIndex++;
                    // ActiveZoneIndex is also the node's child cursor: after the increment it
                    // names the next child to go into. Once it is past the last child, the node is
                    // cleared and the walk climbs to its parent. The loop ends when a finished
                    // node has a null parent.
                    if (node.ActiveZoneIndex < node.ChildZones.Count)
                    {
                        node = node.ChildZones[node.ActiveZoneIndex];
                    }
                    else
                    {
                        ZoneTreeNode currentNode = node;
                        node = currentNode.Parent;
                        // A node is cleared only after all its children are done, so an ancestor's
                        // cached assignments stay in place while its descendants use them.
                        currentNode.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Same traversal as the UNIX user walk. The difference is that the filter role and right
        /// are pushed onto each node as it is reached, ancestor nodes cache no profiles, and only
        /// UserAncestor and UserEffective nodes do work.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveUserForWindows()
        {
            TreeHelper.BuildTreeWindows(this);

            // For each root node
            foreach (var zoneRootNode in InternalCache.Zones.GetRoots())
            {
                // Do a non-recursive depth-first search
                ZoneTreeNode node = zoneRootNode;
                while (node != null)
                {
                    if (m_role != null)
                    {
                        node.Role = m_role;
                    }
                    if (m_right != null)
                    {
                        node.Right = m_right;
                    }
                    // Once a node has been activated, we do NOT return back
                    // until we have traversed all the children
                    if (node.ActiveZoneIndex == -1)
                    {
                        switch (node.Type)
                        {
                            case ZoneTreeNodeType.UserAncestor:
                                WindowsAncestorNode(node);
                                break;
                            case ZoneTreeNodeType.UserEffective:
                                foreach (EffectiveUserInfo effectiveUserInfo in WindowsEffectiveNode(node))
                                {
                                    yield return effectiveUserInfo;
                                }

                                break;
                        }
                    }
                    // zoneNode.ActiveZoneIndex == -1 means this is a new Zone 
                    node.ActiveZoneIndex++;
                    if (node.ActiveZoneIndex < node.ChildZones.Count)
                    {
                        node = node.ChildZones[node.ActiveZoneIndex];
                    }
                    else
                    {
                        ZoneTreeNode currentNode = node;
                        node = currentNode.Parent;
                        currentNode.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Looks one level under the zone's CN=Computers container for a serviceConnectionPoint
        /// whose displayName matches the marker for the requested platform. Both the searcher and
        /// the entry are disposed in finally, whether the search succeeds or throws.
        /// </summary>
        private bool ContainsComputer(Zone zone, ManagedComputerType type)
        {
            DirectorySearcherEx searcher = null;
            DirectoryEntry entry = null;
            try
            {
                ISearchFilter filter;
                string zoneDn = DirectoryServices.GetDNFromLdapPath(zone.ADsPath);
                string conPath = "CN=Computers" + "," + zoneDn;
                entry = Session.GetDirectoryEntry(conPath);
                if (type == ManagedComputerType.Unix)
                {
                    filter = SearchFilter.And(new List<ISearchFilter> {
                        SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("displayName", "$CimsComputerVersion3") }.ToArray());
                }
                else
                {
                    filter = SearchFilter.And(new List<ISearchFilter> {
                        SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("displayName", "$CimsWindowsComputerVersion1") }.ToArray());
                }
                searcher = new DirectorySearcherEx(Session, entry);
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = filter;
                // Only existence matters, so FindOne is enough. The one-level scope limits the
                // query to direct children of the container.
                return searcher.FindOne() != null;
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (entry != null)
                {
                    entry.Dispose();
                }
            }
        }

        /// <summary>
        /// Yields, at most once each, the users named by user assignments who have no entry in
        /// effectiveUserProfiles. GetEffectiveUsers uses it to add omitted users. A trustee is
        /// found in one of three ways: cached by its raw trustee, by its FSP SID (cached, or queued
        /// for a batch lookup), or by binding the raw trustee directly.
        /// </summary>
        private IEnumerable<UserInfo> GetAssignedUserWithoutProfiles(Dictionary<SecurityIdentifier, AdUserEffectiveProfiles> effectiveUserProfiles, Dictionary<string, List<RoleAssignmentInfo>> asgToUser)
        {
            SidsResolve resolve = new SidsResolve(Session, UserInfo.RequiredAttributes);
            // Needed because one user can be reached under more than one key in asgToUser, for
            // example under its DN and again under its SID string.
            HashSet<SecurityIdentifier> cacheUserList = new HashSet<SecurityIdentifier>();
            foreach (var pair in asgToUser)
            {
                if (pair.Value == null || pair.Value.Count == 0)
                {
                    continue;
                }

                // Only the first assignment under a key decides the trustee type and identity, so
                // all assignments under one key are taken to name the same trustee.
                var asg = pair.Value[0];
                if (asg.TrusteeType != TrusteeType.User)
                {
                    continue;
                }

                UserInfo userInfo;
                if (InternalCache.AdUsers.TryGetValue(asg.RawTrustee, out userInfo))
                {
                    if (userInfo != null && !effectiveUserProfiles.ContainsKey(userInfo.Sid) && !cacheUserList.Contains(userInfo.Sid))
                    {
                        cacheUserList.Add(userInfo.Sid);
                        yield return userInfo;
                    }
                }
                else if (asg.FspSid != null)
                {
                    if (InternalCache.AdUsers.TryGetValue(asg.FspSid, out userInfo))
                    {
                        if (userInfo != null && !effectiveUserProfiles.ContainsKey(userInfo.Sid) && !cacheUserList.Contains(userInfo.Sid))
                        {
                            cacheUserList.Add(userInfo.Sid);
                            yield return userInfo;
                        }
                    }
                    else
                    {
                        // Uncached FSP SIDs are not looked up one at a time. They are queued and
                        // resolved together after the loop.
                        resolve.AddSid(asg.FspSid);
                    }
                }
                else
                {
                    // Get Foreign User, Non CMS user
                    DirectoryEntry entry;
                    try
                    {
                        // A raw trustee that cannot be bound throws COMException. That trustee is
                        // skipped and the rest are still processed.
                        entry = Session.GetDirectoryEntry(asg.RawTrustee, UserInfo.RequiredAttributes);
                    }
                    catch (COMException)
                    {
                        // Ignore missing user
                        continue;
                    }

                    userInfo = UserInfo.Create(entry);
                    if (userInfo != null)
                    {
                        InternalCache.AdUsers.Add(userInfo);
                        if (!effectiveUserProfiles.ContainsKey(userInfo.Sid) && !cacheUserList.Contains(userInfo.Sid))
                        {
                            cacheUserList.Add(userInfo.Sid);
                            yield return userInfo;
                        }
                    }
                }
            }
            // Queued SIDs are resolved in one pass after the loop, so those users are yielded
            // after all users found directly.
            resolve.Flush();
            foreach (var result in resolve.CollectResults())
            {
                if (result.ResultType != ResultType.Success)
                {
                    // Failed SIDs are recorded as empty cache entries; the null checks on cache
                    // hits above allow for such entries.
                    InternalCache.AdUsers.AddEmpty(result.Sid);
                }
                else
                {
                    var userInfo = UserInfo.Create(result.Result);
                    if (userInfo != null)
                    {
                        InternalCache.AdUsers.Add(userInfo);
                        if (!effectiveUserProfiles.ContainsKey(userInfo.Sid) && !cacheUserList.Contains(userInfo.Sid))
                        {
                            cacheUserList.Add(userInfo.Sid);
                            yield return userInfo;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// AllADUsers assignments always match. A user assignment matches by FSP SID when one is
        /// present, otherwise by a case-insensitive DN comparison. A group assignment matches
        /// through GroupUserMember, scoped by computerDomain. A lookup that fails with
        /// ApplicationException or COMException is logged and counted as not a member. Any other
        /// trustee type never matches.
        /// </summary>
        private bool IsMemberOfAssignment(RoleAssignmentInfo asg, UserInfo user, string computerDomain)
        {
            bool isMember = false;
            if (asg.TrusteeType == TrusteeType.AllADUsers)
            {
                isMember = true;
            }
            else if (asg.TrusteeType == TrusteeType.User)
            {
                if (asg.FspSid != null)
                {
                    if (user.Sid == asg.FspSid)
                    {
                        isMember = true;
                    }
                }
                else if (user.Dn.Equals(asg.RawTrustee, StringComparison.OrdinalIgnoreCase))
                {
                    isMember = true;
                }
            }
            else if (asg.TrusteeType == TrusteeType.Group)
            {
                try
                {
                    if (asg.FspSid != null)
                    {
                        if(InternalCache.GroupUserMember.IsMemberOfBySid(asg.FspSid, user, computerDomain))
                        {
                            isMember = true;
                        }
                    }
                    else
                    {
                        if (InternalCache.GroupUserMember.IsMemberOfByDn(asg.RawTrustee, user, computerDomain))
                        {
                            isMember = true;
                        }
                    }
                }
                catch (ApplicationException appEx)
                {
                    Trace.Warning(appEx.Message);
                }
                catch (COMException comEx)
                {
                    Trace.Warning(comEx.Message);
                }
            }
            return isMember;
        }

        /// <summary>
        /// Merges one assignment into the user's record. System rights are combined with OR, except
        /// the NoAudit bit, which is combined with AND. Visibility is combined with OR. Roles and
        /// rights are added once each, keyed by Ref, when they are being collected.
        /// </summary>
        private void FillEffectiveUserAssignment(EffectiveUserInfo effectiveUser, RoleAssignmentInfo asg)
        {
            SystemRight rightWithAuditFactorEffect = asg.Role.SysRights & SystemRight.NoAudit;
            // Worked case. The first assignment's role has NoAudit, and SystemRights is still
            // null, so the combination is NoAudit and the bit is kept. A second role without
            // NoAudit gives a combination of 0, and the bit is dropped. This must be computed
            // before the null is replaced by None, or None would clear NoAudit on the first
            // assignment.
            SystemRight? auditFactorCombination = rightWithAuditFactorEffect & (effectiveUser.SystemRights ?? rightWithAuditFactorEffect) & SystemRight.NoAudit;
            if (!effectiveUser.SystemRights.HasValue)
            {
                effectiveUser.SystemRights = SystemRight.None;
            }
            // Every bit other than NoAudit is first stripped from the old value and from the role,
            // then combined with OR, so each right granted by any assignment is kept.
            effectiveUser.SystemRights = (effectiveUser.SystemRights & (~SystemRight.NoAudit)) | ((asg.Role.SysRights & (~SystemRight.NoAudit)) | auditFactorCombination);

            // One assignment whose role has a visible right is enough to make the user visible.
            // GetEffectiveUsers drops users that are not visible unless omitted users are
            // included.
            effectiveUser.IsVisible = effectiveUser.IsVisible || asg.Role.HasVisibleRight;

            if (InternalIsGetRole)
            {
                EffectiveRoleInfo effRole;
                // One EffectiveRoleInfo per role Ref, so a role granted by several assignments
                // appears once. With source tracking, it lists every one of those assignments.
                if (!effectiveUser.InternalRoles.TryGetValue(asg.Role.Ref, out effRole))
                {
                    effRole = new EffectiveRoleInfo(asg.Role);
                    effectiveUser.InternalRoles.Add(asg.Role.Ref, effRole);
                }
                if (InternalIsTrackSource)
                {
                    effRole.Assignments.Add(asg);
                }
            }

            if (InternalIsGetRight)
            {
                foreach (RightInfo right in asg.Role.Rights)
                {
                    EffectiveRightInfo effRight;
                    if (!effectiveUser.InternalRights.TryGetValue(right.Ref, out effRight))
                    {
                        effRight = new EffectiveRightInfo(right);
                        effectiveUser.InternalRights.Add(right.Ref, effRight);
                    }
                    if (InternalIsTrackSource)
                    {
                        effRight.Assignments.Add(asg);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the assignments that reach an already known AD user: every all-users assignment,
        /// group assignments where IsMemberOfAssignment confirms membership, then assignments keyed
        /// directly by the user.
        /// </summary>
        private void FillEffectiveUserAssignments(EffectiveUserInfo effectiveUser, IEnumerable<RoleAssignmentInfo> asgToAll, IEnumerable<RoleAssignmentInfo> asgToGroup, Dictionary<string, List<RoleAssignmentInfo>> asgToUser, string computerDomain)
        {
            foreach (RoleAssignmentInfo asgInfo in asgToAll)
            {
                FillEffectiveUserAssignment(effectiveUser, asgInfo);
            }

            foreach (RoleAssignmentInfo asgInfo in asgToGroup)
            {
                if (IsMemberOfAssignment(asgInfo, effectiveUser.User, computerDomain))
                {
                    FillEffectiveUserAssignment(effectiveUser, asgInfo);
                }
            }

            // asgToUser can hold the user under its DN or under its SID string, so both keys are
            // checked. A user listed under both gets both sets applied.
            if (effectiveUser.User != null)
            {
                List<RoleAssignmentInfo> asgsForUser;
                if(effectiveUser.User.Dn != null && asgToUser.TryGetValue(effectiveUser.User.Dn, out asgsForUser)  && asgsForUser != null)
                {
                    foreach(var asg in asgsForUser)
                    {
                        FillEffectiveUserAssignment(effectiveUser, asg);
                    }
                }

                if (effectiveUser.User.Sid != null && asgToUser.TryGetValue(effectiveUser.User.Sid.ToString(), out asgsForUser)&& asgsForUser != null)
                {
                    foreach (var asg in asgsForUser)
                    {
                        FillEffectiveUserAssignment(effectiveUser, asg);
                    }
                }
            }
        }

        private void FillEffectiveLocalUserAssignments(EffectiveUserInfo effectiveUser, IEnumerable<RoleAssignmentInfo> asgToAllLocal, IEnumerable<RoleAssignmentInfo> asgToLocalGroup, Dictionary<string, List<RoleAssignmentInfo>> asgToLocalUser, TreeNode targetNode)
        {
            foreach (RoleAssignmentInfo asgInfo in asgToAllLocal)
            {
                FillEffectiveUserAssignment(effectiveUser, asgInfo);
            }

            // GetEffectiveUsers adds exactly one profile, the local user's, before calling this
            // method, so index 0 is that profile.
            var localUserProfile = effectiveUser.Profiles[0];
            string userName = localUserProfile.Name;

            foreach (RoleAssignmentInfo asgInfo in asgToLocalGroup)
            {
                int? groupId;
                string groupName;
                // The group trustee gives either a numeric gid or a name. The gid is tried against
                // profiles by gid, the name against profiles by name, and member names are
                // compared without case.
                GetLocalGroupTrustee(asgInfo.RawTrustee, out groupId, out groupName);
                EffectiveLocalGroupProfile groupProfile;
                bool isMember = false;
                if (groupId.HasValue)
                {
                    if (targetNode.EffectiveLocalGroupProfilesByGid.TryGetValue(groupId.Value, out groupProfile))
                    {
                        isMember = groupProfile.Members.Contains(userName, StringComparer.OrdinalIgnoreCase);
                    }
                }
                else if (!string.IsNullOrEmpty(groupName))
                {
                    if (targetNode.EffectiveLocalGroupProfiles.TryGetValue(groupName, out groupProfile))
                    {
                        isMember = groupProfile.Members.Contains(userName, StringComparer.OrdinalIgnoreCase);
                    }
                }
                if (isMember)
                {
                    FillEffectiveUserAssignment(effectiveUser, asgInfo);
                }
            }

            // Check for assignment on this user
            List<RoleAssignmentInfo> asgsForUser = new List<RoleAssignmentInfo>();
            if (localUserProfile.Name != null)
            {
                // A local user named alice is looked up under alice@localhost. Uid 1001, below, is
                // looked up under #1001@localhost. Both lookups run, so a user listed by name and
                // by uid gets both sets applied.
                string key = string.Format("{0}@localhost", userName);
                if (asgToLocalUser.TryGetValue(key, out asgsForUser) && asgsForUser != null)
                {
                    foreach (var asg in asgsForUser)
                    {
                        FillEffectiveUserAssignment(effectiveUser, asg);
                    }
                }
            }
            if (localUserProfile.Uid.HasValue)
            {
                string key = string.Format("#{0}@localhost", localUserProfile.Uid.Value);
                if (asgToLocalUser.TryGetValue(key, out asgsForUser) && asgsForUser != null)
                {
                    foreach (var asg in asgsForUser)
                    {
                        FillEffectiveUserAssignment(effectiveUser, asg);
                    }
                }
            }
        }

        /// <summary>
        /// The primary profile, if present, is added first, then the secondary profiles in their
        /// existing order.
        /// </summary>
        private void FillEffectiveUserProfiles(EffectiveUserInfo effectiveUser, AdUserEffectiveProfiles effectiveProfiles)
        {
            if (effectiveProfiles.PrimaryProfile != null)
            {
                effectiveUser.Profiles.Add(effectiveProfiles.PrimaryProfile);
            }
            foreach (var secProfile in effectiveProfiles.SecondaryProfiles)
            {
                effectiveUser.Profiles.Add(secProfile);
            }
        }

        private void FillEffectiveLocalUserProfiles(EffectiveUserInfo effectiveUser, EffectivePrimaryUserProfile effectiveProfile)
        {
            effectiveUser.Profiles.Add(effectiveProfile);
        }

        /// <summary>
        /// Expands every assignment into per-user records for a search that has no target user.
        /// Group members and user trustees are collected into one dictionary keyed by SID, so each
        /// user yields one merged record. Records are yielded only after all assignments have been
        /// gathered.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveAllWindowsEffectiveUsers(ManagedComputerInfo comp, ICollection<RoleAssignmentInfo> asgToAll, IEnumerable<RoleAssignmentInfo> asgToGroup, Dictionary<string, List<RoleAssignmentInfo>> asgToUser, string computerDomain)
        {
            // Resolve Users and add to EffectiveUsers dictionary
            Dictionary<SecurityIdentifier, EffectiveUserInfo> effectiveUsers = new Dictionary<SecurityIdentifier, EffectiveUserInfo>();

            // Each group assignment is expanded into its member users. A member reached through
            // several groups shares one record. A failed expansion is logged, and only that
            // assignment is skipped.
            foreach (RoleAssignmentInfo asg in asgToGroup)
            {
                if (asg.TrusteeType == TrusteeType.Group)
                {
                    try
                    {
                        IEnumerable<UserInfo> users;
                        if (asg.FspSid != null)
                        {
                            users = InternalCache.GroupUserMember.GetMembersBySid(asg.FspSid, computerDomain);
                        }
                        else
                        {
                            users = InternalCache.GroupUserMember.GetMembersByDn(asg.RawTrustee, computerDomain);
                        }

                        foreach (var user in users)
                        {
                            EffectiveUserInfo effectUserInfo;
                            if(!effectiveUsers.TryGetValue(user.Sid, out effectUserInfo))
                            {
                                effectUserInfo = comp == null ? new EffectiveUserInfo(user) : new EffectiveUserInfo(user, comp);
                                effectiveUsers.Add(user.Sid, effectUserInfo);
                            }
                            FillEffectiveUserAssignment(effectUserInfo, asg);
                        }
                    }
                    catch (ApplicationException appEx)
                    {
                        Trace.Warning(appEx.Message);
                    }
                    catch (COMException comEx)
                    {
                        Trace.Warning(comEx.Message);
                    }
                }
            }

            // An FSP SID trustee that is not cached is queued for a batch lookup, and its
            // assignments wait in missingUsers until the SID is resolved. A DN trustee that is not
            // cached is bound directly, cached, and applied at once.
            SidsResolve resolve = new SidsResolve(Session, UserInfo.RequiredAttributes);
            Dictionary<SecurityIdentifier, List<RoleAssignmentInfo>> missingUsers = new Dictionary<SecurityIdentifier, List<RoleAssignmentInfo>>();
            foreach (var pair in asgToUser)
            {
                foreach (var asg in pair.Value)
                {
                    UserInfo userInfo;
                    if (asg.FspSid != null)
                    {
                        if (!InternalCache.AdUsers.TryGetValue(asg.FspSid, out userInfo))
                        {
                            resolve.AddSid(asg.FspSid);
                            List<RoleAssignmentInfo> missingUserAssignments;
                            if (!missingUsers.TryGetValue(asg.FspSid, out missingUserAssignments))
                            {
                                missingUserAssignments = new List<RoleAssignmentInfo>();
                                missingUsers.Add(asg.FspSid, missingUserAssignments);
                            }
                            missingUserAssignments.Add(asg);
                            continue;
                        }
                    }
                    else if (!InternalCache.AdUsers.TryGetValue(asg.RawTrustee, out userInfo))
                    {
                        // Get Foreign User, Non CMS user
                        DirectoryEntry entry;
                        try
                        {
                            entry = Session.GetDirectoryEntry(asg.RawTrustee, UserInfo.RequiredAttributes);
                        }
                        catch (COMException)
                        {
                            // Ignore missing user
                            continue;
                        }
                        // The entry is disposed right after UserInfo.Create reads it. The UserInfo
                        // goes into the cache and the entry does not.
                        using (entry)
                        {
                            userInfo = UserInfo.Create(entry);
                            if (userInfo == null)
                            {
                                continue;
                            }
                            InternalCache.AdUsers.Add(userInfo);
                        }
                    }

                    EffectiveUserInfo effectUserInfo;
                    if (!effectiveUsers.TryGetValue(userInfo.Sid, out effectUserInfo))
                    {
                        effectUserInfo = comp == null ? new EffectiveUserInfo(userInfo) : new EffectiveUserInfo(userInfo, comp);
                        effectiveUsers.Add(userInfo.Sid, effectUserInfo);
                    }
                    FillEffectiveUserAssignment(effectUserInfo, asg);
                }
            }
            // Resolve SIDs for those existing users
            resolve.Flush();
            // Each resolved SID gets its waiting assignments applied to a new or existing record.
            // A SID that fails to resolve keeps its assignments in missingUsers; those are
            // discarded by the Clear below, so that trustee produces no record.
            if (resolve.HasResults)
            {
                foreach (var result in resolve.CollectResults())
                {
                    if (result.ResultType == ResultType.Success)
                    {
                        UserInfo userInfo = UserInfo.Create(result.Result);
                        if (userInfo != null)
                        {
                            InternalCache.AdUsers.Add(userInfo);
                            EffectiveUserInfo effectUserInfo;
                            if (!effectiveUsers.TryGetValue(userInfo.Sid, out effectUserInfo))
                            {
                                effectUserInfo = comp == null ? new EffectiveUserInfo(userInfo) : new EffectiveUserInfo(userInfo, comp);
                                effectiveUsers.Add(userInfo.Sid, effectUserInfo);
                            }

                            // move missing assignments to effective users role assignment dictionary
                            List<RoleAssignmentInfo> missingUserAssignments;
                            if (missingUsers.TryGetValue(result.Sid, out missingUserAssignments))
                            {
                                foreach (var asg in missingUserAssignments)
                                {
                                    FillEffectiveUserAssignment(effectUserInfo, asg);
                                }
                                missingUsers.Remove(result.Sid);
                            }
                        }
                    }
                }
            }
            missingUsers.Clear();


            // The dictionary is drained rather than enumerated. Each pass takes the first entry
            // from a fresh enumerator and removes it before yielding, so no enumerator is alive
            // across a removal or a yield. All-users assignments are applied last, to every
            // record.
            while (effectiveUsers.Count > 0)
            {
                var it = effectiveUsers.GetEnumerator();
                it.MoveNext();
                var pair = it.Current;
                effectiveUsers.Remove(pair.Key);
                foreach (RoleAssignmentInfo asgInfo in asgToAll)
                {
                    FillEffectiveUserAssignment(pair.Value, asgInfo);
                }
                yield return pair.Value;
            }

            // One extra record with no user stands for all AD users and carries only the all-users
            // assignments. For example, two group members plus one all-users assignment give three
            // records in total.
            if (asgToAll.Count > 0)
            {
                // remaining assignment set to empty EffectiveUserInfo
                EffectiveUserInfo effectUserInfo = comp == null ? new EffectiveUserInfo() : new EffectiveUserInfo(comp);
                foreach (RoleAssignmentInfo asgInfo in asgToAll)
                {
                    FillEffectiveUserAssignment(effectUserInfo, asgInfo);
                }
                yield return effectUserInfo;
            }
        }

        /// <summary>
        /// Evaluates only the filtered AD user, found by DN in the cache that InternalFindAll
        /// filled. Order: all-users assignments, then group assignments the user belongs to, then
        /// assignments keyed by the user's DN or SID. Each keyed assignment is also checked with
        /// IsMemberOfAssignment before it is applied.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> ResolveSingleWindowsEffectiveUser(ManagedComputerInfo comp, IEnumerable<RoleAssignmentInfo> asgToAll, IEnumerable<RoleAssignmentInfo> asgToGroup, Dictionary<string, List<RoleAssignmentInfo>> asgToUser, string computerDomain)
        {
            // Get AD user
            UserInfo userInfo;
            InternalCache.AdUsers.TryGetValue(DirectoryServices.GetDNFromLdapPath(m_adUser.ADsPath), out userInfo);
            EffectiveUserInfo effectUserInfo = comp == null ? new EffectiveUserInfo(userInfo) : new EffectiveUserInfo(userInfo, comp);

            foreach (RoleAssignmentInfo asgInfo in asgToAll)
            {
                FillEffectiveUserAssignment(effectUserInfo, asgInfo);
            }

            foreach (RoleAssignmentInfo asgInfo in asgToGroup)
            {
                if (IsMemberOfAssignment(asgInfo, effectUserInfo.User, computerDomain))
                {
                    FillEffectiveUserAssignment(effectUserInfo, asgInfo);
                }
            }

            if (effectUserInfo.User != null)
            {
                List<RoleAssignmentInfo> asgsForUser;

                if(effectUserInfo.User.Dn != null && asgToUser.TryGetValue(effectUserInfo.User.Dn, out asgsForUser) && asgsForUser != null)
                {
                    foreach (var asg in asgsForUser)
                    {
                        if (IsMemberOfAssignment(asg, effectUserInfo.User, computerDomain))
                        {
                            FillEffectiveUserAssignment(effectUserInfo, asg);
                        }
                    }
                }

                if (effectUserInfo.User.Sid != null && asgToUser.TryGetValue(effectUserInfo.User.Sid.ToString(), out asgsForUser) && asgsForUser != null)
                {
                    foreach (var asg in asgsForUser)
                    {
                        if (IsMemberOfAssignment(asg, effectUserInfo.User, computerDomain))
                        {
                            FillEffectiveUserAssignment(effectUserInfo, asg);
                        }
                    }
                }
            }

            // SystemRights stays null until some assignment applies, so a user with no applicable
            // assignment produces no record here.
            if (effectUserInfo.SystemRights.HasValue)
            {
                yield return effectUserInfo;
            }
        }

        /// <summary>
        /// Prepares an ancestor zone for its descendants. It caches roles, assignments and computer
        /// roles (plus rights when requested), and the effective user profiles along the way.
        /// </summary>
        private void UnixAncestorNode(ZoneTreeNode node)
        {
            DzObjectType objType = InternalIsGetRight
                ? DzObjectType.Role | DzObjectType.Right | DzObjectType.RoleAssignment | DzObjectType.ComputerRole
                : DzObjectType.Role | DzObjectType.RoleAssignment | DzObjectType.ComputerRole;
            // Cache ancestor zones' assignments
            node.CacheDzObjects(objType);
            // Cache effective user's profile along user sid attribute
            CacheEffectiveUserProfiles(node);
        }

        /// <summary>
        /// A leaf zone found for the user is cached at Computer level, so its computers and
        /// computer roles load. Each UNIX computer in it is then resolved with the same code the
        /// zone search uses.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> UnixEffectiveNode(ZoneTreeNode node)
        {
            // Cache leaf zone's profile(no computerrole) and assignment
            CacheDzObjectsOnLeafZone(ResolveLevel.Computer, node);

            CacheEffectiveUserProfiles(node);

            return ResolveZoneUnixComputers(node);
        }

        /// <summary>
        /// Like UnixEffectiveNode, but the computers come from those already recorded in
        /// ManagedComputers for this zone's DN. Each computer is linked to its scope and zone
        /// before its users are produced, and the computer node is cleared once they have been
        /// consumed.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> UnixEffectiveComputerNode(ZoneTreeNode node)
        {
            // Cache leaf zone's profile(no computerrole) and assignment
            CacheDzObjectsOnLeafZone(ResolveLevel.Computer, node);

            CacheEffectiveUserProfiles(node);

            var computers = InternalCache.ManagedComputers.GetComputersInZone(node.Zone.Dn);
            foreach(var managedComputer in computers)
            {

                ComputerInfo computer;
                InternalCache.AdComputers.TryGetValue(managedComputer.ComputerSid, out computer);

                if (computer != null)
                {
                    ComputerTreeNode compNode = new ComputerTreeNode(this, managedComputer);
                    compNode.Parent = node;

                    CacheEffectiveUserProfiles(compNode);

                    ComputerScopeInfo scopeInfo;
                    if(node.ComputerScopes.TryGetValue(compNode.ManagedComputer.DnsHostName, out scopeInfo))
                    {
                        scopeInfo.ManagedComputer = compNode.ManagedComputer;
                        compNode.ManagedComputer.Scope = scopeInfo;
                    }
                    compNode.ManagedComputer.Zone = node.Zone;

                    foreach (EffectiveUserInfo effectiveUserInfo in GetEffectiveUsers(ResolveLevel.Computer, compNode, node,managedComputer, computer))
                    {
                        yield return effectiveUserInfo;
                    }

                    compNode.Clear();
                }
            }
        }

        /// <summary>
        /// The Windows walk caches the same object types on ancestors as the UNIX walk, but no
        /// profiles, because no Windows path reads them.
        /// </summary>
        private void WindowsAncestorNode(ZoneTreeNode node)
        {
            DzObjectType objType = InternalIsGetRight
                ? DzObjectType.Role | DzObjectType.Right | DzObjectType.RoleAssignment | DzObjectType.ComputerRole
                : DzObjectType.Role | DzObjectType.RoleAssignment | DzObjectType.ComputerRole;
            // Cache ancestor zones' assignments
            node.CacheDzObjects(objType);
        }

        /// <summary>
        /// This path is reached only with an AD user filter, so each Windows computer in the leaf
        /// zone is evaluated for that single user. The computer's domain is used for its group
        /// membership checks.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> WindowsEffectiveNode(ZoneTreeNode node)
        {
            // Cache leaf zone's profile(no computerrole) and assignment
            CacheDzObjectsOnLeafZone(ResolveLevel.Computer, node);

            var computers = InternalCache.ManagedComputers.GetComputersInZone(node.Zone.Dn);
            foreach (var managedComputer in computers)
            {
                ComputerInfo computer;
                InternalCache.AdComputers.TryGetValue(managedComputer.ComputerSid, out computer);

                if (computer != null)
                {
                    string computerDomain = DirectoryServices.GetDomainNameFromDN(computer.Dn);

                    ComputerTreeNode compNode = new ComputerTreeNode(this, managedComputer);
                    compNode.Parent = node;

                    ComputerScopeInfo scopeInfo;
                    if (node.ComputerScopes.TryGetValue(compNode.ManagedComputer.DnsHostName, out scopeInfo))
                    {
                        scopeInfo.ManagedComputer = compNode.ManagedComputer;
                        compNode.ManagedComputer.Scope = scopeInfo;
                    }
                    compNode.ManagedComputer.Zone = node.Zone;

                    List<RoleAssignmentInfo> asgsToAll;
                    List<RoleAssignmentInfo> asgsToGroup;
                    Dictionary<string, List<RoleAssignmentInfo>> asgsToUser;
                    List<RoleAssignmentInfo> asgsToAllLocal;
                    List<RoleAssignmentInfo> asgsToLocalGroup;
                    Dictionary<string, List<RoleAssignmentInfo>> asgsToLocalUser;

                    node.GetActiveAssignments(computer, InternalIsIncludeAdUser, InternalIsIncludeLocalUser, out asgsToAll, out asgsToGroup, out asgsToUser, out asgsToAllLocal, out asgsToLocalGroup, out asgsToLocalUser);

                    foreach (EffectiveUserInfo effectiveUserInfo in ResolveSingleWindowsEffectiveUser(compNode.ManagedComputer, asgsToAll, asgsToGroup, asgsToUser, computerDomain))
                    {
                        yield return effectiveUserInfo;
                    }

                    compNode.Clear();
                }
            }
        }

        /// <summary>
        /// This overload and the next send a lone computer role or a lone computer to the right
        /// slot of the general overload, with the other slot set to null.
        /// </summary>
        private void CacheDzObjects(ResolveLevel level, ZoneTreeNode zoneNode, ComputerRole computerRole)
        {
            CacheDzObjects(level, zoneNode, null, computerRole);
        }

        private void CacheDzObjects(ResolveLevel level, ZoneTreeNode zoneNode, ComputerInfo computer)
        {
            CacheDzObjects(level, zoneNode, computer, null);
        }

        /// <summary>
        /// Ancestors are cached before the leaf zone, so the leaf's assignments are queried with
        /// its ancestors' roles and computer roles already loaded.
        /// </summary>
        private void CacheDzObjects(ResolveLevel level, ZoneTreeNode zoneNode, ComputerInfo computer = null, ComputerRole computerRole = null)
        {
            // cache ancestor zone assignments
            CacheDzObjectsOnAncestorZones(level, zoneNode);
            // cache leaf zones' computerrole and computer profiles and assignments
            CacheDzObjectsOnLeafZone(level, zoneNode, computer, computerRole);
        }

        /// <summary>
        /// Example: at Computer level with rights off, the types are Role, RoleAssignment, Computer
        /// and ComputerRole. At ComputerRole level, Computer is left out. At Zone level, only Role
        /// and RoleAssignment (plus Right when requested) are loaded.
        /// </summary>
        private void CacheDzObjectsOnLeafZone(ResolveLevel level, ZoneTreeNode zoneNode, ComputerInfo computer = null, ComputerRole computerRole = null)
        {
            var objTypes = InternalIsGetRight
                ? DzObjectType.Role | DzObjectType.Right | DzObjectType.RoleAssignment
                : DzObjectType.Role | DzObjectType.RoleAssignment;

            objTypes = level == ResolveLevel.ComputerRole ? DzObjectType.ComputerRole | objTypes : objTypes;
            objTypes = level == ResolveLevel.Computer ? DzObjectType.Computer | DzObjectType.ComputerRole | objTypes : objTypes;

            CacheDzObjectsOnZone(objTypes, zoneNode, computer,computerRole);
        }

        /// <summary>
        /// Example: at Zone level with rights off, ancestors load Role and RoleAssignment. At
        /// ComputerRole level they load Role and ComputerRole but no assignments. At Computer level
        /// they load all three.
        /// </summary>
        private void CacheDzObjectsOnAncestorZones(ResolveLevel level, ZoneTreeNode zoneNode)
        {
            ZoneTreeNode root = TreeHelper.GetRoot(zoneNode);

            var objTypes = InternalIsGetRight ? DzObjectType.Role | DzObjectType.Right : DzObjectType.Role;
            objTypes = (level == ResolveLevel.ComputerRole || level == ResolveLevel.Computer) ? DzObjectType.ComputerRole | objTypes : objTypes;
            objTypes = (level == ResolveLevel.Computer) ? DzObjectType.RoleAssignment | objTypes : objTypes;
            objTypes = (level == ResolveLevel.Zone) ? DzObjectType.RoleAssignment | objTypes : objTypes;

            ZoneTreeNode node = root;

            // The tree built for one target is expected to be a chain, so from the root the first
            // child always leads toward zoneNode. If zoneNode is the root, nothing is cached here.
            while (node != zoneNode)
            {
                CacheDzObjectsOnZone(objTypes, node);
                node = node.ChildZones[0];
            }
        }

        /// <summary>
        /// The filter role and right are pushed onto the node before its cache call. The computer
        /// role is passed by name only, as null when absent.
        /// </summary>
        private void CacheDzObjectsOnZone(DzObjectType objTypes, ZoneTreeNode zoneNode, ComputerInfo computer = null, ComputerRole computerRole = null)
        {
            if (m_role != null) 
            {
                zoneNode.Role = m_role;
            }
            if (m_right != null)
            {
                zoneNode.Right = m_right;
            }
            zoneNode.CacheDzObjects(objTypes, computer, computerRole == null ? null : computerRole.Name);
        }

        /// <summary>
        /// AD profiles are cached for the target user, which is null when there is no AD user
        /// filter, and the negated omitted-user flag is passed along. For local users, group
        /// profiles are cached before user profiles.
        /// </summary>
        private void CacheEffectiveUserProfiles(TreeNode node)
        {
            if(InternalIsIncludeAdUser)
            {
                UserInfo targetUser = GetTargetUser();
                node.CacheEffectiveUserProfiles(targetUser, !InternalIsIncludeOmittedUser);
            }
            if(InternalIsIncludeLocalUser)
            {
                node.CacheEffectiveLocalGroupProfiles();
                node.CacheEffectiveLocalUserProfiles(!InternalIsIncludeOmittedUser);
            }
        }

        /// <summary>
        /// Returns null when there is no AD user filter, or when the user's DN is not found in
        /// AdUsers.
        /// </summary>
        private UserInfo GetTargetUser()
        {
            UserInfo targetUser = null;
            if (m_adUser != null)
            {
                InternalCache.AdUsers.TryGetValue(DirectoryServices.GetDNFromLdapPath(m_adUser.ADsPath), out targetUser);
            }
            return targetUser;
        }

        /// <summary>
        /// Builds the records for one target node, either a zone or a computer. AD users come from
        /// the node's effective profiles, plus assigned users without a profile when omitted users
        /// are included. Local users come from the node's local profiles. Both kinds get their
        /// assignments merged and are filtered by SystemRights and IsVisible unless omitted users
        /// are included.
        /// </summary>
        private IEnumerable<EffectiveUserInfo> GetEffectiveUsers(ResolveLevel resolveLevel, TreeNode targetNode, ZoneTreeNode zoneNode, ManagedComputerInfo managedComputerInfo = null, ComputerInfo computerInfo = null)
        {
            List<RoleAssignmentInfo> asgsToAll;
            List<RoleAssignmentInfo> asgsToGroup;
            Dictionary<string, List<RoleAssignmentInfo>> asgsToUser;
            List<RoleAssignmentInfo> asgsToAllLocal;
            List<RoleAssignmentInfo> asgsToLocalGroup;
            Dictionary<string, List<RoleAssignmentInfo>> asgsToLocalUser;

            if (resolveLevel == ResolveLevel.ComputerRole)
            {
                zoneNode.GetActiveAssignmentsInComputerRole(InternalIsIncludeAdUser, InternalIsIncludeLocalUser, out asgsToAll, out asgsToGroup, out asgsToUser, out asgsToAllLocal, out asgsToLocalGroup, out asgsToLocalUser);
            }
            else
            {
                zoneNode.GetActiveAssignments(computerInfo, InternalIsIncludeAdUser, InternalIsIncludeLocalUser, out asgsToAll, out asgsToGroup, out asgsToUser, out asgsToAllLocal, out asgsToLocalGroup, out asgsToLocalUser);
            }

            if (InternalIsIncludeAdUser)
            {
                IEnumerable<KeyValuePair<SecurityIdentifier, AdUserEffectiveProfiles>> usersAssigned;
                if (InternalIsIncludeOmittedUser)
                {
                    // The profiles are copied into a new list so that omitted users can be
                    // appended without changing the node's own dictionary. The list is complete
                    // before it is enumerated below.
                    var effectiveUsers = new List<KeyValuePair<SecurityIdentifier, AdUserEffectiveProfiles>>(targetNode.EffectiveUserProfiles);
                    usersAssigned = effectiveUsers;
                    foreach (var user in GetAssignedUserWithoutProfiles(targetNode.EffectiveUserProfiles, asgsToUser))
                    {
                        effectiveUsers.Add(new KeyValuePair<SecurityIdentifier, AdUserEffectiveProfiles>(user.Sid, new AdUserEffectiveProfiles()));
                    }
                }
                else
                {
                    usersAssigned = targetNode.EffectiveUserProfiles;
                }

                // Stays empty when no computer is given (zone or computer-role level), so
                // membership checks then run without a computer domain.
                string computerDomain = string.Empty;
                if (computerInfo != null)
                {
                    computerDomain = DirectoryServices.GetDomainNameFromDN(computerInfo.Dn);
                }

                foreach (var entry in usersAssigned)
                {
                    UserInfo userInfo;
                    // The profiles are keyed by SID, and an entry whose SID is not in AdUsers is
                    // skipped, since a record needs the UserInfo.
                    if (InternalCache.AdUsers.TryGetValue(entry.Key, out userInfo))
                    {
                        var effectiveUserInfo = new EffectiveUserInfo(userInfo, managedComputerInfo);
                        FillEffectiveUserProfiles(effectiveUserInfo, entry.Value);
                        FillEffectiveUserAssignments(effectiveUserInfo, asgsToAll, asgsToGroup, asgsToUser, computerDomain);

                        if (!InternalIsIncludeOmittedUser)
                        {
                            // omitted user filter is not set, remove all the omitted users before we return 
                            if (!effectiveUserInfo.SystemRights.HasValue || !effectiveUserInfo.IsVisible)
                            {
                                // when omitted users fileter is not set
                                // 1) If there is no assignment for this user, effectiveUserInfo.SystemRights will be null
                                //    This indicates user is omitted. Remove omitted user in this case. 
                                // 2) If there is assignment for this user, but the assignment's right is $PASS and the assigned role does not have visible rights
                                //    then effectiveUserInfo.SystemRights will be $PASS, but effectiveUserInfo.IsVisible will be false. In this case, user is also considered as omitted.
                                continue;
                            }
                        }

                        yield return effectiveUserInfo;
                    }
                }
            }

            if (InternalIsIncludeLocalUser)
            {
                // Each local user gets its profile added first, because
                // FillEffectiveLocalUserAssignments reads it back from Profiles[0].
                foreach (var entry in targetNode.EffectiveLocalUserProfiles)
                {
                    var effectiveUserInfo = new EffectiveUserInfo(entry.Key, managedComputerInfo);
                    FillEffectiveLocalUserProfiles(effectiveUserInfo, entry.Value);
                    FillEffectiveLocalUserAssignments(effectiveUserInfo, asgsToAllLocal, asgsToLocalGroup, asgsToLocalUser, targetNode);

                    if (!InternalIsIncludeOmittedUser)
                    {
                        // omitted user filter is not set, remove all the omitted users before we return 
                        if (!effectiveUserInfo.SystemRights.HasValue || !effectiveUserInfo.IsVisible)
                        {
                            // omitted user fileter is not set
                            // 1) If no assignment for this user or there is assignment for this user, but the assignment's right is $PASS w/o visibility, the user will be filtered
                            continue;
                        }
                    }

                    yield return effectiveUserInfo;
                }
            }
        }

        /// <summary>
        /// Parses a local group trustee of the form %gid@localhost. For %500@localhost, '@' is at
        /// index 4, end is 3, Substring(1, 3) gives "500", and gid becomes 500. A non-numeric part
        /// becomes groupName instead. Without '%', without '@', or with nothing between them, both
        /// outputs stay null.
        /// </summary>
        private static void GetLocalGroupTrustee(string rawTrustee, out int? gid, out string groupName)
        {
            gid = null;
            groupName = null;
            int start = 1;
            int end = rawTrustee.IndexOf('@') - 1;
            /*
             * For group, the holding format is %gid@localhost
             */
            if (rawTrustee.StartsWith("%") && end > 0)
            {
                int gidStr;
                string name = rawTrustee.Substring(start, end);
                if (int.TryParse(name, out gidStr))
                {
                    gid = gidStr;
                }
                else
                {
                    groupName = name;
                }
            }
        }

        /// <summary>
        /// Per-searcher store of directory data that resolvers reuse during one search. Create
        /// builds it with the searcher's session, and the group membership helpers receive this
        /// same cache.
        /// </summary>
        internal class Cache
        {
            internal Cache(Session session)
            {
                this.AdUsers = new PrincipalCache<UserInfo>();
                this.AdComputers = new PrincipalCache<ComputerInfo>();
                this.AdGroups = new GroupPrincipalCache();
                this.GroupUserMember = new GroupUserMember(session, this);
                this.GroupComputerMember = new GroupComputerMember(session, this);
                this.Zones = new ZoneCache();
                this.ManagedComputers = new ManagedComputerCache();
                // Profile lists are keyed without regard to case.
                this.Profiles = new Dictionary<string, List<UserProfile>>(StringComparer.OrdinalIgnoreCase);
                this.UserTokenGroups = new HashSet<SecurityIdentifier>();
                this.ComputerTokenGroups = new HashSet<SecurityIdentifier>();
            }
            public PrincipalCache<UserInfo> AdUsers { get; private set; }
            public PrincipalCache<ComputerInfo> AdComputers { get; private set; }
            public GroupPrincipalCache AdGroups { get; private set; }
            public GroupUserMember GroupUserMember { get; private set; }
            public GroupComputerMember GroupComputerMember { get; private set; }


            //<summary>
            // zones that cached in current search
            //</summary>
            public ZoneCache Zones { get; private set; }

            //<summary>
            // managed computers that cached in current search
            //</summary>
            public ManagedComputerCache ManagedComputers { get; private set; }

            //<summary>
            // zone profiles that cached in current search
            //</summary>
            public bool IsProfileCached { get; internal set; }
            public Dictionary<string, List<UserProfile>> Profiles { get; private set; }

            /// <summary>
            /// These flags tell whether InternalFindAll's tokenGroups refresh for the user or the
            /// computer succeeded. A false flag means the matching SID set was never filled.
            /// </summary>
            public bool IsUserTokenGroupsCached { get; internal set; }
            public HashSet<SecurityIdentifier> UserTokenGroups { get; private set; }

            public bool IsComputerTokenGroupsCached { get; internal set; }
            public HashSet<SecurityIdentifier> ComputerTokenGroups { get; private set; }
        }
    }
}
