/*
 * Finds the effective Unix profiles of Active Directory users for a hierarchical zone or a
 * hierarchical zone computer. Create starts a fluent builder and the other setters add optional
 * filters. FindAll picks the zone walk when InZone was set, and otherwise the computer path. The
 * computer path first reads the computer's own override profiles and then hands its partial
 * results to the same zone walk. The zone walk climbs from the start zone through each parent,
 * merging profiles per user key with InheritFromProfile until IsEffectiveCompleted holds, and then
 * yields each merged profile that passes IsSkipUser. Both searches are iterators, so Active
 * Directory is queried, and the filter fields are read, only while the returned sequence is
 * enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API.Searcher
{
    /// <summary>
    /// Search UserUnixProfile in AD
    /// This class implementes the factory pattern.
    /// </summary>
    public class EffectiveUserUnixProfileSearcher
    {
        /// <summary>
        /// Passed to every DirectorySearcherEx and used to resolve the SFU domain; Create stores
        /// whatever it is given without checking it.
        /// </summary>
        private Session m_session; //cannot be null, required when performing search on AD

        /// <summary>
        /// When non-empty, only profiles whose defined Name equals this value exactly
        /// (case-sensitive string.Equals) are yielded; the check runs on the merged profile.
        /// </summary>
        private string m_name;
        /// <summary>
        /// Null means no uid filter; a profile whose uid is not defined is compared as -1.
        /// </summary>
        private Nullable<long> m_uid;
        /// <summary>
        /// Unlike the name and uid filters, this narrows the LDAP query itself: by objectSid for
        /// SFU zones and by the parentLink keyword for the other schemas.
        /// </summary>
        private IUser m_adUser;

        /// <summary>
        /// Takes precedence in FindAll; when set, m_hComputer is ignored.
        /// </summary>
        private IHierarchicalZone m_zone;
        /// <summary>
        /// Used only when m_zone is null; its Zone is where the zone walk starts after the
        /// computer-level search.
        /// </summary>
        private IHierarchicalZoneComputer m_hComputer;

        /// <summary>
        /// When true, profiles still missing some effective attribute after the whole parent chain
        /// has been walked are yielded at the end.
        /// </summary>
        private bool m_includeIncomplete;
        /// <summary>
        /// When false, IsSkipUser drops every profile whose IsOrphan is true.
        /// </summary>
        private bool m_includeOrphan;

        /// <summary>
        /// Prevent from being instantiated from other classes
        /// </summary>
        private EffectiveUserUnixProfileSearcher()
        {
        }

        /// <summary>
        /// Creates the specified session.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns></returns>
        public static EffectiveUserUnixProfileSearcher Create(Session session)
        {
            // The object initializer can set the private field because it runs inside the class;
            // this and the private constructor are the only ways to create an instance.
            return new EffectiveUserUnixProfileSearcher { m_session = session };
        }

        /// <summary>
        /// Search profiles that belong to the specified AD user
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public EffectiveUserUnixProfileSearcher AdUserEquals(IUser user)
        {
            // The message says "or empty", but only null is rejected here.
            if (user == null)
            {
                throw new ArgumentException("AD user cannot be null or empty");
            }

            m_adUser = user;

            return this;
        }


        /// <summary>
        /// Specifies the entry name of the profiles to search.
        /// </summary>
        /// <param name="userUnixName">Unix name of the user.</param>
        /// <returns></returns>
        public EffectiveUserUnixProfileSearcher NameEquals(string userUnixName)
        {
            // An empty name would turn the filter off in IsSkipUser anyway, so it is rejected
            // outright.
            if (string.IsNullOrEmpty(userUnixName))
            {
                throw new ArgumentException("User UNIX profile name cannot be null or empty");
            }

            m_name = userUnixName;

            return this;
        }

        /// <summary>
        /// Specifies the uid of the profiles to search.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <returns></returns>
        public EffectiveUserUnixProfileSearcher UidEquals(long uid)
        {
            // No range check; any long is accepted, and passing -1 matches profiles whose uid is
            // undefined, because IsSkipUser compares those as -1.
            m_uid = uid;
            return this;
        }

        /// <summary>
        /// Search profiles in the specified zone
        /// </summary>
        /// <param name="zone">The zone.</param>
        /// <returns></returns>
        public EffectiveUserUnixProfileSearcher InZone(IZone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zone cannot be null or empty");
            }
            // This guard is what makes the cast below valid; a non-hierarchical zone would
            // otherwise fail the cast.
            if (!zone.IsHierarchical)
            {
                throw new ArgumentException("Zone can only be a hierarchical zone");
            }

            m_zone = (IHierarchicalZone)zone;
            return this;
        }

        /// <summary>
        /// Search profiles for the specified computer.
        /// </summary>
        /// <param name="hComputer">The hierarchical zone computer.</param>
        /// <returns></returns>
        public EffectiveUserUnixProfileSearcher InComputer(IHierarchicalZoneComputer hComputer)
        {
            if (hComputer == null)
            {
                throw new ArgumentException("Computer zone cannot be null or empty");
            }

            m_hComputer = hComputer;
            return this;
        }


        /// <summary>
        /// Returns this so calls can be chained like the other setters.
        /// </summary>
        public EffectiveUserUnixProfileSearcher IncludeIncomplete(bool includeIncomplete)
        {
            m_includeIncomplete = includeIncomplete;
            return this;
        }

        public EffectiveUserUnixProfileSearcher IncludeOrphan(bool includeOrphan)
        {
            m_includeOrphan = includeOrphan;
            return this;
        }

        /// <summary>
        /// FindAll is not an iterator itself, so a missing InZone and InComputer throws at the
        /// call. Errors from the search methods only appear once enumeration starts.
        /// </summary>
        public IEnumerable<IHierarchicalUser> FindAll()
        {
            if (m_zone != null)
            {
                return GetEffectiveUserUnixProfiles(null, null);
            }

            if (m_hComputer != null)
            {
                return GetEffectiveUserUnixProfilesFromComputer();
            }

            throw new InvalidOperationException("We assume either <InZone> or <InComp> must exist");
        }

        /// <summary>
        /// Finds the first profile
        /// </summary>
        /// <returns></returns>
        public IHierarchicalUser FindOne()
        {
            // FirstOrDefault stops enumeration after the first yielded profile, so parent zones
            // beyond that point are never searched and the iterator's finally blocks dispose the
            // open searcher; returns null when nothing is yielded.
            return FindAll().FirstOrDefault();
        }

        /// <summary>
        /// Gets the effective user unix profiles.
        /// </summary>
        /// <param name="profiles">The profiles collected so far.</param>
        /// <param name="hasChecked">The keys of the profiles already completed.</param>
        /// <returns></returns>
        private IEnumerable<IHierarchicalUser> GetEffectiveUserUnixProfiles(Dictionary<string, IHierarchicalUser> profiles, HashSet<string> hasChecked)
        {
            // The zone path passes null, so each enumeration starts with fresh collections.
            if (profiles == null)
            {
                profiles = new Dictionary<string, IHierarchicalUser>();
            }

            if (hasChecked == null)
            {
                hasChecked = new HashSet<string>();
            }

            // Guards the parent walk against a zone chain that loops: a zone ID seen a second time
            // ends the loop.
            HashSet<string> hasVisited = new HashSet<string>();

            // Starts at m_zone, otherwise at the computer's zone; with neither set the loop body
            // never runs.
            IHierarchicalZone hzone = m_zone != null ? m_zone : m_hComputer != null ? m_hComputer.Zone : null;
            while (hzone != null && !hasVisited.Contains(hzone.ID))
            {
                DirectorySearcherEx searcher = null;
                SearchResultCollection results = null;
                try
                {
                    // SFU profiles are searched across the whole SFU domain on a domain controller
                    // and keyed by the user's objectSid, not by a parentLink keyword.
                    if (hzone.IsSFU)
                    {
                        Domain sfuDomain = m_session.GetDomain(hzone.SFUDomain);

                        searcher = new DirectorySearcherEx(m_session, sfuDomain);
                        searcher.PropertiesToLoad.AddRange(UserSfuProfile.REQUIRED_ATTRIBUTES);
                        searcher.Target = DirectorySearcherEx.TargetType.DC;
                        searcher.SearchScope = SearchScope.Subtree;

                        var searchFilter = SearchFilter.And(
                                              SearchFilter.EqualityMatch("objectCategory", "user"), // "objectCategory=user"
                                              SearchFilter.EqualityMatch("objectClass", "user"), // "objectClass=user"
                                              SearchFilter.EqualityMatch("msSFU30NisDomain", hzone.NISDomain)); // "msSFU30NisDomain=XXX,  The NIS domain name"

                        if (m_adUser != null)
                        {
                            // For SFU the user is matched by objectSid. For the DALRIVIK schemas it is
                            // matched by the "parentLink:<sid>" value stored in keywords.
                            string userSid = DirectoryServices.GetStringSid(m_adUser.GetDirectoryEntry());

                            searchFilter = SearchFilter.And(searchFilter,
                                                           SearchFilter.EqualityMatch("objectSid", userSid)); // "objectSid=XXX,  user id"
                        }

                        searcher.SearchFilter = searchFilter;

                        results = searcher.FindAll();
                        foreach (SearchResult result in results)
                        {
                            // A profile object is built for every result, even ones dropped below.
                            SfuUserUnixProfile profile = new SfuUserUnixProfile(hzone.Cims, result);

                            // Results without an objectSid value contribute nothing.
                            if (result.Properties["objectSid"].Count > 0)
                            {
                                string sid = DirectoryServices.GetStringSid((byte[])result.Properties["objectSid"][0]);
                                // A SID in hasChecked was already completed in a zone nearer the
                                // start, so this parent-zone profile for the same user is ignored.
                                if (!string.IsNullOrEmpty(sid) && !hasChecked.Contains(sid))
                                {
                                    // Zones are visited child first, so the stored profile came
                                    // from a nearer zone; InheritFromProfile is called on it with
                                    // the profile from this farther zone.
                                    if (profiles.ContainsKey(sid))
                                    {
                                        ((UserUnixProfile)profiles[sid]).InheritFromProfile(profile);
                                    }
                                    else
                                    {
                                        profiles[sid] = profile;
                                    }

                                    // Example: the start zone defines name and uid and its parent
                                    // adds primary group, home directory and shell; after the
                                    // parent's search all five effective values are defined, so
                                    // the profile is yielded once and its SID is marked done.
                                    if (IsEffectiveCompleted(profiles[sid]))
                                    {
                                        IHierarchicalUser p = profiles[sid];
                                        hasChecked.Add(sid);
                                        profiles.Remove(sid);


                                        // The name, uid and orphan filters run only on the merged
                                        // profile, so a skipped user still stays in hasChecked and
                                        // is not reconsidered in higher zones.
                                        if (!IsSkipUser(p))
                                        {
                                            yield return p;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (hzone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || hzone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        // UNIX users, filter is: (objectCategory=dalrivikPerson) (objectClass=dalrivikPerson) and not disabled
                        var searchFilter = UserUnixProfile.GetSearchFilter(hzone.Schema);

                        if (m_adUser != null)
                        {
                            // The keyword value is the text "parentLink:" followed by the user's
                            // string SID, matching how these schemas link a profile to its AD
                            // user.
                            string value = string.Format("{0}:{1}", "parentLink", DirectoryServices.GetStringSid(m_adUser.GetDirectoryEntry()));

                            searchFilter = SearchFilter.And(searchFilter,
                                                            SearchFilter.EqualityMatch("keywords", value)); // "keywords=XXX,  user id"
                        }

                        // With no users container the zone contributes nothing, but it is still
                        // marked visited and the walk moves on to its parent.
                        DirectoryEntry users = hzone.GetUsersContainer();
                        if (users != null)
                        {
                            searcher = new DirectorySearcherEx(m_session, users);
                            searcher.PropertiesToLoad.Clear();
                            searcher.PropertiesToLoad.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);
                            // Only direct children of the users container are searched.
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter = searchFilter;

                            results = searcher.FindAll();
                            foreach (SearchResult result in results)
                            {
                                UserUnixProfile profile = new UserUnixProfile(hzone.Cims, (Zone)hzone, null, result);

                                // The keywords attribute is parsed into name/value pairs; altIndex
                                // and parentLink are read from it.
                                CimsData cimsData = new CimsData(result.Properties["keywords"]);
                                string altIndex = (string)cimsData["altIndex"].Value;
                                int altIndex_value = 0;

                                // A positive integer altIndex marks a stand-alone profile: it is
                                // yielded as is, without merging or a completeness check. Example:
                                // "2" is yielded here; "0", "-3" or "x" fall through to the
                                // parentLink handling.
                                if (!string.IsNullOrEmpty(altIndex) && int.TryParse(altIndex, out altIndex_value) && altIndex_value > 0)
                                {
                                    if (!IsSkipUser(profile))
                                    {
                                        yield return profile;
                                    }

                                    continue;
                                }

                                // parentLink holds the SID of the AD user, so it is the merge key,
                                // the same kind of key the SFU branch uses.
                                string linkSid = cimsData["parentLink"].Value as string;
                                if (!string.IsNullOrEmpty(linkSid))
                                {
                                    // This user was already completed by a nearer zone or by a
                                    // computer override.
                                    if (hasChecked.Contains(linkSid))
                                    {
                                        continue;
                                    }

                                    if (profiles.ContainsKey(linkSid))
                                    {
                                        ((UserUnixProfile)profiles[linkSid]).InheritFromProfile(profile);
                                    }
                                    else
                                    {
                                        profiles[linkSid] = profile;
                                    }

                                    if (IsEffectiveCompleted(profiles[linkSid]))
                                    {
                                        IHierarchicalUser p = profiles[linkSid];
                                        hasChecked.Add(linkSid);
                                        profiles.Remove(linkSid);

                                        if (!IsSkipUser(p))
                                        {
                                            yield return p;
                                        }
                                    }
                                }
                                else
                                {
                                    // Profiles without a parentLink are keyed by their lowercased
                                    // DN. Nothing here ever checks them for completion, so they
                                    // come out only through the IncludeIncomplete pass.
                                    string sid = DirectoryServices.GetDNFromLdapPath(result.Path).ToLower();
                                    profiles[sid] = profile;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Thrown during enumeration, so profiles from nearer zones may already
                        // have been yielded.
                        throw new NotSupportedException("Unsupport zone schema: " + hzone.Schema);
                    }
                }
                finally
                {
                    // The finally block also runs when the caller stops enumerating early, because
                    // disposing the iterator runs pending finally blocks.
                    if (results != null)
                    {
                        results.Dispose();
                        results = null;
                    }

                    if (searcher != null)
                    {
                        searcher.Dispose();
                        searcher = null;
                    }
                }

                // The zone is marked visited only after its search ends, and then the walk moves
                // to its parent; a zone with no parent ends the loop.
                hasVisited.Add(hzone.ID);
                hzone = hzone.Parent;
                searcher = null;
            }


            if (m_includeIncomplete)
            {
                // Yields what never reached completeness, including the DN-keyed profiles, in
                // dictionary order, still subject to IsSkipUser.
                foreach (IHierarchicalUser p in profiles.Where(pair => hasChecked.Contains(pair.Key) == false).Select(pair => pair.Value))
                {
                    if (!IsSkipUser(p))
                    {
                        yield return p;
                    }
                }
            }
        }


        /// <summary>
        /// Gets the effective user unix profiles from computer.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<IHierarchicalUser> GetEffectiveUserUnixProfilesFromComputer()
        {
            // Seeded here and then handed to the zone walk, so computer overrides are stored first
            // and zone profiles are merged into them.
            Dictionary<string, IHierarchicalUser> profiles = new Dictionary<string, IHierarchicalUser>();
            HashSet<string> hasChecked = new HashSet<string>();

            if (m_hComputer == null)
            {
                throw new ApplicationException("Can only get effective profiles from hierarchical zone computer.");
            }

            // get the UNIX profiles for the computer
            HierarchicalZoneComputer hcomputer = m_hComputer as HierarchicalZoneComputer;

            if (hcomputer != null && !string.IsNullOrEmpty(hcomputer.ComputerZoneADsPath))
            {
                if (hcomputer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || hcomputer.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    // UNIX users, filter is: (objectCategory=dalrivikPerson) (objectClass=dalrivikPerson) and not disabled
                    var searchFilter = UserUnixProfile.GetSearchFilter(hcomputer.Schema);

                    if (m_adUser != null)
                    {
                        string value = string.Format("{0}:{1}", "parentLink", DirectoryServices.GetStringSid(m_adUser.GetDirectoryEntry()));

                        searchFilter = SearchFilter.And(searchFilter,
                                                        SearchFilter.EqualityMatch("keywords", value)); // "keywords=XXX,  user id"
                    }


                    SearchResultCollection results = null;
                    DirectoryEntry usersContainer = null;
                    DirectorySearcherEx searcher = null;
                    try
                    {
                        // We need to specifically query the computer zone for computer overrides
                        usersContainer = hcomputer.GetUsersContainer();

                        if (usersContainer != null)
                        {
                            searcher = new DirectorySearcherEx(m_session, usersContainer);
                            searcher.PropertiesToLoad.Clear();
                            searcher.PropertiesToLoad.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter = searchFilter;

                            results = searcher.FindAll();
                            foreach (SearchResult result in results)
                            {
                                // Override profiles are bound to the computer rather than to a
                                // zone, with the CIMS of the computer's zone.
                                UserUnixProfile profile = new UserUnixProfile(hcomputer.Zone.Cims, hcomputer, null, result);

                                CimsData cimsData = new CimsData(result.Properties["keywords"]);
                                string altIndex = (string)cimsData["altIndex"].Value;
                                int altIndex_value = 0;

                                if (!string.IsNullOrEmpty(altIndex) && int.TryParse(altIndex, out altIndex_value) && altIndex_value > 0)
                                {
                                    if (!IsSkipUser(profile))
                                    {
                                        yield return profile;
                                    }

                                    continue;
                                }

                                string linkSid = cimsData["parentLink"].Value as string;
                                if (!string.IsNullOrEmpty(linkSid))
                                {
                                    if (hasChecked.Contains(linkSid))
                                    {
                                        continue;
                                    }

                                    // Within the computer container a later profile with the same
                                    // parentLink replaces the earlier one instead of inheriting
                                    // from it.
                                    profiles[linkSid] = profile;

                                    // An override that is complete on its own is yielded at once,
                                    // and its SID in hasChecked makes the zone walk ignore that
                                    // user's zone profiles.
                                    if (IsEffectiveCompleted(profiles[linkSid]))
                                    {
                                        IHierarchicalUser p = profiles[linkSid];
                                        hasChecked.Add(linkSid);
                                        profiles.Remove(linkSid);

                                        if (!IsSkipUser(p))
                                        {
                                            yield return p;
                                        }
                                    }
                                }
                                else
                                {
                                    // Same DN keying as in the zone walk; these entries are merged
                                    // with zone profiles only if a zone profile uses the same key.
                                    string sid = DirectoryServices.GetDNFromLdapPath(result.Path).ToLower();
                                    profiles[sid] = profile;
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (results != null)
                        {
                            results.Dispose();
                            results = null;
                        }

                        // The users container entry obtained from the computer is disposed
                        // together with the searcher and the results.
                        if (usersContainer != null)
                        {
                            usersContainer.Dispose();
                            usersContainer = null;
                        }

                        if (searcher != null)
                        {
                            searcher.Dispose();
                            searcher = null;
                        }
                    }
                }
                else
                {
                    // Thrown before the zone walk starts, so nothing is yielded for an unsupported
                    // computer schema.
                    throw new NotSupportedException("Unsupport zone schema: " + hcomputer.Schema);
                }
            }

            // The zone walk continues with the same dictionary and set, so incomplete overrides
            // collect inherited values from the computer's zone and its parents.
            foreach (var p in GetEffectiveUserUnixProfiles(profiles, hasChecked))
            {
                yield return p;
            }
        }


        /// <summary>
        /// Returns true when the profile must be left out; the name, uid and orphan checks run in
        /// that order, and the first failure decides.
        /// </summary>
        private bool IsSkipUser(IHierarchicalUser profile)
        {
            bool isSkip = false;

            // An undefined name is treated as null, so any name filter excludes the profile.
            string name = profile.IsNameDefined ? profile.Name : null;
            if (!isSkip && !string.IsNullOrEmpty(m_name) && !m_name.Equals(name))
            {
                isSkip = true;
            }

            long uid = profile.IsUidDefined ? profile.UserId : -1;
            // Both sides are long?, so an unset filter never causes a skip here.
            if (!isSkip && m_uid != null && m_uid != uid)
            {
                isSkip = true;
            }

            if (!isSkip && !m_includeOrphan && profile.IsOrphan)
            {
                isSkip = true;
            }

            return isSkip;
        }

        /// <summary>
        /// A profile counts as complete only when all five effective attributes are defined,
        /// whichever zone supplied each one.
        /// </summary>
        private bool IsEffectiveCompleted(IHierarchicalUser profile)
        {
            return profile.IsEffectiveNameDefined
                && profile.IsEffectiveUidDefined
                && profile.IsEffectivePrimaryGroupDefined
                && profile.IsEffectiveHomeDirectoryDefined
                && profile.IsEffectiveShellDefined;
        }

    }
}
