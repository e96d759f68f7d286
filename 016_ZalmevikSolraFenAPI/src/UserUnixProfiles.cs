/*
 * Two COM-visible collections of Unix profiles, each backed by a DataObjectCollection that is
 * filled from a directory search. UserUnixProfiles can be built for one user or for one zone. For
 * a user, it gathers profiles across zones: an SFU profile built from the user's own entry, plus
 * one OR search over every profile version and the user's SID history. For a zone, it runs one
 * search shaped by the zone's schema. Each search result goes through a create delegate, which
 * picks a profile class by attribute and marker and caches it by path; the commit, validate and ID
 * delegates forward to IUserUnixProfile. LocalUserUnixProfiles does the same for a non-SFU zone's
 * local users container.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Collection of IUserUnixProfile objects
    /// </summary>
    [ProgId("Zalmevik.SolraFen.UserUnixProfiles")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class UserUnixProfiles : IUserUnixProfiles
    {
        #region Data Members

        /// <summary>
        /// Supplies server, user name and password to every searcher built here, and is passed into
        /// each profile constructor.
        /// </summary>
        Cims                 m_cims;
        /// <summary>
        /// Set as the last step of each non-private constructor; every public member after
        /// construction delegates to it.
        /// </summary>
        DataObjectCollection m_collection;

        //caching of user unix profile
        Hashtable            m_cachedUserUnixProfiles; //ADSPATH -> object, record those created ones

        //for find
        IUser                m_user;
        /// <summary>
        /// Exactly one of m_user and m_zone is set: the user constructor leaves m_zone null, and
        /// the zone constructors leave m_user null. Both are handed to the profile constructors,
        /// and m_zone also selects the SFU profile class.
        /// </summary>
        IZone                m_zone;

        #endregion

        #region Construction/Destruction

        /// <summary>
        /// Shared first step of every constructor: stores the connection and starts an empty path
        /// cache. The calling constructor must then build m_collection.
        /// </summary>
        private UserUnixProfiles(Cims cims)
        {
            this.m_cims = cims;
            this.m_cachedUserUnixProfiles = new Hashtable();
        }

        /// <summary>
        /// Collects one user's profiles from two sources. The first is an SFU profile object built
        /// straight from the user's own entry, which goes into the collection as a preloaded
        /// source. The second is a single search whose OR filter matches every supported profile
        /// version linked to this user or to any of its history SIDs.
        /// </summary>
        internal UserUnixProfiles(Cims cims, IUser user):this(cims)
        {
            ArrayList srcUnixProfiles = new ArrayList();
            m_user = user;
            m_zone = null;

            //search original UserUnixProfiles at first
            DirectoryEntry ude = user.GetDirectoryEntry();
            // The user's domain, taken from its LDAP path, is the scope for the SFU zone lookup
            // below.
            string domain = DirectoryServices.GetDomainNameFromLdapPath(ude.Path);
            string nisDomain = DirectoryEntryEx.GetProperties(ude, "msSFU30NisDomain").Value as string;
            // A null or empty NIS domain skips the SFU branch entirely, so such a user gets only
            // searched profiles.
            if (!(nisDomain == null || nisDomain == string.Empty))
            {
                //Following has to use old cims for backward compatibility reason, so that old API still works.
                SearchResult sreResult = cims.SearchSfuZone(domain, nisDomain);
                // A null result means no matching SFU zone, and then no SFU profile is added.
                if (sreResult != null)
                {
                    //compare domain where schema defines - Schema must be located in the domain of Global catalog server 
                    string gcDomain = DirectoryServices.GetDomainNameFromLdapPath(DirectoryServices.GetDCDirectoryEntry(cims.Server, cims.UserName, cims.Password).Path);
                    string zoneDomain = DirectoryServices.GetDomainNameFromLdapPath(sreResult.Path);
                    // The zone is accepted only when its domain equals the domain of the DC for
                    // cims.Server, compared case-insensitively, so paths that differ only in
                    // letter case still match.
                    if (System.String.Equals(gcDomain, zoneDomain, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Zone zone = new Zone(sreResult, cims);
                        // Only SFU_3_0 and SFU_3_0_V5 produce a profile; any other schema yields
                        // null, and nothing is added.
                        UserSfuProfile usp = zone.Schema.Equals(ZoneSchema.SFU_3_0)? new UserSfuProfile(m_cims, ude):
                            (zone.Schema.Equals(ZoneSchema.SFU_3_0_V5) ? new DALRIVIK50.SfuUserUnixProfile(m_cims, ude) : null);
                        if (usp != null)
                        {
                            srcUnixProfiles.Add(usp);
                        }
                    }
                }
            }

            //left join
            ArrayList appendAttributes = new ArrayList();

            // Builds the union of three attribute lists with duplicates dropped, in order of first
            // appearance, so that the one search loads whatever any profile version needs.
            foreach (string attr in CimsDataObject.REQUIRED_ATTRIBUTES)
            {
                if (!appendAttributes.Contains(attr)) appendAttributes.Add(attr);
            }
            
            foreach (string attr in DALRIVIK30.UserUnixProfile.REQUIRED_ATTRIBUTES)
            {
                if (!appendAttributes.Contains(attr)) appendAttributes.Add(attr);
            }

            foreach (string attr in DALRIVIK50.UserUnixProfile.REQUIRED_ATTRIBUTES)
            {
                if (!appendAttributes.Contains(attr)) appendAttributes.Add(attr);
            }


            //right join use one searcher on server
            List<ISearchFilter> searchfilters = new List<ISearchFilter>();
            // One filter per profile version; DALRIVIK50 contributes two, one for each of its
            // schemas.
            searchfilters.Add(DALRIVIK20.UserUnixProfile.GetSearchFilter(user));
            searchfilters.Add(DALRIVIK30.UserUnixProfile.GetSearchFilter(user));
            searchfilters.Add(DALRIVIK50.UserUnixProfile.GetSearchFilter(user, ZoneSchema.Dynamic_Schema_5_0));
            searchfilters.Add(DALRIVIK50.UserUnixProfile.GetSearchFilter(user, ZoneSchema.DALRIVIK_RFC_2307_3));
            List<string> historySidList = DirectoryServices.GetListHistorySid(user.GetDirectoryEntry());
            // Adds one filter per history SID, matching keywords equal to "parentLink:" plus the
            // SID; for example, SID S-1-5-21-1-2-3-500 gives "parentLink:S-1-5-21-1-2-3-500".
            foreach (string sid in historySidList)
            {
                searchfilters.Add(SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "parentLink", sid)));
            }
            DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password); ;
            searcher.PropertiesToLoad.AddRange(appendAttributes.ToArray(typeof(string)) as string[]);
            // OR-ing the filters lets one query return profiles of any version. No search base or
            // scope is set here.
            searcher.SearchFilter = SearchFilter.Or(searchfilters.ToArray());

            // The SFU profile, if any, is passed as the preloaded source list. This constructor
            // passes true as the last argument, where the zone constructors pass false.
            m_collection = new DataObjectCollection(new DataObjectCollection.CreateDataObjectDelegate(CreateUserUnixProfileFromResult), new DataObjectCollection.GetObjectIDDelegate(GetUserUnixProfileID), new DataObjectCollection.CommitObjectDelegate(CommitUserUnixProfile), new DataObjectCollection.ValidateObjectDelegate(ValidateUserUnixProfile), srcUnixProfiles, searcher, true);
        }

        /// <summary>
        /// Same as the filtered constructor, with no extra filter.
        /// </summary>
        internal UserUnixProfiles(Cims cims, IZone zone):this(cims, zone, null)
        {
        }

        /// <summary>
        /// Chooses the search base, scope, attributes and filter from the zone type. An optional
        /// caller filter then narrows the result.
        /// </summary>
        internal UserUnixProfiles(Cims cims, IZone zone, ISearchFilter filter):this(cims)
        {
            this.m_user = null;
            this.m_zone = zone;

            DirectorySearcherEx searcher = null;
            // SFU zone: searches the global catalog through a DC of the zone's SFU domain, over
            // the whole subtree, for user objects whose msSFU30NisDomain equals the zone's NIS
            // domain. The hits are the user entries themselves.
            if (zone.IsSFU)
            {
                searcher = new DirectorySearcherEx(m_cims.GetDcOnDomain(zone.SFUDomain), m_cims.UserName, m_cims.Password);
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                searcher.PropertiesToLoad.AddRange(UserSfuProfile.RequiredAttributes);
                searcher.SearchScope = SearchScope.Subtree;
                searcher.SearchFilter = SearchFilter.And(SearchFilter.EqualityMatch("objectCategory", "user"), SearchFilter.EqualityMatch("objectClass", "user"), SearchFilter.EqualityMatch("msSFU30NisDomain", zone.NISDomain));
            }
            else
            {
                Zone z = zone as Zone;
                // A non-SFU zone must be a concrete Zone, because the users container comes from
                // it; any other IZone implementation throws ApplicationException.
                if (!(zone is Zone))
                {
                    throw new ApplicationException("Unsupported zone type");
                }
                searcher = new DirectorySearcherEx(z.GetUsersContainer());
                // OneLevel limits results to direct children of the users container.
                searcher.SearchScope = SearchScope.OneLevel;

                // Schema pairs map to version classes: dynamic 2.0 and 3.0 use DALRIVIK20 with the
                // CimsDataObject attributes; RFC_2307 and RFC_2307_2 use DALRIVIK30; RFC_2307_3
                // and dynamic 5.0 use DALRIVIK50, with the schema passed to its filter.
                if (zone.Schema == ZoneSchema.Dynamic_Schema_2_0 || zone.Schema == ZoneSchema.Dynamic_Schema_3_0)
                {
                    searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = DALRIVIK20.UserUnixProfile.GetSearchFilter();
                }
                else if (zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
                {
                    searcher.PropertiesToLoad.AddRange(DALRIVIK30.UserUnixProfile.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = DALRIVIK30.UserUnixProfile.GetSearchFilter();
                }
                else if (zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    searcher.PropertiesToLoad.AddRange(DALRIVIK50.UserUnixProfile.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = DALRIVIK50.UserUnixProfile.GetSearchFilter(zone.Schema);
                }
                else
                {
                    // Any other schema loads no extra attributes and gets a filter that requires
                    // the Name attribute to be absent.
                    searcher.SearchFilter = SearchFilter.Not(SearchFilter.Present("Name"));
                }
            }
            // The caller's filter is AND-ed in, so it can only narrow the search, never widen it.
            if (filter != null)
            {
                searcher.SearchFilter = SearchFilter.And(searcher.SearchFilter, filter);
            }

            // No preloaded source; every object comes from the searcher through the create
            // delegate.
            m_collection = new DataObjectCollection(new DataObjectCollection.CreateDataObjectDelegate(CreateUserUnixProfileFromResult), new DataObjectCollection.GetObjectIDDelegate(GetUserUnixProfileID), new DataObjectCollection.CommitObjectDelegate(CommitUserUnixProfile), new DataObjectCollection.ValidateObjectDelegate(ValidateUserUnixProfile), null, searcher, false);
        }

        /// <summary>
        /// Called for each search result. A cache hit on the result's path returns the earlier
        /// instance. On a miss, a non-empty msSFU30NisDomain marks an SFU profile; otherwise the
        /// displayName marker picks the class.
        /// </summary>
        private object CreateUserUnixProfileFromResult(SearchResult result)
        {
            // Retrieves the specified item from the Hashtable. The Key is the ADsPath of the IadsUser from the AD
            string adspath = result.Path;
            object obj = m_cachedUserUnixProfiles[adspath];
            if (obj== null)
            {
                //Is it a SFU?
                if (DirectoryEntryEx.GetProperties(result, "msSFU30NisDomain") != null && DirectoryEntryEx.GetProperties(result, "msSFU30NisDomain").Count > 0)
                {
                    // The SFU class depends on m_zone. With m_zone null, as in the user
                    // constructor, or with any other schema, NotImplementedException is thrown.
                    if (m_zone != null && m_zone.Schema == ZoneSchema.SFU_3_0)
                    {
                        obj = new UserSfuProfile(m_cims, result);
                    }
                    else if (m_zone != null && m_zone.Schema == ZoneSchema.SFU_3_0_V5)
                    {
                        obj = new DALRIVIK50.SfuUserUnixProfile(m_cims, result);
                    }
                    else throw new System.NotImplementedException();
                }
                else
                {
                    //Is it DALRIVIK zone?
                    string cimsObjectType = null;
                    // Uses the first displayName value; a missing value, or one that is not a
                    // string, leaves the marker null.
                    ResultPropertyValueCollection props = DirectoryEntryEx.GetProperties(result, "displayName");
                    if (props != null && props.Count > 0)
                    {
                        cimsObjectType = props[0] as string;
                    }
                    // String.Equals here is ordinal and case-sensitive. Markers 4 and 5 both map
                    // to DALRIVIK50, and an unknown marker leaves obj null.
                    if (System.String.Equals(cimsObjectType, "$CimsUserVersion2"))
                    {
                        obj = new DALRIVIK20.UserUnixProfile(m_cims, m_zone, m_user, result);
                    }
                    else if (System.String.Equals(cimsObjectType, "$CimsUserVersion3"))
                    {
                        obj = new DALRIVIK30.UserUnixProfile(m_cims, m_zone, m_user, result);
                    }
                    else if (System.String.Equals(cimsObjectType, "$CimsUserVersion5") || System.String.Equals(cimsObjectType, "$CimsUserVersion4"))
                    {
                        obj = new DALRIVIK50.UserUnixProfile(m_cims, (Zone)m_zone, m_user, result);
                    }

                }

                //Check caching policy
                if (this.m_collection.CacheEnabled)
                {
                    m_cachedUserUnixProfiles[adspath]= obj;
                }
            }

            return obj;
        }

        /// <summary>
        /// Objects that are not IUserUnixProfile get a null ID.
        /// </summary>
        private string GetUserUnixProfileID(object dataObject)
        {
            string id = null;
            if (dataObject is IUserUnixProfile) id = ((IUserUnixProfile)dataObject).ID;             // keep this for legacy
            return id;
        }

        /// <summary>
        /// Objects that are not profiles are skipped without error.
        /// </summary>
        private void CommitUserUnixProfile(object dataObject)
        {
            if (dataObject is IUserUnixProfile) ((IUserUnixProfile)dataObject).Commit();         
        }

        /// <summary>
        /// Same type check as commit: a non-profile object is not validated.
        /// </summary>
        private void ValidateUserUnixProfile(object dataObject)
        {
            if (dataObject is IUserUnixProfile) ((IUserUnixProfile)dataObject).Validate();         
        }

        #endregion

        #region UserUnixProfile Handling Routines

        /// <summary>
        /// Forwards to the collection; the path cache is not touched.
        /// </summary>
        internal void Add(IUserUnixProfile unixProfile)
        {
            m_collection.Add(unixProfile);
        }

        /// <summary>
        /// Forwards to the collection; the path cache is not touched.
        /// </summary>
        internal void Remove(IUserUnixProfile unixProfile)
        {
            m_collection.Remove(unixProfile);
        }

        #endregion

        #region Commit

        /// <summary>
        /// Validation of every object runs before any commit, so an exception from Validate stops
        /// Commit from being reached.
        /// </summary>
        internal void Commit(bool doValidate)
        {
            if (doValidate) m_collection.Validate();

            m_collection.Commit();
        }

        #endregion
        //Can be used to find UserUnixProfile for a zone.
        //This is useful during install policy or promote user.

        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public IUserUnixProfile Find(IZone zone)
        {
            // A null zone is rejected before any lookup.
            if (zone == null) throw new ArgumentNullException("zone", "Zone cannot be null");

            IUserUnixProfile found = null;

            //version 4 search cache profile for zone.
            if (found == null)
            {
                // First pass: scans the current collection by zone ID, and the first match wins.
                foreach (IUserUnixProfile unixProfile in m_collection)
                {
                    if (unixProfile.Zone.ID == zone.ID)
                    {
                        found = unixProfile;
                        break;
                    }
                }
            }

            //version 4 search in AD on server
            if (found == null)
            {
                // Second pass: asks the zone for the profile of m_user, which is null for a
                // collection built from a zone. The result is added as a source and the collection
                // is scanned again, so the returned object is the one enumeration yields. If the
                // zone returns null, Find returns null.
                IUserUnixProfile unixProfileAD =  zone.GetUserUnixProfile(m_user);
                if (unixProfileAD != null)
                {
                    m_collection.AddSource(unixProfileAD);
                    foreach (IUserUnixProfile unixProfile in m_collection)
                    {
                        if (unixProfile.Zone.ID == zone.ID)
                        {
                            found = unixProfile;
                            break;
                        }
                    }
                }
                
            }

            return found;
        }


        #region IUserUnixProfiles Members

        /// <summary>
        /// Gets count of profiles.
        /// </summary>
        public int Count
        {
            get
            {
                // Delegates to the collection.
                return m_collection.Count;
            }
        }

        /// <summary>
        /// Gets boolean indicating if collection is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return m_collection.IsEmpty;
            }
        }

        /// <summary>
        /// Gets the Cims object.
        /// </summary>
        public Cims Cims
        {
            get
            {
                // Returns the connection given at construction.
                return m_cims;
            }
        }

        /// <summary>
        /// Refresh.
        /// </summary>
        public void Refresh()
        {
            // The path cache is cleared first, so results read after the refresh build new objects
            // instead of returning the old instances. The collection is then refreshed and
            // cleared.
            m_cachedUserUnixProfiles.Clear();
            m_collection.Refresh();
            m_collection.Clear();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Gets an enumerator of the member profiles.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // Items are produced through CreateUserUnixProfileFromResult and any preloaded
            // sources.
            return m_collection.GetEnumerator();
        }

        #endregion
    }



    /// <summary>
    /// Collection of IUserUnixProfile objects for local users in a given zone.
    /// </summary>
    [ProgId("Zalmevik.SolraFen.LocalUserUnixProfiles")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LocalUserUnixProfiles : IUserUnixProfiles
    {
        #region Data Members

        /// <summary>
        /// Same roles as in UserUnixProfiles; there is no user field, because only the zone
        /// constructors exist here.
        /// </summary>
        Cims                 m_cims;
        DataObjectCollection m_collection;

        //caching of user unix profile
        Hashtable            m_cachedUserUnixProfiles; //ADSPATH -> object, record those created ones

        IZone m_zone;

        #endregion

        #region Construction/Destruction

        /// <summary>
        /// Shared first step: stores the connection and starts an empty path cache before
        /// m_collection is built.
        /// </summary>
        private LocalUserUnixProfiles(Cims cims)
        {
            this.m_cims = cims;
            this.m_cachedUserUnixProfiles = new Hashtable();
        }

        internal LocalUserUnixProfiles(Cims cims, IZone zone):this(cims, zone, null)
        {
        }

        /// <summary>
        /// SFU zones throw InvalidOperationException and any non-Zone implementation throws
        /// ApplicationException, both before a searcher is built. The search covers only direct
        /// children of the zone's local users container.
        /// </summary>
        internal LocalUserUnixProfiles(Cims cims, IZone zone, ISearchFilter filter):this(cims)
        {
            this.m_zone = zone;

            if (zone.IsSFU)
            {
                throw new InvalidOperationException("Local users are not supported by SFU zone.");
            }
            
            Zone z = zone as Zone;
            if (!(zone is Zone))
            {
                throw new ApplicationException("Unsupported zone type");
            }
            DirectorySearcherEx searcher = new DirectorySearcherEx(z.GetLocalUsersContainer());
            searcher.SearchScope = SearchScope.OneLevel;

            // Only the DALRIVIK RFC 2307 v3 and dynamic 5.0 schemas have local user profiles. All other
            // schemas get a filter that matches nothing.
            if (zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                searcher.PropertiesToLoad.AddRange(DALRIVIK50.LocalUserUnixProfile.REQUIRED_ATTRIBUTES);
                searcher.SearchFilter = DALRIVIK50.LocalUserUnixProfile.GetSearchFilter(zone.Schema);
            }
            else
            {
                searcher.SearchFilter = SearchFilter.Not(SearchFilter.Present("Name"));
            }
            
            // AND-ing the caller's filter narrows the schema filter.
            if (filter != null)
            {
                searcher.SearchFilter = SearchFilter.And(searcher.SearchFilter, filter);
            }
            
            // No preloaded source; objects come only from the searcher.
            m_collection = new DataObjectCollection(new DataObjectCollection.CreateDataObjectDelegate(CreateLocalUserUnixProfileFromResult), new DataObjectCollection.GetObjectIDDelegate(GetLocalUserUnixProfileID), new DataObjectCollection.CommitObjectDelegate(CommitLocalUserUnixProfile), new DataObjectCollection.ValidateObjectDelegate(ValidateLocalUserUnixProfile), null, searcher, false);
        }

        /// <summary>
        /// Cached by path like the domain profiles. Only the displayName marker is checked; there
        /// is no SFU branch.
        /// </summary>
        private object CreateLocalUserUnixProfileFromResult(SearchResult result)
        {
            // Retrieves the specified item from the Hashtable. The Key is the ADsPath of the IadsUser from the AD
            string adspath = result.Path;
            object obj = m_cachedUserUnixProfiles[adspath];
            if (obj== null)
            {              
                //Is it DALRIVIK zone?
                string cimsObjectType = null;
                ResultPropertyValueCollection props = DirectoryEntryEx.GetProperties(result, "displayName");
                if (props != null && props.Count > 0)
                {
                    cimsObjectType = props[0] as string;
                }
                // Local user version 1 and version 2 markers are both read by the DALRIVIK50 local
                // profile class. Any other marker leaves obj null.
                if (System.String.Equals(cimsObjectType, "$CimsLocalUserVersion2") || System.String.Equals(cimsObjectType, "$CimsLocalUserVersion1"))
                {
                    // The double cast requires m_zone to be a Zone that also implements
                    // IHierarchicalZone; otherwise InvalidCastException is thrown.
                    obj = new DALRIVIK50.LocalUserUnixProfile(m_cims, (IHierarchicalZone)(Zone)m_zone, result);
                }

                //Check caching policy
                if (this.m_collection.CacheEnabled)
                {
                    m_cachedUserUnixProfiles[adspath]= obj;
                }

            }

            return obj;
        }

        /// <summary>
        /// Non-profile objects get a null ID.
        /// </summary>
        private string GetLocalUserUnixProfileID(object dataObject)
        {
            string id = null;
            if (dataObject is IUserUnixProfile) id = ((IUserUnixProfile)dataObject).ID;             // keep this for legacy
            return id;
        }

        /// <summary>
        /// Objects that are not profiles are skipped.
        /// </summary>
        private void CommitLocalUserUnixProfile(object dataObject)
        {
            if (dataObject is IUserUnixProfile) ((IUserUnixProfile)dataObject).Commit();         
        }

        private void ValidateLocalUserUnixProfile(object dataObject)
        {
            if (dataObject is IUserUnixProfile) ((IUserUnixProfile)dataObject).Validate();         
        }

        #endregion

        /// <summary>
        /// Lookup by zone is not supported for local profiles; this call always throws.
        /// </summary>
        public IUserUnixProfile Find(IZone zone)
        {
            throw new InvalidOperationException();
        }

        #region IUserUnixProfiles Members

        /// <summary>
        /// Gets count of profiles.
        /// </summary>
        public int Count
        {
            get
            {
                return m_collection.Count;
            }
        }

        /// <summary>
        /// Gets boolean indicating if collection is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return m_collection.IsEmpty;
            }
        }

        /// <summary>
        /// Gets the Cims object.
        /// </summary>
        public Cims Cims
        {
            get
            {
                return m_cims;
            }
        }

        /// <summary>
        /// Refresh.
        /// </summary>
        public void Refresh()
        {
            // Same order as UserUnixProfiles.Refresh: the path cache is cleared before the
            // collection, so new objects are built afterwards.
            m_cachedUserUnixProfiles.Clear();
            m_collection.Refresh();
            m_collection.Clear();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Gets an enumerator of the member profiles.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // Items are produced through CreateLocalUserUnixProfileFromResult.
            return m_collection.GetEnumerator();
        }

        #endregion
    }
}
