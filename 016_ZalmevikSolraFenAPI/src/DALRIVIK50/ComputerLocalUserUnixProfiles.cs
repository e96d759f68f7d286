/*
 * Exposes the local user Unix profiles stored one level under a hierarchical zone computer's local
 * users container as a COM-visible, enumerable collection. The constructor builds a directory
 * searcher, optionally narrowed by a caller's filter, and gives it to a DataObjectCollection. The
 * callbacks build LocalUserUnixProfile objects from results and read IDs from, commit and validate
 * IHierarchicalUser objects. Built profiles are cached by directory path until Refresh. Both Find
 * methods throw InvalidOperationException.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    //
    // Computer Local User Unix Profiles
    //
    [ProgId("Zalmevik.SolraFen.ComputerLocalUserUnixProfiles")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ComputerLocalUserUnixProfiles : IComputerUserUnixProfiles
    {
        private Cims m_cims = null;
        private DataObjectCollection m_collection = null;
        /// <summary>
        /// Profiles already built, keyed by directory path; entries are added only while the
        /// collection's CacheEnabled is true.
        /// </summary>
        private Hashtable m_cachedUserUnixProfiles = null;
    
        private IHierarchicalZoneComputer m_computer = null;
    
        private ComputerLocalUserUnixProfiles(Cims cims)
        {
            m_cims = cims;
            m_cachedUserUnixProfiles = new Hashtable();
        }
    
        // Creates a ComputerLocalUserUnixProfiles without a filter.
        internal ComputerLocalUserUnixProfiles(Cims cims, 
            IHierarchicalZoneComputer computer)
            : this(cims, computer, null)
        {
        }
    
        // Creates a ComputerLocalUserUnixProfiles with a source command and a filter.
        internal ComputerLocalUserUnixProfiles(Cims cims, IHierarchicalZoneComputer computer,
            ISearchFilter filter) : this(cims)
        {
            m_computer = computer;
            DirectorySearcherEx sourceSearcher = null;
    
            // Throws ApplicationException for any other computer type. This check is what lets
            // CreateLocalUserUnixProfileFromResult cast m_computer to HierarchicalZoneComputer.
            HierarchicalZoneComputer hwc = computer as HierarchicalZoneComputer;
            if (hwc == null)
            {
                throw new System.ApplicationException("Unsupported zone type");
            }
    
            // Without a local users container, the searcher stays null and the collection has no
            // search source; the caller's filter then goes unused.
            DirectoryEntry usersContainer = hwc.InternalLocalUsersContainer;
            if (usersContainer != null)
            {
                sourceSearcher = new DirectorySearcherEx(usersContainer);
                sourceSearcher.SearchScope = SearchScope.OneLevel;
    
                // The two schemas named here load the profile's required attributes and use its
                // filter; any other schema gets a filter that requires Name to be absent.
                if ((hwc.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                 || (hwc.Schema == ZoneSchema.Dynamic_Schema_5_0)) 
                {
                    sourceSearcher.PropertiesToLoad.AddRange(LocalUserUnixProfile.REQUIRED_ATTRIBUTES);
                    sourceSearcher.SearchFilter = LocalUserUnixProfile.GetSearchFilter(hwc.Schema);
                } 
                else 
                {
                    sourceSearcher.SearchFilter = 
                        SearchFilter.Not(SearchFilter.Present("Name"));
                }
    
                // A caller filter is ANDed with the schema filter, so it can only narrow the
                // results.
                if (filter != null)
                {
                    sourceSearcher.SearchFilter = 
                        SearchFilter.And(sourceSearcher.SearchFilter, filter);
                }
            }
    
            m_collection = new DataObjectCollection(
                new DataObjectCollection.CreateDataObjectDelegate(CreateLocalUserUnixProfileFromResult),
                new DataObjectCollection.GetObjectIDDelegate(GetLocalUserUnixProfileID),
                new DataObjectCollection.CommitObjectDelegate(CommitLocalUserUnixProfile),
                new DataObjectCollection.ValidateObjectDelegate(ValidateLocalUserUnixProfile),
                null, sourceSearcher, false);
        }
    
        #region Properties
        public Cims Cims
        {
            get
            {
                return m_cims;
            }
        }
    
        #endregion
    
        #region Private methods
    
        // Creates a LocalUserUnixProfile from a search result.
        private Object CreateLocalUserUnixProfileFromResult(SearchResult result)
        {
            // Keying by path makes repeated results for one entry return the object built first.
            Object cachedKey = result.Path;
            Object cachedValue = m_cachedUserUnixProfiles[cachedKey];
            if (cachedValue == null)
            {
                string version = null;
                ResultPropertyValueCollection values = DirectoryEntryEx.GetProperties(result, SchemaNames.displayName);
                if ((values != null) && (values.Count > 0))
                {
                    version = values[0] as string;
                }
                // Both local user versions build the same LocalUserUnixProfile; any other
                // displayName value, or none, yields null.
                if (String.Equals(version, "$CimsLocalUserVersion2") || 
                    String.Equals(version, "$CimsLocalUserVersion1"))
                {
                    cachedValue = new LocalUserUnixProfile(m_cims, 
                        (HierarchicalZoneComputer)m_computer, result);
                }
        
                if (m_collection.CacheEnabled)
                {
                    m_cachedUserUnixProfiles[cachedKey] = cachedValue;
                }
            }
            return cachedValue;
        }
    
        /// <summary>
        /// Non-user objects get a null ID, and the commit and validate callbacks pass over them.
        /// </summary>
        private String GetLocalUserUnixProfileID(Object dataObject)
        {
            String value = null;
            if (dataObject is IHierarchicalUser)
            {
                value = ((IHierarchicalUser)dataObject).ID;
            }
            return value;
        }
    
        private void CommitLocalUserUnixProfile(Object dataObject)
        {
            if (dataObject is IHierarchicalUser)
            {
                ((IHierarchicalUser)dataObject).Commit();
            }
        }
    
        private void ValidateLocalUserUnixProfile(Object dataObject)
        {
            if (dataObject is IHierarchicalUser)
            {
                ((IHierarchicalUser)dataObject).Validate();
            }
        }
    
        #endregion
    
        #region IUserUnixProfiles Members
    
        IUserUnixProfile IUserUnixProfiles.Find(IZone zone) 
        {
            throw new InvalidOperationException();
        }
        int IUserUnixProfiles.Count
        {
            get
            {
                return m_collection.Count;
            }
        }
    
        bool IUserUnixProfiles.IsEmpty
        {
            get
            {
                return m_collection.IsEmpty;
            }
        }
    
        /// <summary>
        /// The cache is cleared before the collection is refreshed, so the next enumeration builds
        /// new objects instead of returning the cached ones by path.
        /// </summary>
        void IUserUnixProfiles.Refresh()
        {
            m_cachedUserUnixProfiles.Clear();
            m_collection.Refresh();
            m_collection.Clear();
        }
    
        IEnumerator IUserUnixProfiles.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    
        #region IEnumerable Members
        public IEnumerator GetEnumerator()
        {
            return m_collection.GetEnumerator();
        }
        #endregion
    
        #region IComputerUserUnixProfiles Members
    
        /// <summary>
        /// Always throws InvalidOperationException, as does the zone-based Find above.
        /// </summary>
        IHierarchicalUser IComputerUserUnixProfiles.Find(IHierarchicalZoneComputer computer)
        {
            throw new InvalidOperationException();
        }
        #endregion
    
    }
}
