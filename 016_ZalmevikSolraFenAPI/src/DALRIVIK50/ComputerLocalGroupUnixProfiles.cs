/*
 * Exposes one computer's local group Unix profiles as a COM-visible, enumerable collection backed
 * by a directory search. The constructor builds a one-level searcher over the computer's local
 * groups container. It picks attributes and a filter by zone schema, then hands the searcher and
 * four callbacks to a DataObjectCollection, which creates, identifies, commits and validates items
 * through them. Created profiles are cached by ADS path while the collection's cache is enabled,
 * and Refresh drops that cache. Find by zone or by computer always throws, and most explicit
 * interface members forward to the public ones.
 */
namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    using System;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;
    using Zalmevik.SolraFen.Util.AD;

    [ComVisible(true), ClassInterface(ClassInterfaceType.None), ProgId("Zalmevik.SolraFen.ComputerLocalGroupUnixProfiles")]
    public class ComputerLocalGroupUnixProfiles : IComputerGroupUnixProfiles, IGroupUnixProfiles, System.Collections.IEnumerable
    {
        private Cims m_cims;
        /// <summary>
        /// Maps a search result's ADS path to the profile built for it, so repeated enumeration
        /// reuses the same object.
        /// </summary>
        private System.Collections.Hashtable m_cachedGroupUnixProfiles;
        private IHierarchicalZoneComputer m_computer;
        /// <summary>
        /// Owns enumeration, counting and committing; every item passes through the callbacks
        /// below.
        /// </summary>
        private DataObjectCollection m_collection;

        /// <summary>
        /// Only sets up shared state; the public constructor chains here.
        /// </summary>
        private ComputerLocalGroupUnixProfiles(Cims cims)
        {
            m_cims = cims;
            m_cachedGroupUnixProfiles = new System.Collections.Hashtable();
        }

        /// <summary>
        /// The computer must be a HierarchicalZoneComputer, otherwise an ApplicationException is
        /// thrown before any search is set up.
        /// </summary>
        internal ComputerLocalGroupUnixProfiles(Cims cims, IHierarchicalZoneComputer computer) : this(cims)
        {
            m_computer = computer;

            // Stays null when the computer has no local groups container, and is passed to the
            // collection as null.
            DirectorySearcherEx localGroupSearcher = null;

            var hierarchicalZone = computer as HierarchicalZoneComputer;
            if (hierarchicalZone == null)
            {
                throw new System.ApplicationException("Unsupported zone type");
            }

            var localGroupContainer = hierarchicalZone.GetLocalGroupsContainer();
            if (localGroupContainer != null)
            {
                localGroupSearcher = new DirectorySearcherEx(localGroupContainer);
                localGroupSearcher.SearchScope = SearchScope.OneLevel;
                // Only these two schemas get the profile attributes and schema filter; any other
                // schema gets a filter that matches only entries lacking a Name attribute.
                if (hierarchicalZone.Schema == ZoneSchema.Dynamic_Schema_5_0 || hierarchicalZone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    localGroupSearcher.PropertiesToLoad.AddRange(LocalGroupUnixProfile.REQUIRED_ATTRIBUTES);
                    localGroupSearcher.SearchFilter = LocalGroupUnixProfile.GetSearchFilter(hierarchicalZone.Schema);
                }
                else
                {
                    localGroupSearcher.SearchFilter = SearchFilter.Not(SearchFilter.Present("Name"));
                }
            }

            m_collection = new DataObjectCollection(new DataObjectCollection.CreateDataObjectDelegate(this.CreateLocalGroupUnixProfileFromResult), new DataObjectCollection.GetObjectIDDelegate(this.GetLocalGroupUnixProfileID), new DataObjectCollection.CommitObjectDelegate(this.CommitLocalGroupUnixProfile), new DataObjectCollection.ValidateObjectDelegate(this.ValidateLocalGroupUnixProfile), null, localGroupSearcher, false);
        }

        /// <summary>
        /// Reuses a cached profile for the result's path; otherwise builds one only when
        /// displayName equals one of the two version markers, and returns null for any other entry.
        /// </summary>
        private object CreateLocalGroupUnixProfileFromResult(System.DirectoryServices.SearchResult result)
        {
            var adsPath = result.Path;
            var unixProfile = m_cachedGroupUnixProfiles[adsPath];
            if (unixProfile == null)
            {
                string displayName = null;
                var displayNameProperty = DirectoryEntryEx.GetProperties(result, "displayName");
                if (displayNameProperty != null && displayNameProperty.Count>0)
                    displayName = displayNameProperty[0] as string;
                if (string.Equals(displayName, "$CimsLocalGroupVersion2") ||
                    string.Equals(displayName, "$CimsLocalGroupVersion1"))
                {
                    unixProfile = new LocalGroupUnixProfile(m_cims, m_computer, result);
                }
                if (m_collection.CacheEnabled) m_cachedGroupUnixProfiles[adsPath] = unixProfile;
            }
            return unixProfile;
        }

        /// <summary>
        /// Objects that are not IHierarchicalGroup get a null ID.
        /// </summary>
        private string GetLocalGroupUnixProfileID(object dataObject)
        {
            string objectID = null;
            if (dataObject is IHierarchicalGroup)
            {
                objectID = ((IHierarchicalGroup)dataObject).ID;
            }
            return objectID;
        }

        /// <summary>
        /// Objects that are not IHierarchicalGroup are skipped without error.
        /// </summary>
        private void CommitLocalGroupUnixProfile(object dataObject)
        {
            if (dataObject is IHierarchicalGroup)
            {
                ((IHierarchicalGroup)dataObject).Commit();
            }
        }

        private void ValidateLocalGroupUnixProfile(object dataObject)
        {
            if (dataObject is IHierarchicalGroup)
            {
                ((IHierarchicalGroup)dataObject).Validate();
            }
        }

        /// <summary>
        /// Lookup by zone is not supported on this collection.
        /// </summary>
        public IGroupUnixProfile Find(IZone zone)
        {
            throw new System.InvalidOperationException();
        }

        public IHierarchicalGroup Find(IHierarchicalZoneComputer computer)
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

        /// <summary>
        /// The path cache is cleared first so that items created during the collection refresh are
        /// rebuilt from fresh results rather than served from the cache.
        /// </summary>
        public void Refresh()
        {
            m_cachedGroupUnixProfiles.Clear();
            m_collection.Refresh();
            m_collection.Clear();
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return m_collection.GetEnumerator();
        }

        /// <summary>
        /// Forwards to the public Find, so it also throws.
        /// </summary>
        IHierarchicalGroup IComputerGroupUnixProfiles.Find(IHierarchicalZoneComputer computer)
        {
            return this.Find(computer);
        }

        /// <summary>
        /// Throws directly rather than forwarding.
        /// </summary>
        IGroupUnixProfile IGroupUnixProfiles.Find(IZone zone)
        {
            throw new System.InvalidOperationException();
        }

        int IGroupUnixProfiles.Count
        {
            get
            {
                return this.Count;
            }
        }

        bool IGroupUnixProfiles.IsEmpty
        {
            get
            {
                return this.IsEmpty;
            }
        }

        void IGroupUnixProfiles.Refresh()
        {
            this.Refresh();
        }

        System.Collections.IEnumerator IGroupUnixProfiles.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
