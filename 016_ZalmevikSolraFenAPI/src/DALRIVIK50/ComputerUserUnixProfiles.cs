/*
 * Exposes, as a COM-visible collection that can also be edited and committed, the user Unix
 * profiles stored one level under a hierarchical zone computer's users container. The constructor
 * builds a directory searcher, optionally narrowed by a caller's filter, and gives it to a
 * DataObjectCollection. The callbacks build UserUnixProfile objects and read IDs from, commit and
 * validate IHierarchicalUser objects. Built profiles are cached by directory path until Refresh.
 * Find by computer scans the collection; on a miss it pulls the computer's profile in as a source
 * and scans again. Find by zone throws.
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
    // Computer User Unix Profiles
    //
    [ProgId("Zalmevik.SolraFen.ComputerUserUnixProfiles")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ComputerUserUnixProfiles : IComputerUserUnixProfiles
    {
        private Cims m_cims = null;
        private DataObjectCollection m_collection = null;
        /// <summary>
        /// Profiles already built, keyed by the search result's directory path; entries are stored
        /// only while CacheEnabled is true.
        /// </summary>
        private Hashtable m_cachedUserUnixProfiles = null;
    
        /// <summary>
        /// Passed to each UserUnixProfile and to GetUserUnixProfile in Find; the constructor shown
        /// sets it to null.
        /// </summary>
        private IUser m_user = null;
        private IHierarchicalZoneComputer m_computer = null;
    
        private ComputerUserUnixProfiles(Cims cims)
        {
            m_cims = cims;
            m_cachedUserUnixProfiles = new Hashtable();
        }
    
        // Creates a ComputerUserUnixProfiles without a filter.
        internal ComputerUserUnixProfiles(Cims cims, IHierarchicalZoneComputer computer)
            : this(cims, computer, null)
        {
        }
    
        // Creates a ComputerUserUnixProfiles with a source command and a filter.
        internal ComputerUserUnixProfiles(Cims cims, IHierarchicalZoneComputer computer,
            ISearchFilter filter) : this(cims)
        {
            m_user = null;
            m_computer = computer;
            DirectorySearcherEx sourceSearcher = null;
    
            // Throws ApplicationException unless the computer is a HierarchicalZoneComputer. This
            // check also lets the result callback cast m_computer.
            HierarchicalZoneComputer hwc = computer as HierarchicalZoneComputer;
            if (hwc == null)
            {
                throw new System.ApplicationException("Unsupported zone type");
            }
    
            // If there is no users container, the searcher stays null, the collection is created
            // without a search source, and the filter argument is unused.
            DirectoryEntry usersContainer = hwc.InternalUsersContainer;
            if (usersContainer != null)
            {
                sourceSearcher = new DirectorySearcherEx(usersContainer);
                sourceSearcher.SearchScope = SearchScope.OneLevel;
    
                // The two schemas named here load UserUnixProfile's required attributes and
                // filter; any other schema gets a filter that requires the Name attribute to be
                // absent.
                if ((hwc.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                 || (hwc.Schema == ZoneSchema.Dynamic_Schema_5_0)) 
                {
                    sourceSearcher.PropertiesToLoad.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);
                    sourceSearcher.SearchFilter = UserUnixProfile.GetSearchFilter(hwc.Schema);
                } 
                else 
                {
                    sourceSearcher.SearchFilter = 
                        SearchFilter.Not(SearchFilter.Present("Name"));
                }
    
                // The caller's filter is ANDed in, so it can only narrow the schema filter's
                // results.
                if (filter != null)
                {
                    sourceSearcher.SearchFilter = 
                        SearchFilter.And(sourceSearcher.SearchFilter, filter);
                }
            }
    
            m_collection = new DataObjectCollection(
                new DataObjectCollection.CreateDataObjectDelegate(CreateUserUnixProfileFromResult),
                new DataObjectCollection.GetObjectIDDelegate(GetUserUnixProfileID),
                new DataObjectCollection.CommitObjectDelegate(CommitUserUnixProfile),
                new DataObjectCollection.ValidateObjectDelegate(ValidateUserUnixProfile),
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
    
        // Creates a UserUnixProfile from a search result.
        private Object CreateUserUnixProfileFromResult(SearchResult result)
        {
            // A result whose path was seen before returns the object built first.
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
                // Version 5 and version 4 entries both become a UserUnixProfile with identical
                // arguments. Any other displayName leaves cachedValue null, and that null is
                // returned.
                if (String.Equals(version, "$CimsUserVersion5"))
                {
                cachedValue = new UserUnixProfile(m_cims, 
                    (HierarchicalZoneComputer)m_computer, m_user, result);
                } 
                else if (String.Equals(version, "$CimsUserVersion4")) 
                {
                    cachedValue = new UserUnixProfile(m_cims, 
                        (HierarchicalZoneComputer)m_computer, m_user, result);
                }
        
                // With caching off, every call builds a new object.
                if (m_collection.CacheEnabled)
                {
                    m_cachedUserUnixProfiles[cachedKey] = cachedValue;
                }
            }
            return cachedValue;
        }
    
        /// <summary>
        /// Objects that are not IHierarchicalUser get a null ID; the commit and validate callbacks
        /// pass over them.
        /// </summary>
        private String GetUserUnixProfileID(Object dataObject)
        {
            String value = null;
            if (dataObject is IHierarchicalUser)
            {
                value = ((IHierarchicalUser)dataObject).ID;
            }
            return value;
        }
    
        private void CommitUserUnixProfile(Object dataObject)
        {
            if (dataObject is IHierarchicalUser)
            {
                ((IHierarchicalUser)dataObject).Commit();
            }
        }
    
        private void ValidateUserUnixProfile(Object dataObject)
        {
            if (dataObject is IHierarchicalUser)
            {
                ((IHierarchicalUser)dataObject).Validate();
            }
        }
    
        #endregion
    
        #region Internal methods
    
        // Add a unixProfile to the collection.
        internal void Add(IUserUnixProfile unixProfile)
        {
            m_collection.Add(unixProfile);
        }
    
        // Remove a unixProfile from the collection.
        internal void Remove(IUserUnixProfile unixProfile)
        {
            m_collection.Remove(unixProfile);
        }
    
        /// <summary>
        /// When doValidate is true, the whole collection is validated before any commit starts.
        /// </summary>
        internal void Commit(bool doValidate)
        {
            if (doValidate)
            {
                m_collection.Validate();
            }
            m_collection.Commit();
        }
    
        #endregion
    
        /// <summary>
        /// Always throws InvalidOperationException; this collection offers no lookup by zone.
        /// </summary>
        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        IUserUnixProfile IUserUnixProfiles.Find(IZone zone) 
        {
            throw new InvalidOperationException();
        }
    
        #region IUserUnixProfiles Members
    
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
        /// The cache is cleared first, so refreshed results build new objects rather than reusing
        /// cached ones by path.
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
        /// Returns the first profile whose computer has the same ADsPath as the argument, or null.
        /// A null computer throws ArgumentNullException, and profiles whose GetComputer returns
        /// null are passed over.
        /// </summary>
        IHierarchicalUser IComputerUserUnixProfiles.Find(IHierarchicalZoneComputer computer)
        {
            if (computer == null)
            {
                throw new System.ArgumentNullException("computer", "Computer cannot be null");
            }
            
            IHierarchicalUser selectUser = null;
    
            if (selectUser == null) 
            {
                foreach (IHierarchicalUser user in m_collection)
                {
                    IHierarchicalZoneComputer userComputer = user.GetComputer();
                    if (userComputer != null)
                    {
                        if (userComputer.ADsPath == computer.ADsPath)
                        {
                            selectUser = user;
                            break;
                        }
                    }
                }
            }
            if (selectUser == null)
            {
                // Get the unixprofile from the zone/computer
                IHierarchicalUser userFromComputer = computer.GetUserUnixProfile(m_user);
                if (userFromComputer != null)
                {
                    // Add it directly (no need to duplicate it).
                    m_collection.AddSource(userFromComputer);
                    foreach (IHierarchicalUser user in m_collection)
                    {
                        IHierarchicalZoneComputer userComputer = user.GetComputer();
                        if (userComputer != null)
                        {
                            if (userComputer.ADsPath == computer.ADsPath)
                            {
                                selectUser = user;
                                break;
                            }
                        }
                    }
                }
            }
            return selectUser;
        }
        #endregion
    
    }
}
