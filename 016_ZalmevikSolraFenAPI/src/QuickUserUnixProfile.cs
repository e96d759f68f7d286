using System;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>Lightweight user profile data built from a directory search result.
    /// </summary>
    public class QuickUserUnixProfile
    {
        private Guid m_id;
        private string m_parentLink;
        private string m_managedBy;
        private string m_dn;

        /// <summary> create quick user profile </summary>
        internal static QuickUserUnixProfile Create(SearchResult result, bool isSfu)
        {
            QuickUserUnixProfile profile = new QuickUserUnixProfile();

            // objectGUID is assumed to be present and to hold a GUID byte array; if the value is
            // missing, indexing it fails.
            profile.m_id = new Guid((byte[])result.Properties["objectGUID"][0]);

            // For an SFU result, the managing object is the search result itself, so its own DN is
            // used; the parent link is left null.
            if (isSfu)
            {
                profile.m_managedBy = DirectoryServices.GetDNFromLdapPath(result.Path);
                profile.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            }
            else
            {
                ResultPropertyValueCollection managedby = DirectoryEntryEx.GetProperties(result, "managedBy");
                // The parent link comes from the keywords set, the same place Commit writes it; a
                // profile without that key gives null.
                CimsData cims = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));                
                profile.m_parentLink = cims["parentLink"].Value as string;
                profile.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                // managedBy is optional; when it is absent, ManagedBy stays null.
                if(managedby != null && managedby.Count > 0)
                {
                    profile.m_managedBy = managedby[0] as string;
                }
            }

            return profile;
        }

        #region private functions

        /// <summary> Do not allow users to create an instance </summary>
        private QuickUserUnixProfile()
        {
        }
        #endregion

        #region properties

        ///<summary>object GUID </summary>
        public Guid ID
        {
            get { return this.m_id; }
        }

        /// <summary> parent link </summary>
        public string ParentLink
        {
            get { return this.m_parentLink; }
        }

        ///<summary>used to speed up MIT user enum performance</summary>
        public string ManagedBy
        {
            get { return this.m_managedBy; }
        }

        ///<summary>distinguish name</summary>
        public string DN
        {
            get { return this.m_dn; }
        }
        #endregion
    }
}
