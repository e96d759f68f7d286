/*
 * Builds a COM-visible collection of group Unix profiles, either for one directory group across
 * all zones or for every group in one zone. Each internal constructor sets up a directory searcher
 * with the attributes and filter for the relevant schemas. It then hands that searcher, plus four
 * callbacks, to a DataObjectCollection. The callbacks turn search results into profile objects,
 * give each object its ID, and commit or validate it. Profiles built from results are cached by
 * result path in a Hashtable that Refresh empties. Find looks first in the collection and then
 * asks the zone for a profile, adding it as a source.
 */
using System.DirectoryServices;
using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    [ProgId("Zalmevik.SolraFen.GroupUnixProfiles")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GroupUnixProfiles : IGroupUnixProfiles
    {
        /// <summary>
        /// Builds one OR filter that matches this group's profiles in every schema, plus profiles
        /// linked to any of its history SIDs. It loads the merged attribute list and seeds the
        /// collection with the group's SFU profile, if it has one. Because m_zone stays null,
        /// results carrying msSFU30NisDomain give null in CreateGroupUnixProfileFromResult, so here
        /// SFU data arrives only through gupSources.
        /// </summary>
        internal GroupUnixProfiles(Cims cims, IGroup group)
            : this(cims)
        {
            // Initial sources passed to the collection; this constructor adds at most one, the SFU
            // profile.
            ArrayList gupSources = new ArrayList();

            m_group = group;
            m_zone = null;

            DirectoryEntry entry = group.GetDirectoryEntry();
            // SFU profile for group
            if(!string.IsNullOrEmpty(Util.AD.DirectoryEntryEx.GetProperties(entry, "msSFU30NisDomain").Value as string))
            {
                IGroupUnixProfile profile = new GroupSfuProfile(cims, entry);
                // Filter out "Local" zone
                if (profile.Zone!=null && profile.Zone.ADsPath.ToUpper().StartsWith("LDAP://"))
                    gupSources.Add(profile);
            }

            // Combine all required attributes
            ArrayList requiredAttributes = new ArrayList();
            // The Contains check keeps each attribute name once when the lists overlap, in
            // first-seen order.
            foreach (string attribute in CimsDataObject.REQUIRED_ATTRIBUTES)
                if (!requiredAttributes.Contains(attribute)) requiredAttributes.Add(attribute);
            foreach (string attribute in DALRIVIK30.GroupUnixProfile.REQUIRED_ATTRIBUTES)
                if (!requiredAttributes.Contains(attribute)) requiredAttributes.Add(attribute);
            foreach (string attribute in DALRIVIK50.GroupUnixProfile.REQUIRED_ATTRIBUTES)
                if (!requiredAttributes.Contains(attribute)) requiredAttributes.Add(attribute);

            // Combine all filters
            System.Collections.Generic.List<Util.AD.ISearchFilter> filters = new System.Collections.Generic.List<Util.AD.ISearchFilter>();
            filters.Add(DALRIVIK20.GroupUnixProfile.GetSearchFilter(group));
            filters.Add(DALRIVIK30.GroupUnixProfile.GetSearchFilter(group));
            // The 5.0 filter depends on the schema variant, so two filters are added for the two
            // 5.0-generation schemas.
            filters.Add(DALRIVIK50.GroupUnixProfile.GetSearchFilter(group, ZoneSchema.Dynamic_Schema_5_0));
            filters.Add(DALRIVIK50.GroupUnixProfile.GetSearchFilter(group, ZoneSchema.DALRIVIK_RFC_2307_3));

            // Search all history SIDs
            foreach (string sid in Util.AD.DirectoryServices.GetListHistorySid(group.GetDirectoryEntry()))
            {
                // For a SID value X this matches keywords equal to "parentLink:X", which also
                // finds profiles tied to a SID the group held earlier.
                filters.Add(Util.AD.SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "parentLink", sid)));
            }
#pragma warning disable 168, 219
            // Search all the available zones in case schema extended
            string dn = Util.AD.DirectoryServices.GetDNFromLdapPath(group.ADsPath);
            Util.AD.DirectorySearcherEx searcher = new Util.AD.DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password);
