/*
 * Lists the local-group Unix profiles of one zone. The constructor accepts only non-SFU zones of
 * the concrete Zone type. It searches direct children of the zone's local groups container with
 * the 5.0 local-group filter and attributes, and wires the searcher into a DataObjectCollection
 * through four callbacks. Results whose displayName carries a known local-group marker become
 * DALRIVIK50.LocalGroupUnixProfile objects, cached by result path until Refresh. Lookup by zone is
 * not supported.
 */
using System.DirectoryServices;
using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    [ProgId("Zalmevik.SolraFen.LocalGroupUnixProfiles")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LocalGroupUnixProfiles : IGroupUnixProfiles
    {
        internal LocalGroupUnixProfiles(Cims cims, IZone zone)
            : this(cims)
        {
            m_zone = zone;

            // m_zone is already assigned when an SFU zone throws InvalidOperationException here.
            if (zone.IsSFU)
                throw new System.InvalidOperationException("Local groups are not supported by SFU zone.");

            Zone z = zone as Zone;
            if (null == z)
                throw new System.ApplicationException("Unsupported zone type");
            Util.AD.DirectorySearcherEx searcher = new Util.AD.DirectorySearcherEx(z.GetLocalGroupsContainer());
            searcher.SearchScope = SearchScope.OneLevel;

            // Only the 5.0 and RFC 2307_3 schemas have local groups; any other schema gets a
            // filter for entries without a Name, which normally returns nothing.
            if (zone.Schema == ZoneSchema.Dynamic_Schema_5_0 || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                searcher.PropertiesToLoad.AddRange(DALRIVIK50.LocalGroupUnixProfile.REQUIRED_ATTRIBUTES);
                searcher.SearchFilter = DALRIVIK50.LocalGroupUnixProfile.GetSearchFilter(zone.Schema);
            }
            else
            {
                searcher.SearchFilter = Util.AD.SearchFilter.Not(Util.AD.SearchFilter.Present("Name"));
            }

            // Create collection
            m_collection = new DataObjectCollection(
                new DataObjectCollection.CreateDataObjectDelegate(CreateLocalGroupUnixProfileFromResult),
                new DataObjectCollection.GetObjectIDDelegate(this.GetLocalGroupUnixProfileID),
                new DataObjectCollection.CommitObjectDelegate(this.CommitLocalGroupUnixProfile),
                new DataObjectCollection.ValidateObjectDelegate(this.ValidateLocalGroupUnixProfile),
                null,
                searcher,
                false
                );
        }

        /// <summary>
        /// Returns the cached profile for the result's path or builds one. Either marker,
        /// "$CimsLocalGroupVersion1" or "$CimsLocalGroupVersion2", gives the same class; any other
        /// displayName, or none, gives null. The zone is cast to IHierarchicalZone, yielding null
        /// if it is not one.
        /// </summary>
        private object CreateLocalGroupUnixProfileFromResult(SearchResult result)
        {
            object key = result.Path;
            object cachedProfile = m_cachedGroupUnixProfiles[key];
            if(cachedProfile==null)
            {
                System.DirectoryServices.ResultPropertyValueCollection displayName = Util.AD.DirectoryEntryEx.GetProperties(result, "displayName");
                string displayValue = null;
                if (displayName != null && displayName.Count > 0)
                {
                    displayValue = displayName[0] as string;
                }

                // ZDC v5.0 / RFC2307v3
                if (string.Equals(displayValue, "$CimsLocalGroupVersion2") || string.Equals(displayValue, "$CimsLocalGroupVersion1"))
                    cachedProfile = new DALRIVIK50.LocalGroupUnixProfile(m_cims, m_zone as IHierarchicalZone, result);

                // A stored null reads as a miss later, so such results are converted again on each
                // call.
                if (m_collection.CacheEnabled)
                    m_cachedGroupUnixProfiles[key] = cachedProfile;
            }
            return cachedProfile;
        }

        /// <summary>
        /// The collection identifies objects by this ID; non-profiles yield null.
        /// </summary>
        private string GetLocalGroupUnixProfileID(object dataObject)
        {
            string name = null;
            if (dataObject is IGroupUnixProfile)
                name = (dataObject as IGroupUnixProfile).ID;
            return name;
        }

        private void CommitLocalGroupUnixProfile(object dataObject)
        {
            if(dataObject is IGroupUnixProfile)
                (dataObject as IGroupUnixProfile).Commit();
        }

        private void ValidateLocalGroupUnixProfile(object dataObject)
        {
            if(dataObject is IGroupUnixProfile)
                (dataObject as IGroupUnixProfile).Validate();
        }

        #region IGroupUnixProfiles Members
        /// <summary>
        /// Always throws InvalidOperationException; callers must enumerate the collection instead.
        /// </summary>
        public IGroupUnixProfile Find(IZone zone)
        {
            throw new System.InvalidOperationException();
        }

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
            // The cache is emptied before the collection refresh so that new results produce new
            // profile objects.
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
        private LocalGroupUnixProfiles(Cims cims)
        {
            m_cims = cims;
            m_cachedGroupUnixProfiles = new Hashtable();
        }

        private Cims m_cims;
        private DataObjectCollection m_collection;
        private Hashtable m_cachedGroupUnixProfiles;
        private IZone m_zone;
        #endregion
    }
}
