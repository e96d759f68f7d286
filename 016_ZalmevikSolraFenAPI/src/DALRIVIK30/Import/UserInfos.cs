/*
 * Exposes pending user import records as a COM-visible collection, supplying the base
 * ObjectCollection with its searcher, id filter and the factories that turn a search result or an
 * XML node into a UserInfo.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Xml;

using Zalmevik.SolraFen.API.Import;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK30.Import
{
    /// <summary>
    /// Public implementation wrapping generic ObjectCollection
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    [CLSCompliant(false)]
    public class UserInfos : ObjectCollection<IUserInfo>, IUserInfosImportXml, IUserInfos
    {
        /// <summary>
        /// Set once in the constructor and passed to every UserInfo this collection builds.
        /// </summary>
        private readonly Cims m_cims;
        private readonly Zone m_zone;

        internal UserInfos(Cims cims, Zone zone)
        {
            m_cims = cims;
            m_zone = zone;
        }

        protected override DirectorySearcherEx GetSearcher()
        {
            // A new searcher over the zone's users container is built on each call.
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

        protected override IUserInfo RetrieveInstance(XmlNode xmlNode, bool isStorePendingXml,
            string storePendingXmlPath)
        {
            // The two flags only pass through to UserInfo.Retrieve.
            return UserInfo.Retrieve(m_cims, m_zone, xmlNode, isStorePendingXml, storePendingXmlPath);
        }

        IEnumerator IUserInfos.GetEnumerator()
        {
            // Gives IUserInfos callers the base collection's non-generic enumerator.
            return ((IEnumerable)this).GetEnumerator();
        }
    }
}
