/*
 * Exposes, as a COM-visible collection, the group Unix profiles stored one level under a
 * hierarchical zone computer's groups container. The constructor builds a directory searcher for
 * that container and hands it, with four callbacks, to a DataObjectCollection. The collection runs
 * the search and calls CreateGroupUnixProfileFromResult for each hit, while the ID, commit and
 * validate callbacks act on the resulting IHierarchicalGroup objects. Built profiles are kept in a
 * hashtable keyed by directory path, which Refresh empties. The Find overloads first scan the
 * collection; on a miss they ask the computer for its profile, add it as a source and scan again.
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
    // Computer Group Unix Profiles
    //
    [ProgId("Zalmevik.SolraFen.ComputerGroupUnixProfiles")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ComputerGroupUnixProfiles : IComputerGroupUnixProfiles
    {
        /// <summary>
        /// Context passed to every GroupUnixProfile this collection builds.
        /// </summary>
        private Cims m_cims = null;
        private DataObjectCollection m_collection = null;
        /// <summary>
        /// Profiles already built, keyed by the search result's directory path, so repeated
        /// enumerations hand back the same object for the same entry. It is filled only while the
        /// collection's CacheEnabled is true.
        /// </summary>
        private Hashtable m_cachedGroupUnixProfiles = null;
    
        /// <summary>
        /// Passed to each GroupUnixProfile and to the computer lookup in Find; the constructor
        /// shown sets it to null.
        /// </summary>
        private IGroup m_group = null;
        private IHierarchicalZoneComputer m_computer = null;
    
    
        // Creates an empty ComputerGroupUnixProfiles with default options.
        private ComputerGroupUnixProfiles(Cims cims)
        {
            m_cims = cims;
            m_cachedGroupUnixProfiles = new Hashtable();
        }
    
        /// <summary>
        /// Throws ApplicationException unless the computer is a HierarchicalZoneComputer. When the
        /// computer has no groups container, sourceSearcher stays null and the collection is still
        /// created, with no search source.
        /// </summary>
        internal ComputerGroupUnixProfiles(Cims cims, IHierarchicalZoneComputer computer) : this (cims)
        {
            m_group = null;
            m_computer = computer;
            DirectorySearcherEx sourceSearcher = null;
    
            HierarchicalZoneComputer hwc = computer as HierarchicalZoneComputer;
            if (hwc == null)
            {
                throw new System.ApplicationException("Unsupported zone type");
            }
    
            DirectoryEntry groupsContainer = hwc.GetGroupsContainer();
            if (groupsContainer != null)
            {
                sourceSearcher = new DirectorySearcherEx(groupsContainer);
                sourceSearcher.SearchScope = SearchScope.OneLevel;
                // For the two schemas named here, only the profile's required attributes are
                // loaded and the filter comes from GroupUnixProfile. Every other schema gets a
                // filter that requires the Name attribute to be absent.
                if ((hwc.Schema == ZoneSchema.Dynamic_Schema_5_0) || 
                     (hwc.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)) 
                {
                    sourceSearcher.PropertiesToLoad.AddRange(GroupUnixProfile.REQUIRED_ATTRIBUTES);
                    sourceSearcher.SearchFilter = GroupUnixProfile.GetSearchFilter(hwc.Schema);
                } 
                else 
                {
                    sourceSearcher.SearchFilter = 
                        SearchFilter.Not(SearchFilter.Present("Name"));
                }
            }
    
            // The four delegates tie the collection to this class: building objects from results,
            // reading their IDs, committing them and validating them.
            m_collection = new DataObjectCollection(
                new DataObjectCollection.CreateDataObjectDelegate(CreateGroupUnixProfileFromResult),
                new DataObjectCollection.GetObjectIDDelegate(GetGroupUnixProfileID),
                new DataObjectCollection.CommitObjectDelegate(CommitGroupUnixProfile),
                new DataObjectCollection.ValidateObjectDelegate(ValidateGroupUnixProfile),
                null, sourceSearcher, false);
        }
    
        // Creates a GroupUnixProfile from a search result.
        private Object CreateGroupUnixProfileFromResult(SearchResult result)
        {
            // The path is the cache key, so a second result for the same entry returns the object
            // built first rather than a new one.
            Object cachedKey = result.Path;
            Object cachedValue = m_cachedGroupUnixProfiles[cachedKey];
            if (cachedValue == null)
            {
                string version = null;
                // The first displayName value marks the profile version; a missing or empty
                // property leaves version null.
                ResultPropertyValueCollection values = DirectoryEntryEx.GetProperties(result, SchemaNames.displayName);
                if ((values != null) && (values.Count > 0))
                {
                    version = values[0] as string;
                }
                // Version 5 and version 4 entries are both built as GroupUnixProfile with the same
                // arguments; any other displayName leaves cachedValue null, and that null is what
                // is returned.
                if (String.Equals(version, "$CimsGroupVersion5"))
                {
                cachedValue = new GroupUnixProfile(m_cims, m_computer, m_group, result);
                } 
                else if (String.Equals(version, "$CimsGroupVersion4")) 
                {
                    cachedValue = new GroupUnixProfile(m_cims, 
                        m_computer, m_group, result);
                }
        
                // When caching is off, every call builds a fresh object for the result.
                if (m_collection.CacheEnabled)
                {
                    m_cachedGroupUnixProfiles[cachedKey] = cachedValue;
                }
            }
            return cachedValue;
        }
    
        /// <summary>
        /// Objects that are not IHierarchicalGroup get a null ID.
        /// </summary>
        private String GetGroupUnixProfileID(Object dataObject)
        {
            String value = null;
            if (dataObject is IHierarchicalGroup)
            {
                value = ((IHierarchicalGroup)dataObject).ID;
            }
            return value;
        }
    
        /// <summary>
        /// Non-group objects are passed over silently, here and in the validate callback.
        /// </summary>
        private void CommitGroupUnixProfile(Object dataObject)
        {
            if (dataObject is IHierarchicalGroup)
            {
                ((IHierarchicalGroup)dataObject).Commit();
            }
        }
    
        private void ValidateGroupUnixProfile(Object dataObject)
        {
            if (dataObject is IHierarchicalGroup)
            {
                ((IHierarchicalGroup)dataObject).Validate();
            }
        }
    
        #region Internal methods
    
        // Add a unixProfile to the collection.
        internal void Add(IHierarchicalGroup unixUser)
        {
            m_collection.Add(unixUser);
        }
    
        // Remove a unixProfile from the collection.
        internal void Remove(IHierarchicalGroup unixUser)
        {
            m_collection.Remove(unixUser);
        }
    
        /// <summary>
        /// Validation runs over the whole collection before anything is committed, so with
        /// doValidate true every object is checked first.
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
        public IGroupUnixProfile Find(IZone zone)
        {
            throw new InvalidOperationException();
        }
    
        #region IComputerGroupUnixProfiles Members
    
        /// <summary>
        /// Returns the first profile whose computer has the same ADsPath as the argument, or null
        /// if there is none. A null computer throws ArgumentNullException, and profiles whose
        /// GetComputer returns null are passed over.
        /// </summary>
        public IHierarchicalGroup Find(IHierarchicalZoneComputer computer)
        {
            if (computer == null)
            {
                throw new System.ArgumentNullException("computer", "Computer cannot be null");
            }
    
            IHierarchicalGroup selectGroup = null;
    
            if (selectGroup == null) 
            {
                foreach (IHierarchicalGroup group in m_collection)
                {
                    IHierarchicalZoneComputer groupComputer = group.GetComputer();
                    if (groupComputer != null)
                    {
                        if (groupComputer.ADsPath.Equals(computer.ADsPath))
                        {
                            selectGroup = group;
                            break;
                        }
                    }
                }
            }
    
            if (selectGroup == null)
            {
                // Get the unixprofile from the zone/computer
                IHierarchicalGroup groupFromComputer = computer.GetGroupUnixProfile(m_group);
                if (groupFromComputer != null)
                {
                    // Add it directly (no need to duplicate it).
                    m_collection.AddSource(groupFromComputer);
                    foreach (IHierarchicalGroup group in m_collection)
                    {
                        IHierarchicalZoneComputer groupComputer = group.GetComputer();
                        if (groupComputer != null)
                        {
                            if (groupComputer.ADsPath.Equals(computer.ADsPath))
                            {
                                selectGroup = group;
                                break;
                            }
                        }
                    }
                }
            }
            return selectGroup;
        }
        #endregion
    
        #region Private methods
        /// <summary>
        /// Uses the same two-step lookup as Find(computer), but a match also needs Name equal to
        /// unixName, and on a miss the profile is fetched by that name.
        /// </summary>
        [ComVisible(false)]
        internal IHierarchicalGroup Find(IHierarchicalZoneComputer computer, String unixName)
        {
            if (computer == null)
            {
                throw new System.ArgumentNullException("computer", "Computer cannot be null");
            }
    
            IHierarchicalGroup selectGroup = null;
    
            if (selectGroup == null) 
            {
                foreach (IHierarchicalGroup group in m_collection)
                {
                    if (group.GetComputer().ADsPath == computer.ADsPath &&
                        group.Name == unixName)
                    {
                        selectGroup = group;
                        break;
                    }
                }
            }
    
            if (selectGroup == null)
            {
                // Get the unixprofile from the zone/computer
                IHierarchicalGroup groupFromComputer = computer.GetGroupUnixProfileByName(unixName);
                if (groupFromComputer != null)
                {
                    // Add it directly (no need to duplicate it).
                    m_collection.AddSource(groupFromComputer);
                    foreach (IHierarchicalGroup group in m_collection)
                    {
                        if (group.GetComputer().ADsPath == computer.ADsPath &&
                            group.Name == unixName)
                        {
                            selectGroup = group;
                            break;
                        }
                    }
                }
            }
            return selectGroup;
        }
        #endregion
    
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
    
        /// <summary>
        /// The cache is cleared first; otherwise CreateGroupUnixProfileFromResult would hand back
        /// the old objects for paths seen before. The collection is then refreshed and cleared.
        /// </summary>
        public void Refresh()
        {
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
        #region IComputerGroupUnixProfiles Members (new)
    
        /// <summary>
        /// The explicit interface members below forward to the public ones, except the zone-based
        /// Find, which throws.
        /// </summary>
        IHierarchicalGroup IComputerGroupUnixProfiles.Find(IHierarchicalZoneComputer computer)
        {
            return Find(computer);
        }
        #endregion
    
        #region IGroupUnixProfiles Members (new)
    
        IGroupUnixProfile IGroupUnixProfiles.Find(IZone zone)
        {
            throw new InvalidOperationException();
        }
        int IGroupUnixProfiles.Count
        {
            get 
            { 
                return Count;
            }
        }
    
        bool IGroupUnixProfiles.IsEmpty
        {
            get 
            { 
                return IsEmpty;
            }
        }
    
        void IGroupUnixProfiles.Refresh()
        {
            Refresh();
        }
    
        IEnumerator IGroupUnixProfiles.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    
    }
}
