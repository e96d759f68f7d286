namespace Zalmevik.SolraFen.API.DALRIVIK50.Import
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Xml;
    using System.DirectoryServices;
    using API.Import;
    using Util.AD;

    #region GroupInfos

    /// <summary>
    /// GroupInfo Collection Class，represents a group of GroupInfo objects.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [CLSCompliant(false)]
    [ComVisible(true)]
    public class GroupInfos :
        ObjectCollection<IGroupInfo>, IGroupInfosImportXml, IGroupInfos
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="zone">an object of Zone</param>
        internal GroupInfos(Cims cims, Zone zone)
        {
            // m_hZoneComputer stays null here; every override falls back to it only when m_zone is
            // null.
            m_cims = cims;
            m_zone = zone;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="hZoneComputer">a HierarchicalZoneComputer.</param>
        internal GroupInfos(Cims cims, HierarchicalZoneComputer hZoneComputer)
        {
            // m_zone stays null here, which steers every override to the hierarchical zone
            // computer branch.
            m_cims = cims;
            m_hZoneComputer = hZoneComputer;
        }
        #endregion

        #region Override Method
        /// <summary>
        /// Gets DirectorySearcherEx
        /// </summary>
        /// <returns>a DirectorySearcherEx</returns>
        protected override DirectorySearcherEx GetSearcher()
        {
            // Exactly one of m_zone and m_hZoneComputer is set, depending on the constructor used,
            // so a null zone means this collection belongs to a hierarchical zone computer.
            if (m_zone != null)
                return GroupInfoSchema.GetSearcher(m_zone);

            return GroupInfoSchema.GetSearcher(m_hZoneComputer);
        }

        /// <summary>
        /// Gets SearchFilter object by id
        /// </summary>
        /// <param name="id">The id of the searcher's search filter to return.</param>
        /// <returns>a search filter.</returns>
        protected override ISearchFilter GetSearchFilter(string id)
        {
            return GroupInfoSchema.GetSearchFilter(id);
        }

        /// <summary>
        /// Gets a GroupInfo by SearchResult
        /// </summary>
        /// <param name="result">a search result</param>
        /// <returns>a GroupInfo</returns>
        /// <remarks>
        /// This should not be an interface method, because XML implement does not use it.
        /// </remarks>
        protected override IGroupInfo RetrieveInstance(SearchResult result)
        {
            // Each group is tied to the same owner (zone or computer) this collection was built
            // for, so results are never mixed between the two scopes.
            if (m_zone != null)
                return GroupInfo.Retrieve(m_cims, m_zone, result);

            return GroupInfo.Retrieve(m_cims, m_hZoneComputer, result);
        }

        /// <summary>
        /// Retrieve a GroupInfo by XmlNode.
        /// </summary>
        /// <param name="xmlNode">an XmlNode.</param>
        /// <returns>a GroupInfo</returns>
        protected override IGroupInfo RetrieveInstance(XmlNode xmlNode, bool isStorePendingXml, 
            string storePendingXmlPath)
        {
            // Groups read from pending-import XML carry the store flag and path through, so that a
            // stored group can be written back to the same pending file.
            if (m_zone != null)
                return GroupInfo.Retrieve(m_cims, m_zone, xmlNode, 
                    isStorePendingXml, storePendingXmlPath);

            return GroupInfo.Retrieve(m_cims, m_hZoneComputer, xmlNode, 
                isStorePendingXml, storePendingXmlPath);
        }
        #endregion

        #region IGroupInfosImportXml
        /// <summary>
        /// Gets an instance of IEnumerator of IGroupInfo
        /// </summary>
        /// <returns>the instance of IEnumerator(non-generic)</returns>
        /// <remarks>
        /// in order to implement the new interface.
        /// when .Net version is 1.1, the IEnumerable<T> interface is not existed,
        /// so chage the name of method, adding IGroupInfos.
        /// </remarks>
        System.Collections.IEnumerator IGroupInfos.GetEnumerator()
        {
            // Casts to the non-generic IEnumerable so the base collection's enumerator is used;
            // calling GetEnumerator() on this directly would bind back to an interface member
            // rather than the collection's implementation.
            return ((System.Collections.IEnumerable)this).GetEnumerator();
        }
        #endregion

        #region Field
        /// <summary>
        /// Cims object
        /// </summary>
        private readonly Cims m_cims;

        /// <summary>
        /// Zone 
        /// </summary>
        private readonly Zone m_zone;

        /// <summary>
        /// an object of HierarchicalZoneComputer.
        /// </summary>
        private readonly HierarchicalZoneComputer m_hZoneComputer;
        #endregion
    }
    #endregion

}
