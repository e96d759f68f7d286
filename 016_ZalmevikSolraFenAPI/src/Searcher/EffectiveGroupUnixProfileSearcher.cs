/*
 * Finds the effective group UNIX profiles that apply in a hierarchical zone or on a hierarchical
 * zone computer, merging the profiles of the same AD group as it walks from the starting zone up
 * through its parents. Create stores the session, and the chained setters store filters and scope
 * in fields and return the same instance. FindAll then picks a path by scope: a zone goes straight
 * to GetEffectiveGroupUnixProfiles, while a computer first reads the computer's own groups
 * container and passes its partial dictionary and its set of finished group SIDs into the same
 * zone walk. Both paths are iterators, so directory searches run only as the caller enumerates.
 * IsSkipGroup applies the name, gid and orphan filters to each finished profile before it is
 * yielded.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.DALRIVIK50;
using adsearch = Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Searcher
{
    public class EffectiveGroupUnixProfileSearcher
    {
        /// <summary>
        /// Set only by Create; used to resolve SFU domains and to open every directory searcher.
        /// </summary>
        private Session m_session                   = null;

        /// <summary>
        /// When set, only profiles whose own defined Name is exactly equal (ordinal, case-sensitive
        /// Equals) are returned.
        /// </summary>
        private string m_name                       = null;
        /// <summary>
        /// Nullable so that "no gid filter" is distinct from every gid value; IsSkipGroup compares
        /// it against -1 when a profile has no gid.
        /// </summary>
        private long? m_gid                         = null;
        /// <summary>
        /// When set, each zone's query is narrowed to profiles linked to this group's SID.
        /// </summary>
        private IGroup m_adGroup                    = null;

        /// <summary>
        /// Starting zone of the walk; when both scopes are set, it wins over m_hComputer both in
        /// FindAll and in the walk.
        /// </summary>
        private IHierarchicalZone m_zone            = null;
        private IHierarchicalZoneComputer m_hComputer  = null;

        /// <summary>
        /// When true, profiles that never get both an effective name and gid are still returned
        /// after the walk ends.
        /// </summary>
        private bool m_includeIncomplete            = false;
        /// <summary>
        /// Orphan profiles (IsOrphan) are dropped unless this is true.
        /// </summary>
        private bool m_includeOrphan                = false;

        /// <summary>
        /// Private so that instances come only from Create.
        /// </summary>
        private EffectiveGroupUnixProfileSearcher()
        {

        }

        /// <summary>
        /// Create instance of Group UNIX profile searcher
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static EffectiveGroupUnixProfileSearcher Create(Session session)
        {
            // The session is stored as given and is used by every later search.
            return new EffectiveGroupUnixProfileSearcher() { m_session = session };
        }

        /// <summary>
        /// Spefiy the group to search effective profiles for
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public EffectiveGroupUnixProfileSearcher AdGroupEquals(IGroup group)
        {
            if (group == null)
            {
                throw new ArgumentException("AD group cannot be null or empty");
            }

            // Only null is rejected; the group's SID is read later, at enumeration time.
            m_adGroup = group;
            return this;
        }

        /// <summary>
        /// Specify the name of the Group to search
        /// </summary>
        /// <param name="groupUnixName"></param>
        /// <returns></returns>
        public EffectiveGroupUnixProfileSearcher NameEquals(string groupUnixName)
        {
            if (string.IsNullOrEmpty(groupUnixName))
            {
                throw new ArgumentException("Group UNIX profile name cannot be null or empty");
            }

            m_name = groupUnixName;
            return this;
        }

        /// <summary>
        /// Specify the gid of the group to search
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        public EffectiveGroupUnixProfileSearcher GidEquals(long gid)
        {
            // Any value is accepted; because an undefined gid is compared as -1, GidEquals(-1)
            // matches profiles that have no gid.
            m_gid = gid;
            return this;
        }

        /// <summary>
        /// Specify the scope of the search operation with <inZone>
        /// Exclusive with <InComp> method
        /// </summary>
        /// <param name="zone"></param>
        /// <returns></returns>
        public EffectiveGroupUnixProfileSearcher InZone(IZone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zone cannot be null or empty");
            }

            // Only hierarchical zones are accepted, because the walk follows Parent and
            // IsBlockGroupInheritance, and the cast below depends on this check.
            if(!zone.IsHierarchical)
            {
                throw new ArgumentException("Zone can only be a hierarchical zone");
            }
            
            m_zone = (IHierarchicalZone)zone;
            return this;
        }

        /// <summary>
        /// Specify the scope of the search operation with <inComp>
        /// Exclusive with <InZone> method
        /// </summary>
        /// <param name="hComputer"></param>
        /// <returns></returns>
        public EffectiveGroupUnixProfileSearcher InComputer(IHierarchicalZoneComputer hComputer)
        {
            if (hComputer == null)
            {
                throw new ArgumentException("Computer zone cannot be null or empty");
            }

            // Nothing clears m_zone here, so if InZone was also called, the zone scope is used and
            // this computer is ignored.
            m_hComputer = hComputer;
            return this;
        }

        /// <summary>
        /// Should search Result contair incomplete profiles
        /// Default: false
        /// </summary>
        /// <param name="includeIncomplete"></param>
        /// <returns></returns>
        public EffectiveGroupUnixProfileSearcher IncludeIncomplete(bool includeIncomplete)
        {
            m_includeIncomplete = includeIncomplete;
            return this;
        }
        
        /// <summary>
        /// Should include orphan GroupUnixProfile?
        /// </summary>
        /// <param name="includeOrphan"></param>
        /// <returns></returns>
        public EffectiveGroupUnixProfileSearcher IncludeOrphan(Boolean includeOrphan)
        {
            m_includeOrphan = includeOrphan;
            return this;
        }

        /// <summary>
        /// Return a list of all found GroupUnixProfile
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IHierarchicalGroup> FindAll()
        {
            // The zone is checked first, so it takes priority when both scopes are set.
            if (m_zone != null)
            {
                return GetEffectiveGroupUnixProfiles(null, null);
            }
            else if (m_hComputer != null)
            {
                return GetEffectiveGroupUnixProfilesFromComputer();
            }
            else
            {
                // FindAll is not itself an iterator, so this throws at call time rather than on
                // enumeration.
                throw new InvalidOperationException("We assume either <InZone> or <InComp> must exist");
            }
        }

        /// <summary>
        /// Return one of found GroupUnixProfile
        /// </summary>
        /// <returns></returns>
        public IHierarchicalGroup FindOne()
        {
            // FirstOrDefault stops the enumeration after the first yielded profile, so zones
            // further up are never searched; returns null when nothing matches.
            return FindAll().FirstOrDefault();
        }

        /// <summary>
        /// Walks the zone chain upward. profiles holds incomplete, partly merged profiles keyed by
        /// group SID, or by lower-case DN when a profile has no parentLink; hasChecked holds the
        /// SIDs already finished, so copies of those groups in parent zones are ignored. Null
        /// arguments start empty.
        /// </summary>
        private IEnumerable<IHierarchicalGroup> GetEffectiveGroupUnixProfiles(Dictionary<string, IHierarchicalGroup> profiles, HashSet<string> hasChecked)
        {
            if (profiles == null)
            {
                profiles = new Dictionary<string, IHierarchicalGroup>();
            }

            if (hasChecked == null)
            {
                hasChecked = new HashSet<string>();
            }

            IHierarchicalZone hzone = (m_zone != null) ? 
                                       m_zone : (m_hComputer != null) ? m_hComputer.Zone : null;
            // Zone IDs already searched; this ends the loop if a Parent chain leads back to a zone
            // seen before.
            HashSet<string> hasVisited = new HashSet<string>();
            while (hzone != null && !hasVisited.Contains(hzone.ID))
            {
                DirectorySearcherEx searcher = null;
                SearchResultCollection results = null;

                try
                {
                    // SFU zones keep UNIX data on the AD group objects themselves. These are
                    // searched on a DC of the zone's SFU domain across the whole subtree, matched
                    // by the zone's NIS domain.
                    if (hzone.IsSFU)
                    {
                        Domain domain = m_session.GetDomain(hzone.SFUDomain);
                        searcher = new DirectorySearcherEx(m_session, domain);
                        searcher.PropertiesToLoad.AddRange(GroupSfuProfile.REQUIRED_ATTRIBUTES);
                        searcher.Target = DirectorySearcherEx.TargetType.DC;
                        searcher.SearchScope = SearchScope.Subtree;
                        
                        adsearch.ISearchFilter searchFilter = adsearch.SearchFilter.And(
                            adsearch.SearchFilter.EqualityMatch("objectCategory", "group"),
                            adsearch.SearchFilter.EqualityMatch("objectClass", "group"),
                            adsearch.SearchFilter.EqualityMatch("msSFU30NisDomain", hzone.NISDomain)
                        );

                        if (m_adGroup != null)
                        {
                            string sidString = DirectoryServices.GetStringSid(m_adGroup.GetDirectoryEntry());
                            searchFilter = adsearch.SearchFilter.And(
                                searchFilter, 
                                adsearch.SearchFilter.EqualityMatch("objectSid", sidString)
                            );
                        }

                        searcher.SearchFilter = searchFilter;

                        results = searcher.FindAll();
                        foreach (SearchResult result in results)
                        {
                            // The profile is built before the SID checks, so results skipped below
                            // simply discard it.
                            SfuGroupUnixProfile profile = new SfuGroupUnixProfile(hzone.Cims, result);

                            // Results with no objectSid cannot be keyed and are skipped.
                            if (result.Properties["objectSid"].Count <= 0)
                            {
                                continue;
                            }

                            string objectSid = DirectoryServices.GetStringSid((byte[])result.Properties["objectSid"][0]);
                            if (string.IsNullOrEmpty(objectSid))
                            {
                                continue;
                            }

                            // The group was already finished in a nearer zone, so the nearer
                            // zone's values are kept and this copy is ignored.
                            if (hasChecked.Contains(objectSid))
                            {
                                continue;
                            }

                            // The group was seen in a nearer zone but was incomplete, so the
                            // earlier profile takes this parent-zone profile through
                            // InheritFromProfile.
                            if(profiles.ContainsKey(objectSid))
                            {
                                ((GroupUnixProfile)profiles[objectSid]).InheritFromProfile(profile);
                            }
                            else
                            {
                                profiles[objectSid] = profile;
                            }

                            // A profile is finished once both its effective name and gid are
                            // defined; for example, name in zone A and gid in parent B completes
                            // it at B. Moving its SID from profiles to hasChecked makes it yield
                            // at most once.
                            if (profiles[objectSid].IsEffectiveNameDefined && profiles[objectSid].IsEffectiveGidDefined)
                            {
                                //Remove work object from the dictionary
                                IHierarchicalGroup returned = profiles[objectSid];
                                hasChecked.Add(objectSid);
                                profiles.Remove(objectSid);
                                if(!IsSkipGroup(returned))
                                { 
                                   // Because this yield sits inside try/finally, the finally block
                                   // still disposes results and searcher when the caller stops
                                   // early, as FindOne does.
                                   yield return returned;
                                }
                            }
                        }
                    }
                    else if (hzone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 ||
                             hzone.Schema == ZoneSchema.Dynamic_Schema_5_0
                     )
                    {
                        // The group restriction matches a keywords value of the form "parentLink:"
                        // followed by the group SID string.
                        adsearch.ISearchFilter filter = GroupUnixProfile.GetSearchFilter(hzone.Schema);
                        if (m_adGroup != null)
                        {
                            string hashString = "parentLink:" + DirectoryServices.GetStringSid(m_adGroup.GetDirectoryEntry());
                            filter = adsearch.SearchFilter.And(filter, adsearch.SearchFilter.EqualityMatch("keywords", hashString));
                        }

                        // Only direct children of the zone's groups container are searched
                        // (OneLevel); a zone with no container adds nothing and the walk moves on.
                        DirectoryEntry groupsContainer = hzone.GetGroupsContainer();
                        if (groupsContainer != null)
                        {
                            searcher = new DirectorySearcherEx(m_session, groupsContainer);
                            searcher.PropertiesToLoad.Clear();
                            searcher.PropertiesToLoad.AddRange(GroupUnixProfile.REQUIRED_ATTRIBUTES);
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter = filter;

                            results = searcher.FindAll();
                            foreach (SearchResult result in results)
                            {
                                GroupUnixProfile profile = new GroupUnixProfile(hzone.Cims, hzone, null, result);
                                // keywords is parsed into name/value pairs, where parentLink
                                // carries the SID of the linked AD group.
                                CimsData data = new CimsData(result.Properties["keywords"]);
                                string objectSid = data["parentLink"].Value as string;
                                //have objectsid, means a group has unixprofile 
                                if (!string.IsNullOrEmpty(objectSid))
                                {
                                    if (hasChecked.Contains(objectSid))
                                    {
                                        continue;
                                    }

                                    if (profiles.ContainsKey(objectSid))
                                    {
                                        ((GroupUnixProfile)profiles[objectSid]).InheritFromProfile(profile);
                                    }
                                    else
                                    {
                                        profiles[objectSid] = profile;
                                    }

                                    if (profiles[objectSid].IsEffectiveNameDefined && profiles[objectSid].IsEffectiveGidDefined)
                                    {
                                        //Remove work object from the dictionary
                                        IHierarchicalGroup returned = profiles[objectSid];
                                        hasChecked.Add(objectSid);
                                        profiles.Remove(objectSid);
                                        if(!IsSkipGroup(returned))
                                        { 
                                              yield return returned;
                                        }
                                    }
                                }
                                else
                                {
                                    // Profiles with no parentLink are keyed by lower-case DN. They
                                    // never enter hasChecked, so only the m_includeIncomplete pass
                                    // can return them.
                                    string adKey = DirectoryServices.GetDNFromLdapPath(result.Path).ToLower();
                                    profiles[adKey] = profile;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Thrown during enumeration, after any profiles from nearer zones have
                        // already been yielded.
                        throw new NotSupportedException("Unsupport zone schema: " + hzone.Schema);
                    }
                }
                finally
                {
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

                hasVisited.Add(hzone.ID);
                // The walk stops at a zone that blocks group inheritance, or at the root when
                // Parent is null.
                hzone = hzone.IsBlockGroupInheritance ? null : hzone.Parent;
            }

            // Whatever is left in profiles never became complete, including DN-keyed entries; it
            // is returned only on request and still passes through IsSkipGroup.
            if (m_includeIncomplete)
            {
                foreach (var pair in profiles.Where(pair => !hasChecked.Contains(pair.Key)))
                {
                    IHierarchicalGroup val = pair.Value;
                    if(!IsSkipGroup(val))
                    {
                        yield return val;
                    }
                }
            }
        }

        /// <summary>
        /// Computer scope. The computer's own groups container is searched first, so its values
        /// take precedence; the leftovers and finished SIDs then go to the zone walk that starts at
        /// the computer's zone.
        /// </summary>
        private IEnumerable<IHierarchicalGroup> GetEffectiveGroupUnixProfilesFromComputer()
        {
            Dictionary<string, IHierarchicalGroup> profiles = new Dictionary<string, IHierarchicalGroup>();
            HashSet<string> hasChecked = new HashSet<string>();

            if (m_hComputer == null)
            {
                // Since this method is an iterator, this check runs only when enumeration begins.
                throw new ApplicationException("Can only get effective profiles from hierarchical zone computer.");
            }

            // Only a concrete HierarchicalZoneComputer with a ComputerZoneADsPath gets its own
            // container searched; any other computer goes straight to the zone walk with empty
            // state.
            HierarchicalZoneComputer hComputer = m_hComputer as HierarchicalZoneComputer;
            if (hComputer != null)
            {
                if (!string.IsNullOrEmpty(hComputer.ComputerZoneADsPath))
                {
                    if (hComputer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 ||
                        hComputer.Schema == ZoneSchema.Dynamic_Schema_5_0
                     )
                    {
                        adsearch.ISearchFilter filter = GroupUnixProfile.GetSearchFilter(hComputer.Schema);
                        if (m_adGroup != null)
                        {
                            string hashString = "parentLink:" + DirectoryServices.GetStringSid(m_adGroup.GetDirectoryEntry());
                            filter = adsearch.SearchFilter.And(filter, adsearch.SearchFilter.EqualityMatch("keywords", hashString));
                        }

                        SearchResultCollection results = null;
                        DirectoryEntry groupsContainer = null;
                        DirectorySearcherEx searcher = null;
                        try
                        {
                            groupsContainer = hComputer.GetGroupsContainer();
                            if (groupsContainer != null)
                            {
                                searcher = new DirectorySearcherEx(m_session, groupsContainer);
                                searcher.PropertiesToLoad.Clear();
                                searcher.PropertiesToLoad.AddRange(GroupUnixProfile.REQUIRED_ATTRIBUTES);
                                searcher.SearchScope = SearchScope.OneLevel;                               
                                searcher.SearchFilter = filter;

                                results = searcher.FindAll();
                                foreach (SearchResult result in results)
                                {
                                    // Built with the zone's Cims but with the computer as the
                                    // profile's owner.
                                    GroupUnixProfile profile = new GroupUnixProfile(hComputer.Zone.Cims, hComputer, null, result);
                                    CimsData data = new CimsData(result.Properties["keywords"]);
                                    string objectSid = data["parentLink"].Value as string;
                                    //have objectsid, means a group has unixprofile 
                                    if (!string.IsNullOrEmpty(objectSid))
                                    {
                                        if (hasChecked.Contains(objectSid))
                                        {
                                            continue;
                                        }

                                        // No merging happens at this level: the dictionary starts
                                        // empty, so a SID repeated in this container keeps only
                                        // the later profile.
                                        profiles[objectSid] = profile;

                                        if (profiles[objectSid].IsEffectiveNameDefined && profiles[objectSid].IsEffectiveGidDefined)
                                        {
                                            //Remove work object from the dictionary
                                            IHierarchicalGroup returned = profiles[objectSid];
                                            hasChecked.Add(objectSid);
                                            profiles.Remove(objectSid);
                                            if (!IsSkipGroup(returned))
                                            {
                                                yield return returned;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        string adKey = DirectoryServices.GetDNFromLdapPath(result.Path).ToLower();
                                        profiles[adKey] = profile;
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

                            // The container obtained here is disposed together with the results
                            // and the searcher.
                            if (groupsContainer != null)
                            {
                                groupsContainer.Dispose();
                                groupsContainer = null;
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
                        throw new NotSupportedException("Unsupport zone schema: " + hComputer.Schema);
                    }
                }
            }

            // m_zone is null on this path because FindAll chooses it only then, so the walk starts
            // at m_hComputer.Zone and skips SIDs already finished at the computer level.
            foreach (IHierarchicalGroup val in GetEffectiveGroupUnixProfiles(profiles, hasChecked))
            {
                yield return val;
            }
        }

        /// <summary>
        /// Applies the filters in order: name, then gid, then orphan; the first mismatch marks the
        /// profile as skipped. It compares the profile's own Name and GroupId, not the effective
        /// values. For example, with NameEquals("dev") and no name defined, name is null and the
        /// profile is skipped.
        /// </summary>
        private bool IsSkipGroup(IHierarchicalGroup profile)
        {
            bool result = false;

            //Check name
            string name = (profile.IsNameDefined) ? profile.Name : null;
            if (!result)
            {
                if (!String.IsNullOrEmpty(m_name) && !m_name.Equals(name))
                {
                    result = true;
                }
            }

            //Check gid
            long gid = (profile.IsGidDefined) ? profile.GroupId : -1;
            if (!result)
            {
                if (m_gid.HasValue && (m_gid != gid))
                {
                    result = true;
                }
            }

            //Check orphan
            if(!result)
            {
                if((!m_includeOrphan) && (profile.IsOrphan))
                {
                    result = true;
                }
            }
            
            return result;
        }  
    }
}
