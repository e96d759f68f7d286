using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The computers of a zone that is not hierarchical: the version-2 computer profiles (service
    /// connection points) in the zone's computers container.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class Computers : IComputers
    {
        private readonly Zone m_zone;

        internal Computers(Zone zone)
        {
            m_zone = zone;
        }

        /// <summary>
        /// Version-2 computer profiles: service connection points marked with the version-2
        /// computer string.
        /// </summary>
        internal static ISearchFilter GetSearchFilter()
        {
            return SearchFilter.And(
                SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                SearchFilter.EqualityMatch("displayName", Computer.CURRENT_VERSION_STRING));
        }

        /// <summary>
        /// The version-2 profile of a computer, which names the computer in managedBy.
        /// </summary>
        internal static ISearchFilter GetSearchFilterByComputer(DirectoryEntry computer)
        {
            return SearchFilter.And(GetSearchFilter(), SearchFilter.EqualityMatch("managedBy", DirectoryServices.GetDNFromLdapPath(computer.Path)));
        }

        /// <summary>
        /// The search runs when enumeration starts; each profile found becomes a Computer.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            ArrayList computers = new ArrayList();
            using (DirectorySearcherEx searcher = GetSearcher())
            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    computers.Add(new Computer(result, m_zone.Cims));
                }
            }
            return computers.GetEnumerator();
        }

        public bool IsEmpty
        {
            get
            {
                using (DirectorySearcherEx searcher = GetSearcher())
                {
                    return searcher.FindOne() == null;
                }
            }
        }

        private DirectorySearcherEx GetSearcher()
        {
            DirectorySearcherEx searcher = new DirectorySearcherEx(m_zone.GetComputersContainer());
            searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.SearchFilter = GetSearchFilter();
            return searcher;
        }
    }
}
