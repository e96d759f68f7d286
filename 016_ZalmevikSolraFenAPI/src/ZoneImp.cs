/*
 * Looks up Unix user and group profiles for a zone stored in a directory reached through
 * System.DirectoryServices, choosing a profile family from the zone's Schema (DALRIVIK30,
 * DALRIVIK20, DALRIVIK50 or the SFU classes) and rejecting other values with
 * NotSupportedException. Most lookups build an ISearchFilter for the chosen family, pass it with
 * m_cims and this zone to that family's static Get, and then take the first match, report whether
 * any matched, or throw when a unique match is required. Local user and group lookups work only
 * for DALRIVIK_RFC_2307_3 and Dynamic_Schema_5_0. The hierarchical group enumeration starts at
 * this zone and walks up Parent, merging same-named local group profiles from ancestor zones into
 * the nearer zone's profile. Every directory bind uses the credentials held in m_cims.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Import;

namespace Zalmevik.SolraFen.API
{
    public partial class Zone : IZone
    {
        #region Zone Public Methods

        #region User unix profiles

        /// <summary>
        /// Returns only the first element of whatever list the chosen branch produces, so when the
        /// user has several profiles in this zone the caller gets whichever one Get listed first,
        /// and null when nothing matched.
        /// </summary>
        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public IUserUnixProfile GetUserUnixProfile(IUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user", "User object cannot be null");
            }

            IList profiles = new ArrayList();
            // IsSFU is tested before any Schema comparison, so an SFU zone never reaches the
            // search-filter branches below. Object.Equals compares the attribute value with
            // NISDomain through the value's own Equals, so for strings the match is exact and
            // case-sensitive: "Lab" does not match "lab".
            if (IsSFU)
            {
                DirectoryEntry userEntry = user.GetDirectoryEntry();
                if (userEntry != null && Object.Equals(userEntry.GetProperties("msSFU30NisDomain").Value, NISDomain))
                {
                    // Hierarchical SFU zones wrap the user's entry in the DALRIVIK50 SFU profile
                    // type, and flat SFU zones use UserSfuProfile; either way the list holds at
                    // most one item.
                    if (IsHierarchical)
                    {
                        profiles.Add(new DALRIVIK50.SfuUserUnixProfile(m_cims, userEntry));
                    }
                    else
                    {
                        profiles.Add(new UserSfuProfile(m_cims, userEntry));
                    }
                }
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                // Get returns a new list that replaces the empty ArrayList, so the Count check
                // below sees only the search results.
                ISearchFilter filter = DALRIVIK30.UserUnixProfile.GetSearchFilter(user);
                profiles = DALRIVIK30.UserUnixProfile.Get(m_cims, this, filter);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                ISearchFilter filter = DALRIVIK20.UserUnixProfile.GetSearchFilter(user);
                profiles = DALRIVIK20.UserUnixProfile.Get(m_cims, this, filter);
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.UserUnixProfile.GetSearchFilter(user, Schema);
                profiles = DALRIVIK50.UserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                // Any other schema fails here instead of falling through to the null return, so
                // callers can tell an unsupported zone apart from a user without a profile.
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            if (profiles.Count > 0)
            {
                return (IUserUnixProfile)profiles[0];
            }

            return null;
        }

        /// <summary>
        /// Here the Schema comparisons come before IsSFU, the reverse of GetUserUnixProfile, so a
        /// zone whose Schema matches one of these values is answered by the search branches even if
        /// IsSFU is also true.
        /// </summary>
        public bool UserUnixProfileExists(IUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user", "User object cannot be null");
            }

            IList profiles = new ArrayList();
            if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                ISearchFilter filter = DALRIVIK30.UserUnixProfile.GetSearchFilter(user);
                profiles = DALRIVIK30.UserUnixProfile.Get(m_cims, this, filter);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                ISearchFilter filter = DALRIVIK20.UserUnixProfile.GetSearchFilter(user);
                profiles = DALRIVIK20.UserUnixProfile.Get(m_cims, this, filter);
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.UserUnixProfile.GetSearchFilter(user, Schema);
                profiles = DALRIVIK50.UserUnixProfile.Get(m_cims, this, filter);
            }
            else if (IsSFU)
            {
                DirectoryEntry userEntry = user.GetDirectoryEntry();
                // The SFU match here ignores case, so a NIS domain of "Lab" matches a NISDomain of
                // "lab". It also requires the domain name taken from the entry's DN to equal
                // SFUDomain, so a user from another domain with the same NIS domain value is not
                // counted.
                if (userEntry != null
                    && string.Equals(userEntry.GetProperties("msSFU30NisDomain").Value as string,
                        NISDomain, StringComparison.InvariantCultureIgnoreCase)
                    // Following lines are workaround because currently user object doesn't contail full attributes of D.S.Entry
                    && string.Equals(DirectoryServices.GetDomainNameFromDN(userEntry.Path),
                        SFUDomain, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The profile object only serves to make Count nonzero; this method returns a
                    // bool, never the profile.
                    profiles.Add(new UserSfuProfile(m_cims, user.GetDirectoryEntry()));
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            // Several matches still give true; unlike GetUserUnixProfileByName, this method does
            // not treat duplicates as an error.
            return ((profiles.Count > 0) ? true : false);

        }

        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        public IUserUnixProfile GetUserUnixProfileByUid(int uid)
        {
            // Casting through uint reinterprets the 32 bits as unsigned, so -1 becomes 4294967295
            // before widening to long. A negative int therefore reaches the long overload as a
            // large positive uid and is searched for, not rejected.
            return GetUserUnixProfileByUid((long)((uint)uid));
        }

        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        public IUserUnixProfile GetUserUnixProfileByUid(long uid)
        {
            IList profiles = new ArrayList();

            // Only callers of the long overload can pass a negative uid. It returns null at once,
            // before the schema check, so even an unsupported schema does not throw here.
            if (uid < 0)
            {
                return null;
            }

            if (IsSFU)
            {
                // The SFU static Get calls return one profile or null, and that result is added to
                // the list so that the first-match tail below serves every branch.
                if (IsHierarchical)
                {
                    DALRIVIK50.SfuUserUnixProfile profile = DALRIVIK50.SfuUserUnixProfile.Get(this, uid);
                    if (profile != null)
                    {
                        profiles.Add(profile);
                    }
                }
                else
                {
                    UserSfuProfile profile = UserSfuProfile.Get(this, uid);
                    if (profile != null)
                    {
                        profiles.Add(profile);
                    }
                }
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                ISearchFilter filter = DALRIVIK30.UserUnixProfile.GetSearchFilter(uid);
                profiles = DALRIVIK30.UserUnixProfile.Get(m_cims, this, filter);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                ISearchFilter filter = DALRIVIK20.UserUnixProfile.GetSearchFilter(uid);
                profiles = DALRIVIK20.UserUnixProfile.Get(m_cims, this, filter);
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.UserUnixProfile.GetSearchFilter(uid, Schema);
                profiles = DALRIVIK50.UserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            // When several profiles share the uid, the first one in result order is returned and
            // the rest are ignored.
            if (profiles.Count > 0)
            {
                return (IUserUnixProfile)profiles[0];
            }

            return null;
        }

        /// <summary>
        /// Get user unix profile by user name. Raise error if more than one user found with same name.
        /// </summary>
        public IUserUnixProfile GetUserUnixProfileByName(string name)
        {
            IList profiles = new ArrayList();

            // A null or empty name skips every branch, including the NotSupportedException, so the
            // method returns null for any schema.
            if (!string.IsNullOrEmpty(name))
            {
                if (IsSFU)
                {
                    if (IsHierarchical)
                    {
                        DALRIVIK50.SfuUserUnixProfile profile = DALRIVIK50.SfuUserUnixProfile.Get(this, name);
                        if (profile != null)
                        {
                            profiles.Add(profile);
                        }
                    }
                    else
                    {
                        UserSfuProfile profile = UserSfuProfile.Get(this, name);
                        if (profile != null)
                        {
                            profiles.Add(profile);
                        }
                    }
                }
                else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
                {
                    ISearchFilter filter = DALRIVIK30.UserUnixProfile.GetSearchFilter(name);
                    profiles = DALRIVIK30.UserUnixProfile.Get(m_cims, this, filter);
                }
                else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
                {
                    ISearchFilter filter = DALRIVIK20.UserUnixProfile.GetSearchFilter(name);
                    profiles = DALRIVIK20.UserUnixProfile.Get(m_cims, this, filter);
                }
                else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    ISearchFilter filter = DALRIVIK50.UserUnixProfile.GetSearchFilter(name, Schema);
                    profiles = DALRIVIK50.UserUnixProfile.Get(m_cims, this, filter);
                }
                else
                {
                    throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
                }
            }

            // Unlike the uid lookup, a name must be unique in the zone, and two or more matches
            // raise ApplicationException naming the user and the zone's FullName.
            if (profiles.Count > 1)
            {
                throw new ApplicationException(string.Format("Duplicated user {0} found in zone {1}", name, FullName));
            }

            return profiles.Count > 0 ? (IUserUnixProfile)profiles[0] : null;
        }

        /// <summary>
        /// Get user unix profile by distinguished name.
        /// </summary>
        public IUserUnixProfile GetUserUnixProfileByDN(string dn)
        {
            IUserUnixProfile profile = null;

            // we don't need to use Cims.Domain
            Connection conn = new Connection(DirectoryServices.GetServer(ADsPath), m_cims.UserName, m_cims.Password);
            // The DN is converted to an LDAP path against the server taken from this zone's
            // ADsPath, using the m_cims credentials. An empty DN skips the conversion, and the
            // method then returns null just below.
            string ldap = string.IsNullOrEmpty(dn) ? string.Empty : DirectoryServices.GetLdapPathFromDN(conn, dn);

            if (string.IsNullOrEmpty(dn))
            {
                return null;
            }

            if (IsSFU)
            {
                // Binds the entry at the resolved path and applies the same exact NIS-domain
                // equality as GetUserUnixProfile. A mismatch leaves profile null without logging.
                DirectoryEntry userEntry = DirectoryServices.GetDirectoryEntry(ldap, m_cims.UserName, m_cims.Password);
                if (userEntry != null && Object.Equals(userEntry.GetProperties("msSFU30NisDomain").Value, NISDomain))
                {
                    if (IsHierarchical)
                    {
                        profile = new DALRIVIK50.SfuUserUnixProfile(m_cims, userEntry);
                    }
                    else
                    {
                        profile = new UserSfuProfile(m_cims, userEntry);
                    }
                }
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                // The DALRIVIK30 and DALRIVIK20 profiles are constructed directly from the path,
                // without the type check the DALRIVIK50 branch makes.
                profile = new DALRIVIK30.UserUnixProfile(m_cims, this, ldap);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                profile = new DALRIVIK20.UserUnixProfile(m_cims, this, ldap);
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                // The object at the path is first tested for being a DALRIVIK50 user profile. If
                // it is not, a warning is traced and null is returned instead of throwing.
                if (DALRIVIK50.UserUnixProfile.IsUserUnixProfile(ldap, m_cims.UserName, m_cims.Password))
                {
                    profile = new DALRIVIK50.UserUnixProfile(m_cims, this, ldap);
                }
                else
                {
                    Zalmevik.SolraFen.Util.Trace.Warning("{0} is not presents a DALRIVIK user unix profile object", ldap);
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            return profile;
        }

        #endregion

        #region Group unix profiles

        /// <summary>
        /// Unlike the single-profile lookups below, this method makes no schema check before
        /// building the collection.
        /// </summary>
        public IGroupUnixProfiles GetLocalGroupUnixProfiles()
        {
            return new LocalGroupUnixProfiles(m_cims, this);
        }

        public IGroupUnixProfile GetLocalGroupUnixProfile(string groupName)
        {
            IList profiles = new ArrayList();

            // Local group profiles exist only in the two DALRIVIK50 schemas, and every other
            // schema throws, including SFU and the older DALRIVIK families.
            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.LocalGroupUnixProfile.GetSearchFilter(groupName, Schema);
                profiles = DALRIVIK50.LocalGroupUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            // A group name must resolve to at most one local group profile, and duplicates raise
            // ApplicationException with the group name and the zone's FullName.
            if (profiles.Count > 1)
            {
                throw new ApplicationException(string.Format("Duplicated local group {0} found in zone {1}", groupName, FullName));
            }

            return profiles.Count > 0 ? (IGroupUnixProfile)profiles[0] : null;
        }

        public bool LocalGroupUnixProfileExists(string groupName)
        {
            IList profiles = new ArrayList();

            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.LocalGroupUnixProfile.GetSearchFilter(groupName, Schema);
                profiles = DALRIVIK50.LocalGroupUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            // Duplicates count as existing here; only GetLocalGroupUnixProfile rejects them.
            return profiles.Count > 0 ? true : false;
        }

        public IGroupUnixProfile GetLocalGroupUnixProfileByGid(int gid)
        {
            // As with uids, the uint cast maps a negative int onto the unsigned range, so -2
            // becomes 4294967294.
            return GetLocalGroupUnixProfileByGid((long)((uint)gid));
        }

        /// <summary>
        /// No negative check is made here, unlike GetUserUnixProfileByUid, so a negative long
        /// reaches the filter builder as it is.
        /// </summary>
        public IGroupUnixProfile GetLocalGroupUnixProfileByGid(long gid)
        {
            IList profiles = new ArrayList();

            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.LocalGroupUnixProfile.GetSearchFilter(gid, Schema);
                profiles = DALRIVIK50.LocalGroupUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            // Several groups may share a gid, and only the first match is returned; GetNamesByGid
            // returns all of their names.
            if (profiles.Count > 0)
            {
                return (IGroupUnixProfile)profiles[0];
            }

            return null;
        }

        public IGroupUnixProfile GetLocalGroupUnixProfileByDN(string dn)
        {
            IGroupUnixProfile profile = null;

            // we don't need to use Cims.Domain
            Connection conn = new Connection(DirectoryServices.GetServer(ADsPath), m_cims.UserName, m_cims.Password);
            string ldap = string.IsNullOrEmpty(dn) ? string.Empty : DirectoryServices.GetLdapPathFromDN(conn, dn);

            if (string.IsNullOrEmpty(dn))
            {
                profile = null;
            }

            // The DN is resolved to an LDAP path in the same way as in GetUserUnixProfileByDN.
            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                // Only an object verified as a DALRIVIK50 local group profile is loaded. Anything
                // else is traced as a warning and null is returned.
                if (DALRIVIK50.LocalGroupUnixProfile.IsLocalGroupUnixProfile(ldap, m_cims.UserName, m_cims.Password))
                {
                    profile = DALRIVIK50.LocalGroupUnixProfile.Get(m_cims, this, ldap);
                }
                else
                {
                    Zalmevik.SolraFen.Util.Trace.Warning("{0} is not presents a DALRIVIK group unix profile object", ldap);
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            return profile;
        }

        #endregion

        #region Import

        /// <summary>
        /// Picks the pending-user collection type for the schema. SFU_3_0 and SFU_3_0_V5 use the
        /// Import namespace's UserInfos, and any other schema returns null rather than throwing, so
        /// callers must check for null.
        /// </summary>
        public IUserInfos GetImportPendingUsers()
        {
            IUserInfos userInfos;

            if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                userInfos = new DALRIVIK30.Import.UserInfos(m_cims, this);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                userInfos = new DALRIVIK20.Import.UserInfos(m_cims, this);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_5_0 || Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                userInfos = new DALRIVIK50.Import.UserInfos(m_cims, this);
            }
            else if (Schema == ZoneSchema.SFU_3_0_V5 || Schema == ZoneSchema.SFU_3_0)
            {
                userInfos = new Zalmevik.SolraFen.API.Import.UserInfos(m_cims, this);
            }
            else
            {
                userInfos = null;
            }

            return userInfos;
        }

        public string GetPendingUserID(string unixName)
        {
            string pendingUserID = null;
            // A one-level search lists only the direct children of the users container, and
            // loading only objectGuid keeps each result small.
            var searcher = new DirectorySearcherEx(GetUsersContainer())
            {
                PropertiesToLoad = { "objectGuid" },
                SearchScope = SearchScope.OneLevel
            };
            searcher.SearchFilter = GetPendingUserFilter(Schema, unixName);
            SearchResult sr = searcher.FindOne();

            // A missing pending user is an error, but a pending user that has no objectGuid value
            // gives a null ID.
            if (sr == null)
            {
                throw new ApplicationException("The pending user doesnot exist.");
            }

            ResultPropertyValueCollection propertyValues = sr.GetProperties("objectGuid");
            if (propertyValues.Count > 0)
            {
                // The objectGuid value is read as a 16-byte array. ToString then gives the
                // hyphenated 36-character form of the Guid, with 32 hex digits in five groups.
                Guid guid = new Guid(propertyValues[0] as byte[]);
                pendingUserID = guid.ToString();
            }
            return pendingUserID;
        }

        #endregion

        #endregion

        #region IHierarchicalZone

        public IEnumerable<IHierarchicalGroup> GetEffectiveLocalGroupUnixProfiles()
        {
            // Starts with empty accumulators, so each profile found is yielded once.
            return GetEffectiveLocalGroupUnixProfiles(new Dictionary<string, IHierarchicalGroup>(), new HashSet<string>());
        }

        /// <summary>
        /// The profiles dictionary collects merged profiles keyed by login name, and hasReturned
        /// records names already yielded. A caller that passes the same pair into later calls is
        /// not given those names again. Null arguments are replaced with empty ones.
        /// </summary>
        internal IEnumerable<IHierarchicalGroup> GetEffectiveLocalGroupUnixProfiles(Dictionary<string, IHierarchicalGroup> profiles, HashSet<string> hasReturned)
        {
            if (profiles == null)
            {
                profiles = new Dictionary<string, IHierarchicalGroup>();
            }

            if (hasReturned == null)
            {
                hasReturned = new HashSet<string>();
            }

            // For a non-hierarchical zone the walk is skipped, and only entries already in
            // profiles that are not in hasReturned are yielded.
            IHierarchicalZone hzone = IsHierarchical ? this as IHierarchicalZone : null;
            // Zone IDs seen so far stop the walk if the Parent chain leads back to a zone it has
            // already searched.
            var hasVisited = new HashSet<string>();
            // This is a lazy iterator, so each zone's search runs only when enumeration reaches
            // it. The finally block also runs if the consumer stops enumerating early and disposes
            // the enumerator.
            while (hzone != null && !hasVisited.Contains(hzone.ID))
            {
                SearchResultCollection results = null;
                DirectorySearcherEx searcher = null;
                try
                {
                    // only DALRIVIK50 zone support local group profiles
                    if (hzone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || hzone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        // A zone with another schema in the chain contributes nothing, but the
                        // walk still goes on to its parent.
                        ISearchFilter filter = DALRIVIK50.LocalGroupUnixProfile.GetSearchFilter(hzone.Schema);
                        DirectoryEntry groupsContainerEntry = hzone.GetLocalGroupsContainer();
                        if (groupsContainerEntry != null)
                        {
                            searcher = new DirectorySearcherEx(groupsContainerEntry);
                            searcher.PropertiesToLoad.Clear();
                            searcher.PropertiesToLoad.AddRange(DALRIVIK50.LocalGroupUnixProfile.REQUIRED_ATTRIBUTES);
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter = filter;
                            results = searcher.FindAll();
                            foreach (SearchResult result in results)
                            {
                                DALRIVIK50.LocalGroupUnixProfile profile = new DALRIVIK50.LocalGroupUnixProfile(hzone.Cims, hzone, result);
                                // The group's name is the "login" value inside the keywords
                                // attribute, and results without one are skipped entirely.
                                CimsData cimsData = new CimsData(result.Properties["keywords"]);
                                string name = cimsData["login"].Value as string;
                                if (!string.IsNullOrEmpty(name))
                                {
                                    // The nearest zone that defines a name, starting with this
                                    // one, owns the dictionary entry. Profiles for that name from
                                    // ancestor zones are handed to InheritFromProfile on the
                                    // existing entry instead of replacing it.
                                    if (profiles.ContainsKey(name))
                                    {
                                        (profiles[name] as DALRIVIK50.LocalGroupUnixProfile).InheritFromProfile(profile);
                                    }
                                    else
                                    {
                                        profiles[name] = profile;
                                    }

                                    // A profile is yielded as soon as both its effective name and
                                    // its effective gid are defined. For example, if "dev" in this
                                    // zone lacks an effective gid, it is held back; when the
                                    // parent's "dev" has been merged into it and both flags are
                                    // true, it is yielded during the parent's pass, and only once.
                                    if (!hasReturned.Contains(name) && profiles[name].IsEffectiveNameDefined && profiles[name].IsEffectiveGidDefined)
                                    {
                                        hasReturned.Add(name);
                                        yield return profiles[name];
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Cleanup sits in finally because the yields happen inside the try, so the
                    // results and the searcher are released on normal completion, on exceptions,
                    // and on early disposal.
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

                // The zone is marked visited only after its search, and a null Parent ends the
                // walk.
                hasVisited.Add(hzone.ID);
                hzone = hzone.Parent;
            }

            // Return profiles for non-eligible or profiles don't have valid information
            foreach (var profile in profiles.Where(pair => !hasReturned.Contains(pair.Key)).Select(pair => pair.Value))
            {
                // Names that never had both an effective name and an effective gid defined are
                // still yielded, after every zone has been walked, so consumers must expect
                // incomplete profiles at the end of the sequence.
                yield return profile;
            }
        }

        /// <summary>
        /// This function queries local zone only!
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        protected internal IList<string> GetNamesByGid(long gid)
        {
            // Each search loads only the keywords attribute and looks only at the direct children
            // of the container given to the searcher.
            Func<ISearchFilter, DirectorySearcherEx, SearchResultCollection> search = (ISearchFilter filter, DirectorySearcherEx searcher) =>
            {
                searcher.PropertiesToLoad.Clear();
                searcher.PropertiesToLoad.Add("keywords");
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = filter;
                return searcher.FindAll();
            };

            List<string> names = new List<string>();
            SearchResultCollection results = null;
            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.LocalGroupUnixProfile.GetSearchFilter(gid, Schema);
                // Only this zone's local groups container is searched; parent zones are never
                // consulted.
                using (DirectoryEntry groupContainerEntry = GetLocalGroupsContainer())
                {
                    if (groupContainerEntry != null)
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(groupContainerEntry))
                        {
                            results = search(filter, searcher);
                        }
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            // Disposing a null results collection is allowed by using, so a zone without a local
            // groups container yields an empty list.
            using (results)
            {
                if (results != null)
                {
                    foreach (SearchResult result in results)
                    {
                        CimsData cimsData = new CimsData(result.Properties["keywords"]);
                        string name = cimsData["login"].Value as string;
                        // Names are collected in result order, and duplicates are kept; a result
                        // without a login value is skipped.
                        if (!string.IsNullOrEmpty(name))
                        {
                            names.Add(name);
                        }
                    }
                }
            }
            return names;
        }

        protected internal Dictionary<string, IHierarchicalGroup> GetLocalGroupUnixProfiles(params string[] groupNames)
        {
            if (groupNames == null)
            {
                throw new ArgumentNullException("groupNames", "Names cannot be null");
            }

            Dictionary<string, IHierarchicalGroup> profiles = new Dictionary<string, IHierarchicalGroup>();
            SearchResultCollection results = null;
            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                // A single search ORs one name filter per requested group, so the directory is
                // queried once however many names are passed.
                ISearchFilter filter = SearchFilter.Or(
                    groupNames.Select(name => DALRIVIK50.LocalGroupUnixProfile.GetSearchFilter(name, Schema)).ToArray());

                using (DirectoryEntry groupContainerEntry = GetLocalGroupsContainer())
                {
                    if (groupContainerEntry != null)
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(groupContainerEntry))
                        {
                            searcher.PropertiesToLoad.Clear();
                            searcher.PropertiesToLoad.AddRange(DALRIVIK50.LocalGroupUnixProfile.REQUIRED_ATTRIBUTES);
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter = filter;
                            using (results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    DALRIVIK50.LocalGroupUnixProfile profile = new DALRIVIK50.LocalGroupUnixProfile(m_cims, this, result);
                                    // The dictionary is keyed by profile.Name, so a later result
                                    // with the same name overwrites an earlier one. Names that
                                    // were requested but not found are simply absent from the
                                    // dictionary.
                                    profiles[profile.Name] = profile;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }
            return profiles;
        }

        /// <summary>
        /// As with group profiles, no schema check is made before the collection is built.
        /// </summary>
        public IUserUnixProfiles GetLocalUserUnixProfiles()
        {
            return new LocalUserUnixProfiles(m_cims, this);
        }

        public IUserUnixProfile GetLocalUserUnixProfile(string userName)
        {
            IList profiles = new ArrayList();

            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                // Local user profiles are searched only in the DALRIVIK50 schemas, and all other
                // schemas throw.
                ISearchFilter filter = DALRIVIK50.LocalUserUnixProfile.GetSearchFilter(userName, Schema);
                profiles = DALRIVIK50.LocalUserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            // Two or more local users with the same name raise ApplicationException, so callers
            // always get either the single match or null.
            if (profiles.Count > 1)
            {
                throw new ApplicationException(string.Format("Duplicated user {0} found in zone {1}", userName, FullName));
            }

            return profiles.Count > 0 ? (IUserUnixProfile)profiles[0] : null;
        }

        public bool LocalUserUnixProfileExists(string userName)
        {
            IList profiles = new ArrayList();

            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.LocalUserUnixProfile.GetSearchFilter(userName, Schema);
                profiles = DALRIVIK50.LocalUserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            // Returns true for one match or many; duplicates are not checked here.
            return profiles.Count > 0;
        }

        public IUserUnixProfile GetLocalUserUnixProfileByUid(int uid)
        {
            // The uint cast turns a negative int into its unsigned value: -1 is searched as
            // 4294967295.
            return GetLocalUserUnixProfileByUid((long)((uint)uid));
        }

        /// <summary>
        /// There is no negative guard, and when several local users share a uid, the first one
        /// found is returned.
        /// </summary>
        public IUserUnixProfile GetLocalUserUnixProfileByUid(long uid)
        {
            IList profiles = new ArrayList();

            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = DALRIVIK50.LocalUserUnixProfile.GetSearchFilter(uid, Schema);
                profiles = DALRIVIK50.LocalUserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            if (profiles.Count > 0)
            {
                return (IUserUnixProfile)profiles[0];
            }

            return null;
        }

        public IUserUnixProfile GetLocalUserUnixProfileByDN(string dn)
        {
            IUserUnixProfile profile = null;

            // we don't need to use Cims.Domain
            Connection conn = new Connection(DirectoryServices.GetServer(ADsPath), m_cims.UserName, m_cims.Password);
            // The DN is resolved to an LDAP path through this zone's server with the m_cims
            // credentials, and an empty DN gives an empty path.
            string ldap = string.IsNullOrEmpty(dn) ? string.Empty : DirectoryServices.GetLdapPathFromDN(conn, dn);

            if (string.IsNullOrEmpty(dn))
            {
                profile = null;
            }

            if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                // The object at the path must be confirmed as a DALRIVIK50 local user profile
                // before it is loaded; otherwise a warning is traced and null is returned.
                if (DALRIVIK50.LocalUserUnixProfile.IsLocalUserUnixProfile(ldap, m_cims.UserName, m_cims.Password))
                {
                    profile = DALRIVIK50.LocalUserUnixProfile.Get(m_cims, this, ldap);
                }
                else
                {
                    Zalmevik.SolraFen.Util.Trace.Warning("{0} is not presents a DALRIVIK user unix profile object", ldap);
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
            }

            return profile;
        }

        #endregion
    }
}