#pragma warning restore 168, 219
            // ToArray(typeof(string)) returns a string[] typed as Array, so the cast does not
            // yield null here.
            searcher.PropertiesToLoad.AddRange(requiredAttributes.ToArray(typeof(string)) as string[]);

            // Build search filter
            searcher.SearchFilter = Util.AD.SearchFilter.Or(filters.ToArray());

            // Create collection
            m_collection = new DataObjectCollection(
                new DataObjectCollection.CreateDataObjectDelegate(CreateGroupUnixProfileFromResult),
                new DataObjectCollection.GetObjectIDDelegate(this.GetGroupUnixProfileID),
                new DataObjectCollection.CommitObjectDelegate(this.CommitGroupUnixProfile),
                new DataObjectCollection.ValidateObjectDelegate(this.ValidateGroupUnixProfile),
                gupSources,
                searcher, //Search and cache everything initially
                true
                );
        }

        /// <summary>
        /// In an SFU zone, searches groups whose NIS domain matches the zone. Otherwise it searches
        /// direct children of the zone's groups container, using the filter and attributes of the
        /// zone's schema. The final false argument differs from the group constructor's true.
        /// </summary>
        internal GroupUnixProfiles(Cims cims, IZone zone)
            : this(cims)
        {
            m_group = null;
            m_zone = zone;

#pragma warning disable 168
            Util.AD.DirectorySearcherEx searcher;
            if (zone.IsSFU)
            {
                // Bound to a DC of the zone's SFU domain and searched through the global catalog
                // over the whole subtree.
                searcher = new Util.AD.DirectorySearcherEx(m_cims.GetDcOnDomain(zone.SFUDomain), m_cims.UserName, m_cims.Password);
                searcher.Target = Util.AD.DirectorySearcherEx.TargetType.GC;
                searcher.PropertiesToLoad.AddRange(GroupSfuProfile.RequiredAttributes);
                searcher.SearchScope = SearchScope.Subtree;
                // An entry must satisfy all three equalities: category group, class group, and an
                // msSFU30NisDomain equal to the zone's NIS domain.
                searcher.SearchFilter = Util.AD.SearchFilter.And(
                    Util.AD.SearchFilter.EqualityMatch("objectCategory", "group"),
                    Util.AD.SearchFilter.EqualityMatch("objectClass", "group"),
                    Util.AD.SearchFilter.EqualityMatch("msSFU30NisDomain", zone.NISDomain));
            }
            else
            {
                // Only the concrete Zone type provides GetGroupsContainer; any other IZone
                // implementation is rejected with ApplicationException.
                Zone z = zone as Zone;
                if (null == z)
                    throw new System.ApplicationException("Unsupported zone type");
                searcher = new Util.AD.DirectorySearcherEx(z.GetGroupsContainer());
                searcher.SearchScope = SearchScope.OneLevel;
                // Each pair of schemas shares one profile generation: 2.0 and 3.0 dynamic use the
                // DALRIVIK20 filter with the base attributes, the RFC 2307 and 2307_2 schemas use
                // DALRIVIK30, and 5.0 and RFC 2307_3 use DALRIVIK50.
                if (zone.Schema == ZoneSchema.Dynamic_Schema_2_0 || zone.Schema == ZoneSchema.Dynamic_Schema_3_0)
                {
                    searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = DALRIVIK20.GroupUnixProfile.GetSearchFilter();
                }
                else if (zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
                {
                    searcher.PropertiesToLoad.AddRange(DALRIVIK30.GroupUnixProfile.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = DALRIVIK30.GroupUnixProfile.GetSearchFilter();
                }
                else if (zone.Schema == ZoneSchema.Dynamic_Schema_5_0 || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    searcher.PropertiesToLoad.AddRange(DALRIVIK50.GroupUnixProfile.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = DALRIVIK50.GroupUnixProfile.GetSearchFilter(zone.Schema);
                }
                else
                {
                    // For any other schema the filter asks for entries without a Name. Directory
                    // objects normally carry one, so the search returns no profiles.
                    searcher.SearchFilter = Util.AD.SearchFilter.Not(Util.AD.SearchFilter.Present("Name"));
                }
            }
#pragma warning restore

            // Create collection
            m_collection = new DataObjectCollection(
                new DataObjectCollection.CreateDataObjectDelegate(CreateGroupUnixProfileFromResult),
                new DataObjectCollection.GetObjectIDDelegate(this.GetGroupUnixProfileID),
                new DataObjectCollection.CommitObjectDelegate(this.CommitGroupUnixProfile),
                new DataObjectCollection.ValidateObjectDelegate(this.ValidateGroupUnixProfile),
                null,
                searcher,
                false
                );
        }

        /// <summary>
        /// Converts one search result into a profile, reusing the cached object for the same path.
        /// When msSFU30NisDomain has values, the zone schema picks the SFU class. Otherwise the
        /// displayName marker picks the class; for example "$CimsGroupVersion4" yields
        /// DALRIVIK50.GroupUnixProfile, with the zone cast to IHierarchicalZone (null if it is not
        /// one). Results that fit no case give null.
        /// </summary>
        private object CreateGroupUnixProfileFromResult(SearchResult result)
        {
            object key = result.Path;
            // The Hashtable indexer returns null for a missing key, so a miss falls through to
            // creation.
            object cachedProfile = m_cachedGroupUnixProfiles[key];
            if(cachedProfile==null)
            {
                // Check schema
                if (Util.AD.DirectoryEntryEx.GetProperties(result, "msSFU30NisDomain") != null &&
                    Util.AD.DirectoryEntryEx.GetProperties(result, "msSFU30NisDomain").Count > 0)
                {
                    // V3 SFU
                    if (m_zone != null && m_zone.Schema == ZoneSchema.SFU_3_0)
                        cachedProfile = new GroupSfuProfile(m_cims, result);
                    // V5 SFU
                    else if (m_zone != null && m_zone.Schema == ZoneSchema.SFU_3_0_V5)
                        cachedProfile = new DALRIVIK50.SfuGroupUnixProfile(m_cims, result);
                }
                else
                {
                    System.DirectoryServices.ResultPropertyValueCollection displayName = Util.AD.DirectoryEntryEx.GetProperties(result, "displayName");
                    string displayValue = null;
                    if (displayName != null && displayName.Count > 0)
                        displayValue = displayName[0] as string;

                    if (string.Equals(displayValue, "$CimsGroupVersion2"))
                        cachedProfile = new DALRIVIK20.GroupUnixProfile(m_cims, m_zone, m_group, result); //ZDC
                    else if (string.Equals(displayValue, "$CimsGroupVersion3"))
                        cachedProfile = new DALRIVIK30.GroupUnixProfile(m_cims, m_zone, m_group, result); // ZDC RFC2307
                    else if (string.Equals(displayValue, "$CimsGroupVersion5") ||
                             string.Equals(displayValue, "$CimsGroupVersion4"))
                        cachedProfile = new DALRIVIK50.GroupUnixProfile(m_cims, m_zone as IHierarchicalZone, m_group, result); // ZDC v5.0 / RFC2307v3
                }

                // A null profile stored here looks the same as a miss on the next lookup, so that
                // result is converted again.
                if (m_collection.CacheEnabled)
                    m_cachedGroupUnixProfiles[key] = cachedProfile;
            }
            return cachedProfile;
        }

        /// <summary>
        /// The collection uses this ID to identify objects; anything that is not a profile yields
        /// null.
        /// </summary>
        private string GetGroupUnixProfileID(object dataObject)
        {
            string dn = null;
            if (dataObject is IGroupUnixProfile)
                dn = (dataObject as IGroupUnixProfile).ID;
            return dn;
        }

        private void CommitGroupUnixProfile(object dataObject)
        {
            if(dataObject is IGroupUnixProfile)
                (dataObject as IGroupUnixProfile).Commit();
        }

        private void ValidateGroupUnixProfile(object dataObject)
        {
            if(dataObject is IGroupUnixProfile)
                (dataObject as IGroupUnixProfile).Validate();
        }

        internal void Add(IGroupUnixProfile unixUser)
        {
            m_collection.Add(unixUser);
        }

        internal void Remove(IGroupUnixProfile unixUser)
        {
            m_collection.Remove(unixUser);
        }

        /// <summary>
        /// With doValidate, every object is validated before any commit, so a validation exception
        /// stops the whole commit.
        /// </summary>
        internal void Commit(bool doValidate)
        {
            if (doValidate) m_collection.Validate();
            m_collection.Commit();
        }

        /// <summary>
        /// If no profile in the collection has the zone's ID, the zone is asked for this group's
        /// profile. That profile is added as a source and the collection is scanned again; null is
        /// returned if the zone has none.
        /// </summary>
        [System.Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public IGroupUnixProfile Find(IZone zone)
        {
            if (zone == null) throw new System.ArgumentNullException("zone", "Zone cannot be null");

            IGroupUnixProfile gup = null;

            // First search in the container
            if (gup == null)
            {
                // Enumeration order decides which profile wins when several share the zone.
                foreach (IGroupUnixProfile profile in m_collection)
                {
                    if (profile.Zone.ID == zone.ID)
                    {
                        gup = profile;
                        break;
                    }
                }
            }

            // Search from the source
            if (gup == null)
            {
                IGroupUnixProfile source = zone.GetGroupUnixProfile(m_group);
                if (source != null)
                {
                    // Override user profiles
                    m_collection.AddSource(source);
                    // The result is whatever the collection enumerates for the zone after
                    // AddSource, not the source variable itself.
                    foreach (IGroupUnixProfile profile in m_collection)
                    {
                        if (profile.Zone.ID == zone.ID)
                        {
                            gup = profile;
                            break;
                        }
                    }
                }
            }

            return gup;
        }

        [ComVisible(false)]
        internal IGroupUnixProfile Find(IZone zone, string unixName)
        {
            if (zone == null) throw new System.ArgumentNullException("zone", "Zone cannot be null");

            IGroupUnixProfile gup = null;

            // First search in the container
            if (gup == null)
            {
                foreach (IGroupUnixProfile profile in m_collection)
                {
                    if (profile.Zone.ID == zone.ID && profile.Name == unixName)
                    {
                        gup = profile;
                        break;
                    }
                }
            }
            // Search from the source
            if (gup == null)
            {
                IGroupUnixProfile source = zone.GetGroupUnixProfileByName(unixName);
                if (source != null)
                {
                    // Override user profiles
                    m_collection.AddSource(source);
                    foreach (IGroupUnixProfile profile in m_collection)
                    {
                        if (profile.Zone.ID == zone.ID && profile.Name == unixName)
                        {
                            gup = profile;
                            break;
                        }
                    }
                }
            }

            return gup;
        }


        #region IGroupUnixProfiles Members
        public int Count
        {
            get
            {
                return m_collection.Count;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return m_collection.IsEmpty;
            }
        }

        public void Refresh()
        {
            // Clearing the cache first makes later conversions build fresh profile objects instead
            // of returning stale ones.
            m_cachedGroupUnixProfiles.Clear();
            m_collection.Refresh();
            m_collection.Clear();
        }
        #endregion

        #region IEnumerable Members
        public IEnumerator GetEnumerator()
        {
            return m_collection.GetEnumerator();
        }
        #endregion

        #region Private
        /// <summary>
        /// Shared by both internal constructors; the cache must exist before any result is
        /// converted.
        /// </summary>
        private GroupUnixProfiles(Cims cims)
        {
            m_cims = cims;
            m_cachedGroupUnixProfiles = new Hashtable();
        }

        private Cims m_cims;
        private DataObjectCollection m_collection;
        /// <summary>
        /// Keyed by SearchResult.Path; values are the profile objects, or null.
        /// </summary>
        private Hashtable m_cachedGroupUnixProfiles;
        /// <summary>
        /// Set only by the group constructor; null in a zone-built collection.
        /// </summary>
        private IGroup m_group;
        /// <summary>
        /// Set only by the zone constructor; null in a group-built collection.
        /// </summary>
        private IZone m_zone;
        #endregion
    }
}
