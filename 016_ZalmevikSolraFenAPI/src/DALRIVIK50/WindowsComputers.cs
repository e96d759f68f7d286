/*
 * Lists the Windows computer records of a hierarchical zone, which are service connection point
 * objects placed directly under the zone's computers container and marked by a fixed displayName
 * value. IsEmpty and GetEnumerator each build a new one-level searcher with the same filter. The
 * enumerator wraps the search results and turns each one into a WindowsComputer only when Current
 * is read. GetSearchFilterByComputer narrows that filter to records whose keywords link back to a
 * given computer. The enumerator owns the result collection and releases it on Dispose.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Collections;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// WindowsComputers provides access to a collection of Windows computers in the zone.
    /// </summary>
    [ComVisible(true), ProgId("Zalmevik.SolraFen.WindowsComputers")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WindowsComputers : IComputers
    {
        internal WindowsComputers(IHierarchicalZone zone)
        {
            m_zone = zone;
        }

        #region Public methods
        /// <summary>
        /// Determines if there are any Windows PC's in the zone.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // FindOne returns null when nothing matches, so a single lookup settles emptiness
                // without fetching every result.
                return GetSearcher(GetScpSearchFilter()).FindOne() == null;
            }
        }

        public IEnumerator GetEnumerator()
        {
            // FindAll runs again on each call, so each enumeration reflects the directory at that
            // moment; the caller should dispose the returned enumerator to free the result
            // collection.
            return new ComputersEnumerator(GetSearcher(GetScpSearchFilter()).FindAll(), m_zone);
        }
        #endregion

        #region Private methods
        private DirectorySearcherEx GetSearcher(ISearchFilter filter)
        {
            DirectorySearcherEx searcher = new DirectorySearcherEx(m_zone.GetComputersContainer());
            searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
            // OneLevel limits matches to direct children of the computers container, not objects
            // nested deeper.
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.SearchFilter = filter;

            return searcher;
        }
        #endregion

        internal static ISearchFilter GetScpSearchFilter()
        {
            return SearchFilter.And(
                   SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                   SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                   SearchFilter.EqualityMatch("displayName", "$CimsWindowsComputerVersion1"));
        }   // GetScpSearchFilter

        /// <summary>
        /// With current id X and one old SID S, the result is the SCP filter AND (keywords =
        /// "parentLink:X" OR keywords = "parentLink:S"); with no history only the X term is
        /// present.
        /// </summary>
        internal static ISearchFilter GetSearchFilterByComputer(DirectoryEntry computer)
        {
            List<ISearchFilter> filters = new List<ISearchFilter>();
            string id = CimsDataObject.GetDirectoryObjectIdentifier(computer);
            filters.Add(SearchFilter.EqualityMatch("keywords",
                String.Format("{0}:{1}", "parentLink", id)));

            // Add history id to search scp name
            foreach (string oldSid in DirectoryServices.GetListHistorySid(computer))
            {
                // Old SIDs let the computer's records still be found when they were linked under
                // an earlier SID.
                filters.Add(SearchFilter.EqualityMatch("keywords",
                    String.Format("{0}:{1}", "parentLink", oldSid)));
            }

            return SearchFilter.And(GetScpSearchFilter(), SearchFilter.Or(filters.ToArray()));

        }   // GetSearchFilterByComputer

        #region ComputersEnumerator class
        /// <summary>
        /// Enumerator for the WindowsComputers collection.
        /// </summary>
        public class ComputersEnumerator : IEnumerator, IDisposable
        {
            internal ComputersEnumerator(SearchResultCollection searchResults, IHierarchicalZone zone)
            {
                m_searchResults = searchResults;
                m_searchResultsEnumerator = searchResults.GetEnumerator();
                m_zone = zone;
            }

            #region IEnumerator

            /// <summary>
            /// Reset the enumerator.
            /// </summary>
            public void Reset()
            {
                m_searchResultsEnumerator.Reset();
            }

            /// <summary>
            /// Retrieve the current item in the enumeration.
            /// </summary>
            public Object Current
            {
                get
                {
                    // A new WindowsComputer is built on every read, so two reads at the same
                    // position return distinct objects.
                    return new WindowsComputer((SearchResult)m_searchResultsEnumerator.Current, m_zone.Cims);
                }
            }

            /// <summary>
            /// Move foward in the enumeration.
            /// </summary>
            /// <exception cref="InvalidOperationException">The collection has
            /// changed since this enumerator was retrieved.</exception>
            /// <returns><c>true</c> if there are more items in the enumeration, otherwise
            /// <c>false</c>.</returns>
            public bool MoveNext()
            {
                return m_searchResultsEnumerator.MoveNext();
            }
            #endregion

            #region IDisposable
            /// <summary>
            /// Only the explicit Dispose path disposes the result collection, while the finalizer
            /// path merely marks the object disposed; m_disposed keeps a second call from disposing
            /// twice.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (!m_disposed)
                {
                    if (disposing && m_searchResults != null)
                    {
                        m_searchResults.Dispose();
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
                GC.SuppressFinalize(this);
            }
            #endregion IDisposable

            #region Data members
            private SearchResultCollection m_searchResults;
            private IEnumerator m_searchResultsEnumerator;
            private IHierarchicalZone m_zone;
            private bool m_disposed = false;
            #endregion
        }
        #endregion
        #region Data members
        private IHierarchicalZone m_zone;
        #endregion
    }
}
