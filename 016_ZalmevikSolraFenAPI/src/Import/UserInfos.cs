/*
 * A collection of the pending user records of one zone, filling in the hooks of
 * ObjectCollection<IUserInfo>. Searches and filters come from UserInfoSchema, and each search
 * result or pending XML node becomes a UserInfo through the matching Retrieve overload, using the
 * stored Cims and zone.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Xml;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

using Trace = Zalmevik.SolraFen.Util.Trace;

namespace Zalmevik.SolraFen.API.Import
{
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [SuppressMessage("Microsoft.Interoperability", "CA1409:ComVisibleTypesShouldBeCreatable")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [CLSCompliant(false)]
    public class UserInfos : ObjectCollection<IUserInfo>, IUserInfosImportXml
    {
        #region Member variables
        private readonly Cims m_cims;
        private readonly Zone m_zone;
        #endregion

        #region Instance
        internal UserInfos(Cims cims, Zone zone)
        {
            m_cims = cims;
            m_zone = zone;
        }

        #region Implementation methods for base class

        protected override DirectorySearcherEx GetSearcher()
        {
            return UserInfoSchema.GetSearcher(m_zone);
        }

        protected override ISearchFilter GetSearchFilter(string id)
        {
            return UserInfoSchema.GetSearchFilter(id);
        }

        protected override IUserInfo RetrieveInstance(SearchResult result)
        {
            return UserInfo.Retrieve(m_cims, m_zone, result);
        }

        protected override IUserInfo RetrieveInstance(XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            return UserInfo.Retrieve(m_cims, m_zone, xmlNode, isStorePendingXml, storePendingXmlPath);
        }
        #endregion

        #region IUserInfos Members
        /// <summary>
        /// Forwards to the class's IEnumerable enumerator, so both interfaces walk the same items.
        /// </summary>
        IEnumerator IUserInfos.GetEnumerator()
        {
            return ((IEnumerable)this).GetEnumerator();
        }
        #endregion

        #endregion
    }
}
