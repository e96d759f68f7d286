/*
 * Enumerates the user Unix profiles that take effect for a zone, or for one computer in a zone.
 * Profiles come from directory containers and from users who appear only as trustees of role
 * assignments. GetEnumerator creates two lookup maps and then drains lazy iterators in a fixed
 * order: the computer container, the zone-tree containers, the computer-scope assignments and the
 * zone-tree global assignments. Each candidate with a parent link passes through IsSkipUser, which
 * both filters it and records it, so an earlier source wins over a later one. A later source loses
 * on a repeated profile ID, a second primary for one SID, or a repeated effective name for that
 * SID. Count, IsEmpty, Find and Refresh all throw NotSupportedException, so enumeration is the
 * only way to use the collection.
 */
using System;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Generic;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;
using DALRIVIK = Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    // The collection class for effective user profiles
    internal class EffectiveUserProfileCollection : IEnumerable, IUserUnixProfiles
    {
        // Private fields
        
        // The cache used to evaluate profiles and zags.
        private readonly EffectiveCache m_cache;
        // The zone the DALRIVIK object resides in.
        private readonly Zone m_zone;
        // The computer is null when the collection is built for a zone.
        private readonly HierarchicalZoneComputer m_computer;

        // IDs of profiles that have been loaded.
        private HashSet<string> m_loadedProfileIDs;
        // SIDs of profiles that have been loaded.
        private Dictionary<string, LoadedSid> m_loadedSids;

        /// <summary>
        /// Zone-level collection: m_computer stays null, so GetEnumerator skips both computer
        /// sources and IsSkipUser resolves roles against m_zone.
        /// </summary>
        public EffectiveUserProfileCollection(EffectiveCache cache, Zone zone)
        {
            m_cache = cache;
            m_zone = zone;
        }

        /// <summary>
        /// Computer-level collection: the zone is the computer's own zone, and the explicit cast
        /// throws InvalidCastException if that zone object is not a Zone.
        /// </summary>
        public EffectiveUserProfileCollection(EffectiveCache cache, HierarchicalZoneComputer computer)
        {
            m_cache = cache;
            m_computer = computer;
            m_zone = (Zone)computer.Zone;
        }

        /// <summary>
        /// Searches the whole subtree of a domain controller in the zone's SFU domain for user
        /// objects whose msSFU30NisDomain equals the zone's NIS domain. Each object's own SID
        /// string is its parent link, and every SFU profile is passed as primary.
        /// </summary>
        private IEnumerable<IHierarchicalUser> GetSfuZoneUserProfiles(Zone zone)
        {
            var dcName = zone.Cims.GetDcOnDomain(zone.SFUDomain);
            // The searcher and its result set are disposed when the iterator finishes or when its
            // enumerator is disposed early by the caller's foreach.
            using (var searcher = new DirectorySearcherEx(dcName, zone.Cims.UserName, zone.Cims.Password))
            {
                searcher.Target = DirectorySearcherEx.TargetType.DC;
                searcher.PropertiesToLoad.AddRange(UserSfuProfile.RequiredAttributes);
                searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                searcher.SearchFilter = SearchFilter.And(
                    SearchFilter.EqualityMatch("objectCategory", "user"),
                    SearchFilter.EqualityMatch("objectClass", "user"),
                    SearchFilter.EqualityMatch("msSFU30NisDomain", zone.NISDomain));

                using (var results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        var properties = result.GetProperties("objectSid");
                        // Results without an objectSid value, or whose SID converts to an empty
                        // string, are dropped before IsSkipUser sees them.
                        if (properties != null && properties.Count >= 1)
                        {
                            var parentLink = DirectoryServices.GetStringSid((byte[])properties[0]); 
                            if (!string.IsNullOrEmpty(parentLink))
                            {
                                var profile = new SfuUserUnixProfile(zone.Cims, result);
                                if (!IsSkipUser(profile, parentLink, true))
                                {
                                    yield return profile;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads profiles directly under the zone's users container (one level only); a zone
        /// without that container yields nothing. The parent link comes from the "parentLink" entry
        /// of the keywords data.
        /// </summary>
        private IEnumerable<IHierarchicalUser> GetStandardZoneUserProfiles(Zone zone)
        {
            var usersContainer = zone.GetUsersContainer();
            if (usersContainer != null)
            {
                using (var searcher = new DirectorySearcherEx(usersContainer))
                {
                    searcher.PropertiesToLoad.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);
                    searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                    searcher.SearchFilter = UserUnixProfile.GetSearchFilter(zone.Schema);
                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // Get the cims data from the keywords attribute
                            var properties = result.GetProperties("keywords");
                            if (properties != null)
                            {
                                var cimsData = new CimsData(properties);
                                // The "as string" cast turns a non-string value into null, which
                                // the next check then drops.
                                string parentLink = cimsData["parentLink"].Value as string;
                                if (!string.IsNullOrEmpty(parentLink))
                                {
                                    // An "altGuid" entry marks a secondary profile, which is
                                    // passed as non-primary so an already returned primary for the
                                    // same SID does not block it.
                                    bool isSecondary = cimsData.Contains("altGuid");
                                    var profile = new UserUnixProfile(zone.Cims, zone, null, result);
                                    if (!IsSkipUser(profile, parentLink, !isSecondary))
                                    {
                                        yield return profile;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same reading as GetStandardZoneUserProfiles, but over the computer's internal users
        /// container and schema, with the computer as the profile's owner.
        /// </summary>
        private IEnumerable<IHierarchicalUser> GetComputerUserProfiles()
        {
            var computerUsersContainer = m_computer.InternalUsersContainer;
            if (computerUsersContainer != null)
            {
                using (var searcher = new DirectorySearcherEx(computerUsersContainer))
                {
                    searcher.PropertiesToLoad.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);
                    searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                    searcher.SearchFilter = UserUnixProfile.GetSearchFilter(m_computer.Schema);
                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // Get the cims data from the keywords attribute
                            var properties = result.GetProperties("keywords");
                            if (properties != null)
                            {
                                var cimsData = new CimsData(properties);
                                string parentLink = cimsData["parentLink"].Value as string;
                                if (!string.IsNullOrEmpty(parentLink))
                                {
                                    bool isSecondary = cimsData.Contains("altGuid");
                                    var profile = new UserUnixProfile(m_computer.Zone.Cims, m_computer, null, result);
                                    if (!IsSkipUser(profile, parentLink, !isSecondary))
                                    {
                                        yield return profile;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds profiles for users who appear only as trustees of global role assignments in the
        /// zone's store; a zone with no store yields nothing.
        /// </summary>
        private IEnumerable<IHierarchicalUser> GetZoneAssignedUsersWithoutScp(Zone zone)
        {
            // There must be a dzStore associated with this DALRIVIK object
            var store = zone.GetDzStore(false);
            if (store == null)
            {
                yield break;
            }

            // Always look at entire store for compatibility
            var filter = store.GetAssignmentFilter()
                .GlobalOnly()
                .AssignedToPrincipal(TrusteeType.User);

            // Enumerate them all
            var assignments = RoleAssignments.Create(filter);
            foreach (RoleAssignmentBase asg in assignments)
            {
                // If this is a User then there was really an AzManUser associated 
                // with this assignment.
                var user = asg.InternalGetTrustee() as EffectiveCache.User;
                // Trustees of any other type are ignored. The user's SID string serves as parent
                // link and the profile is primary, so it loses to any container profile that
                // already returned a primary for that SID.
                if (user != null)
                {
                    string parentLink = user.Sid.ToString();
                    var profile = new UserUnixProfile(zone.Cims, zone, new User(zone.Cims, user));
                    if (!IsSkipUser(profile, parentLink, true))
                    {
                        yield return profile;
                    }
                }
            }
        }

        /// <summary>
        /// Computer counterpart of GetZoneAssignedUsersWithoutScp, limited to assignments in the
        /// computer's own scope; a computer without a scope yields nothing.
        /// </summary>
        private IEnumerable<IHierarchicalUser> GetComputerAssignedUsersNoScp()
        {
            // Always use the one from the computer.
            var scope = m_computer.GetScope();
            if (scope == null)
            {
                yield break;
            }

            var filter = scope.Store.GetAssignmentFilter()
                .InScope(scope)
                .AssignedToPrincipal(TrusteeType.User);

            // Enumerate them all
            var assignments = RoleAssignments.Create(filter);
            foreach (RoleAssignmentBase asg in assignments)
            {
                // If this is a User then there was really an AzManUser associated 
                // with this assignment.
                var user = asg.InternalGetTrustee() as EffectiveCache.User;
                if (user != null)
                {
                    string parentLink = user.Sid.ToString();
                    var profile = new UserUnixProfile(
                        m_computer.Zone.Cims, m_computer, new User(m_computer.Zone.Cims, user));
                    if (!IsSkipUser(profile, parentLink, true))
                    {
                        yield return profile;
                    }
                }
            }
        }

        /// <summary>
        /// Walks from m_zone up through the cache's parent zones, yielding each zone's container
        /// profiles. For example, zone C under B under A yields C's profiles, then B's, then A's.
        /// The walk stops when there is no parent or when a zone DN, compared case-insensitively,
        /// was already visited, which also ends a cyclic chain.
        /// </summary>
        private IEnumerable<IHierarchicalUser> GetZoneTreeUserProfiles()
        {
            var loadedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var currentZone = m_zone;
            for (string zoneDN = DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
                currentZone != null && !loadedZones.Contains(zoneDN);
                zoneDN = (currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath)))
            {
                loadedZones.Add(zoneDN);

                // SFU zones are searched through SFU attributes; other zones through their users
                // container.
                IEnumerable<IHierarchicalUser> profiles = (currentZone.IsSFU ? GetSfuZoneUserProfiles(currentZone) :
                    GetStandardZoneUserProfiles(currentZone));
                foreach (var profile in profiles)
                {
                    yield return profile;
                }

                // The "as Zone" cast ends the walk when the parent is missing or is not a Zone.
                currentZone = m_cache.GetParentZone(currentZone) as Zone;
            }
        }

        /// <summary>
        /// Same upward zone walk as GetZoneTreeUserProfiles, yielding assignment-only users for
        /// each zone.
        /// </summary>
        private IEnumerable<IHierarchicalUser> GetZoneTreeAssignedUsersNoScp()
        {
            // Iterate over all the potential AzManUsers that might have zags that apply in this zone (not according to
            // any stores ACL)
            var loadedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var currentZone = m_zone;
            for (string zoneDN = DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
                currentZone != null && !loadedZones.Contains(zoneDN);
                zoneDN = (currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath)))
            {
                loadedZones.Add(zoneDN);
                foreach (var profile in GetZoneAssignedUsersWithoutScp(currentZone))
                {
                    yield return profile;
                }

                currentZone = m_cache.GetParentZone(currentZone) as Zone; 
            }
        }

        /// <summary>
        /// Returns true to drop a candidate; each check runs only while no earlier check has
        /// already skipped it. It needs m_loadedSids and m_loadedProfileIDs, which exist only while
        /// GetEnumerator runs. An accepted profile is recorded, gets its roles resolved, and has
        /// the cache attached.
        /// </summary>
        private bool IsSkipUser(IHierarchicalUser profile, string parentLink, bool isPrimary)
        {
            bool skip = false;
            UserUnixProfile auProfile = profile as UserUnixProfile;
            SfuUserUnixProfile sfuProfile = profile as SfuUserUnixProfile;
            LoadedSid loadedSid = null;
            string profileName = null;

            // Target must be either being an authenticated profile or an sfu profile
            if (auProfile == null && sfuProfile == null)
            {
                skip = true;
            }

            // Must have a valid target
            if (!skip && string.IsNullOrEmpty(parentLink))
            {
                skip = true;
            }

            // A second primary profile for an already returned sid is not returned.
            if (!skip && m_loadedSids.TryGetValue(parentLink, out loadedSid))
            {
                // If SID S already returned a primary, another primary for S is skipped, but a
                // secondary still proceeds. loadedSid stays set here for the name check further
                // down.
                skip = (loadedSid.IsPrimaryReturned & isPrimary);
            }

            // Already returned
            if (!skip && m_loadedProfileIDs.Contains(profile.ID))
            {
                // Profile IDs are compared case-insensitively, so the same profile found through
                // two sources is returned once.
                skip = true;
            }

            // The parent object must exist
            if (!skip && m_cache.GetObjectBySid(parentLink) == null)
            {
                // The parent object must be resolvable by SID through the cache.
                skip = true;
            }

            // Resolve effective profile to know if the incoming user has a conflicting primary or secondary name
            // with a currently loaded one by different parentLink.
            if (!skip)
            {
                if (auProfile != null)
                {
                    // Container profiles resolve against the shared cache; SFU profiles use their
                    // own overload with no arguments.
                    auProfile.ResolveEffectiveProfile(m_cache);
                }
                else
                {
                    profile.ResolveEffectiveProfile();
                }

                // An undefined effective name becomes null, and a null name never causes a skip.
                profileName = profile.IsEffectiveNameDefined ? profile.EffectiveName : null;

                // The effective name has to be unique.
                if (!string.IsNullOrEmpty(profileName) && loadedSid != null && loadedSid.Names.Contains(profileName))
                {
                    // Names are compared only among profiles with the same parent link,
                    // case-insensitively. For example, if S's primary resolved to "x", a secondary
                    // for S that also resolves to "X" is skipped.
                    skip = true;
                }
            }

            // Mark all the checked ones
            if (!skip)
            {
                // Add ID
                m_loadedProfileIDs.Add(profile.ID);

                // Add sid and name info
                if (!m_loadedSids.TryGetValue(parentLink, out loadedSid))
                {
                    // The first accepted profile for a parent link creates that link's record.
                    loadedSid = new LoadedSid();
                    m_loadedSids.Add(parentLink, loadedSid);
                }

                // Have finally primary retruned
                if (isPrimary)
                {
                    // The flag is only ever set, never cleared, until the maps are discarded at
                    // the end of enumeration.
                    loadedSid.IsPrimaryReturned = true;
                }

                // Add effective profile name
                if (!string.IsNullOrEmpty(profileName) && !loadedSid.Names.Contains(profileName))
                {
                    loadedSid.Names.Add(profileName);
                }

                // Prefetch the zag data
                if (m_computer != null)
                {
                    // Roles are resolved up front against the computer when there is one,
                    // otherwise against the zone.
                    profile.ResolveEffectiveRoles(m_computer);
                }
                else
                {
                    profile.ResolveEffectiveRoles(m_zone);
                }

                // Hook up cache so to avoid multiple computations later if caller drills into the profile
                if (auProfile != null)
                {
                    auProfile.EffCache = m_cache;
                }
                else
                {
                    sfuProfile.EffCache = m_cache;
                }
            }

            return skip;
        }

        /// <summary>
        /// Each enumeration starts with empty, case-insensitive maps, so acceptance depends only on
        /// what this pass has already returned.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            m_loadedProfileIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_loadedSids = new Dictionary<string, LoadedSid>(StringComparer.OrdinalIgnoreCase);

            // Return the profiles in the order of computer users container, zone users containers,
            //  computer role assignment and zone role assignment.
            if (m_computer != null)
            {
                foreach (var profile in GetComputerUserProfiles())
                {
                    yield return profile;
                }
            }

            foreach (var profile in GetZoneTreeUserProfiles())
            {
                yield return profile;
            }

            if (m_computer != null)
            {
                foreach (var profile in GetComputerAssignedUsersNoScp())
                {
                    yield return profile;
                }
            }

            foreach (var profile in GetZoneTreeAssignedUsersNoScp())
            {
                yield return profile;
            }

            // The maps are released only when the caller enumerates to the end; stopping early
            // leaves them in place until the next GetEnumerator call replaces them.
            m_loadedProfileIDs.Clear();
            m_loadedProfileIDs = null;

            m_loadedSids.Clear();
            m_loadedSids = null;
        }

        // Find the user unix profile by the specific zone
        public IUserUnixProfile Find(IZone zone)
        {
            // Lookup by zone is not offered; callers must enumerate.
            throw new System.NotSupportedException();
        }

        public int Count { get { throw new System.NotSupportedException(); } }
        public bool IsEmpty { get { throw new System.NotSupportedException(); } }

        public void Refresh()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Per-parent-link record: whether a primary profile was returned, plus the set of
        /// effective names already returned for that link.
        /// </summary>
        private class LoadedSid
        {
            public bool IsPrimaryReturned;

            public HashSet<string> Names { get; private set; }

            public LoadedSid()
            {
                Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
