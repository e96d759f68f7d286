/*
 * Lists the computers of a hierarchical zone by running two one-level searches under the zone's
 * computers container. One search finds service connection points marked as computer version 3,
 * the other finds containers marked as computer zones. GetEnumerator starts both searches at once
 * and wraps their results in ComputersEnumerator, which yields the SCP hits first, then the zone
 * containers, and builds a HierarchicalZoneComputer in Current. IsEmpty runs the same two searches
 * with FindOne. The static filter builders are internal, so other classes can reuse the SCP filter
 * or narrow it to one computer.
 */
using System;
using System.Collections;
using Zalmevik.SolraFen.Util;
using System.DirectoryServices;
using System.Collections.Generic;
using Zalmevik.SolraFen.Util.AD;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    //
    // Hierarchical Computers
    //
    [ProgId("Zalmevik.SolraFen.HierarchicalComputers")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class HierarchicalComputers : IComputers
    {
        private IHierarchicalZone m_zone = null;
    
        internal HierarchicalComputers(IHierarchicalZone zone)
        {
            m_zone = zone;
        }
    
        #region IEnumerable Members
    
        /// <summary>
        /// Both FindAll calls run here, before the first MoveNext; the returned enumerator holds
        /// the two result collections and disposes them in Dispose.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return new ComputersEnumerator(
                GetScpSearcher(GetScpSearchFilter()).FindAll(),
                GetComputerZoneSearcher(GetComputerZoneSearchFilter()).FindAll(),
                m_zone);
        }
    
        #endregion
    
        #region Properties
    
        public bool IsEmpty
        {
            get
            {
                // True only when neither search finds anything; if an SCP is found, && skips the
                // zone search.
                return GetScpSearcher(GetScpSearchFilter()).FindOne() == null
                    && GetComputerZoneSearcher(GetComputerZoneSearchFilter()).FindOne() == null;
            }
        }
    
        #endregion
    
        #region Private methods
    
        /// <summary>
        /// The two searchers differ only in the attributes they load: SCP results need the common
        /// data-object attributes, zone containers the computer-zone ones.
        /// </summary>
        private DirectorySearcherEx GetScpSearcher(ISearchFilter filter)
        {
            DirectorySearcherEx searcher =  new DirectorySearcherEx(m_zone.GetComputersContainer());
            searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.SearchFilter = filter;
    
            return searcher;
        }
    
        private DirectorySearcherEx GetComputerZoneSearcher(ISearchFilter filter)
        {
            DirectorySearcherEx searcher =  new DirectorySearcherEx(m_zone.GetComputersContainer());
            searcher.PropertiesToLoad.AddRange(HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES);
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.SearchFilter = filter;
    
            return searcher;
        }
        #endregion
    
        #region Internal Methods
    
        internal static ISearchFilter GetScpSearchFilter()
        {
            return SearchFilter.And(
                SearchFilter.EqualityMatch(SchemaNames.objectCategory, DalrivikClassNames.serviceConnectionPoint),
                SearchFilter.EqualityMatch(SchemaNames.objectClass, DalrivikClassNames.serviceConnectionPoint),
                SearchFilter.EqualityMatch(SchemaNames.displayName, "$CimsComputerVersion3"));
        }
    
        internal static ISearchFilter GetComputerZoneSearchFilter()
        {
            return SearchFilter.And(
                SearchFilter.EqualityMatch(SchemaNames.objectCategory, "container"),
                SearchFilter.EqualityMatch(SchemaNames.objectClass, "container"),
                SearchFilter.EqualityMatch(SchemaNames.displayName, "$CimsComputerZoneVersion1"));
        }
    
        /// <summary>
        /// Matches SCPs whose keywords hold parentLink:&lt;value&gt; for the computer's identifier
        /// or for any SID in its history. With an identifier and two history SIDs, the OR holds
        /// three keyword clauses, and the whole is ANDed with the SCP filter.
        /// </summary>
        internal static ISearchFilter GetSearchFilterByComputer(DirectoryEntry computer)
        {
            List<ISearchFilter> searchfilters = new List<ISearchFilter>();
            string id = CimsDataObject.GetDirectoryObjectIdentifier(computer);
            searchfilters.Add(SearchFilter.EqualityMatch(SchemaNames.keywords,
                String.Format("{0}:{1}", "parentLink", id)));
            foreach (string sid in DirectoryServices.GetListHistorySid(computer))
            {
                searchfilters.Add(SearchFilter.EqualityMatch(SchemaNames.keywords,
                    String.Format("{0}:{1}", "parentLink", sid)));
            }
    
            return SearchFilter.And (GetScpSearchFilter(), SearchFilter.Or(searchfilters.ToArray()));
        }
        #endregion
    
        //
        // Computers enumerator
        //
        public class ComputersEnumerator : IEnumerator, IDisposable
        {
            #region Enum
    
            /// <summary>
            /// Which result set MoveNext is reading. MoveNext only moves it from Scp to Zone, and
            /// Reset moves it back.
            /// </summary>
            private enum EnumerateType
            {
                Scp,
                Zone
            }
            #endregion
    
            #region Fields
    
            private SearchResultCollection m_searchResults = null;
            private SearchResultCollection m_zoneResults = null;
            private IEnumerator m_searchResultsEnumerator = null;
            private IEnumerator m_zoneEnumerator = null;
            private SearchResult m_current = null;
            /// <summary>
            /// Lowercased cn values seen so far; SCP names are stored with a ":zone" suffix, zone
            /// container names without it.
            /// </summary>
            private List<string> m_dnsNames = null;
            private IHierarchicalZone m_zone = null;
            private EnumerateType m_type = EnumerateType.Scp;
            private bool m_disposed = false;
            #endregion
    
            #region Construction
    
            // Create an inventory computers enumerator.
            internal ComputersEnumerator(
                SearchResultCollection searchResults, 
                SearchResultCollection zoneResults, 
                IHierarchicalZone zone)
            {
                m_searchResults = searchResults;
                m_zoneResults = zoneResults;
                m_searchResultsEnumerator = searchResults.GetEnumerator();
                m_zoneEnumerator = zoneResults.GetEnumerator();
                
                m_zone = zone;
                m_dnsNames = new List<string>();
                m_type = EnumerateType.Scp;
            }
            #endregion
    
            #region Public Methods (IEnumerator)
    
            public void Reset()
            {
                m_searchResultsEnumerator.Reset();
                m_zoneEnumerator.Reset();
                m_type = EnumerateType.Scp;
                m_current = null;
                m_dnsNames.Clear();
            }
            #endregion
    
            #region Public Properties (IEnumerator)
            /// <summary>
            /// Builds a new HierarchicalZoneComputer on every read, so two reads at one position
            /// give two distinct objects. SCP results go through the constructor, zone containers
            /// through CreateInstanceWithZone. Returns null before the first MoveNext and after
            /// Reset.
            /// </summary>
            public Object Current
            {
                get
                {
                    if (m_current != null) 
                    {
                        if (m_type == EnumerateType.Scp) 
                        {
                            return new HierarchicalZoneComputer(m_current, m_zone.Cims);
                        } 
                        else if (m_type == EnumerateType.Zone) 
                        {
                            return HierarchicalZoneComputer.CreateInstanceWithZone(m_current, m_zone.Cims);
                        }
                    }
                    return null;
                }
            }
    
            public bool MoveNext()
            {
                bool hasNext = false;
                if (m_type == EnumerateType.Scp)
                {
                    hasNext = m_searchResultsEnumerator.MoveNext();
                    if (hasNext)
                    {
                        m_current = (SearchResult)m_searchResultsEnumerator.Current;
                        // Every SCP result is yielded; its name is only recorded. For a cn of
                        // "Host1", the entry "host1:zone" is added.
                        string cn = DirectoryEntryEx.GetProperties(m_current, SchemaNames.cn)[0] as string;
                        if (!string.IsNullOrEmpty(cn))
                        {
                            // This is an artificial name; it only needs to be unique.
                            cn = string.Format("{0}:zone", cn.ToLower());
                            if (!m_dnsNames.Contains(cn))
                            {
                                m_dnsNames.Add(cn);
                            }
                        }
                        else 
                        {
                            // An SCP without a cn ends the whole enumeration: the phase stays Scp,
                            // so the zone block below is skipped and false is returned.
                            hasNext = false;
                        }
                    } 
                    else 
                    {
                        // Once the SCP results run out, the phase switches and the same call falls
                        // through to the zone block.
                        m_type = EnumerateType.Zone;
                    }
                } 
                if (!hasNext && m_type == EnumerateType.Zone) 
                {
                    do 
                    {
                        hasNext = m_zoneEnumerator.MoveNext();
                        if (hasNext)
                        {
                            m_current = (SearchResult)m_zoneEnumerator.Current;
                            string cn = DirectoryEntryEx.GetProperties(m_current, SchemaNames.cn)[0] as string;
                            if (!string.IsNullOrEmpty(cn))
                            {
                                cn = cn.ToLower();
                                // A zone container is yielded only if its lowercased cn is new;
                                // otherwise the loop moves on. With "host1:zone" recorded from an
                                // SCP, a container named "HOST1" checks "host1" and is yielded,
                                // and a later container named "host1" is skipped.
                                if (!m_dnsNames.Contains(cn))
                                {
                                    m_dnsNames.Add(cn);
                                    // found the one.
                                    break;
                                }
                            }
                            else 
                            {
                                // A zone container without a cn ends the loop and the enumeration.
                                hasNext = false;
                            }
                        }
                    } while (hasNext);
                }
                return hasNext;
            }
            #endregion
    
            #region IDisposable Members
            /// <summary>
            /// Only the public Dispose releases the two SearchResultCollections; the finalizer
            /// passes false and only marks the enumerator disposed.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (!m_disposed)
                {
                    if (disposing)
                    {
                        if (m_searchResults != null)
                        {
                            m_searchResults.Dispose();
                        }
                        if (m_zoneResults != null)
                        {
                            m_zoneResults.Dispose();
                        }
                        m_dnsNames.Clear();
                        m_current = null;
                    }
                }
                m_disposed = true;
            }
    
            ~ComputersEnumerator()
            {
                Dispose(false);
            }
            public void Dispose()
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }
            #endregion
        }
    }
}
