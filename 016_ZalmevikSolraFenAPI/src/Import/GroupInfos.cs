/*
 * Exposes the pending group records of one zone to COM as a collection. It plugs the
 * GroupInfoSchema searcher and id filter into ObjectCollection, and turns each AD search result or
 * XML node into a GroupInfo bound to the same Cims and zone.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Xml;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Import
{
    /// <summary>
    /// Collection of IGroupInfos 
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [CLSCompliant(false)]
    public class GroupInfos : ObjectCollection<IGroupInfo>, IGroupInfosImportXml
    {
        /// <summary>
        /// Both fields are fixed at construction and passed to every GroupInfo.Retrieve call.
        /// </summary>
        private readonly Cims m_cims;
        private readonly Zone m_zone;

        #region ctor/dtor
        internal GroupInfos(Cims cims, Zone zone)
        {
            this.m_cims = cims;
            this.m_zone = zone;
        }
        #endregion

        #region methods for interface
        protected override DirectorySearcherEx GetSearcher()
        {
            return GroupInfoSchema.GetSearcher(this.m_zone);
        }

        protected override ISearchFilter GetSearchFilter(string id)
        {
            return GroupInfoSchema.GetSearchFilter(id);
        }

        protected override IGroupInfo RetrieveInstance(SearchResult result)
        {
            return GroupInfo.Retrieve(this.m_cims, this.m_zone, result);

        }

        /// <summary>
        /// Forwards the XML node, the pending-XML storage flag and the storage path unchanged to
        /// GroupInfo.Retrieve.
        /// </summary>
        protected override IGroupInfo RetrieveInstance(XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            return GroupInfo.Retrieve(this.m_cims, this.m_zone, xmlNode, isStorePendingXml, storePendingXmlPath);
        }
        #endregion
        #region IGroupInfos Members

        /// <summary>
        /// Explicit IGroupInfos implementation that reuses the collection's IEnumerable enumerator,
        /// so both routes enumerate the same items.
        /// </summary>
        IEnumerator IGroupInfos.GetEnumerator()
        {
            return ((IEnumerable)this).GetEnumerator();
        }

        #endregion
    }
}
