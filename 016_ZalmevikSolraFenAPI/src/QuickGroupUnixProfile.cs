/*
 * Builds a small record of a group's Unix profile straight from a directory search result, without
 * loading the full profile. Create fills the GUID, DN, managedBy and, for non-SFU results, the
 * parentLink read from keywords. The private constructor means that instances can only come from
 * Create.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A lightweight view of a group unix profile built from a search result
    /// </summary>
    public class QuickGroupUnixProfile
    {
        private Guid m_id;
        private string m_parentLink;
        private string m_managedBy;
        private string m_dn;

        /// <summary>
        /// Requires objectGUID in the result. For SFU results, managedBy and DN are both the
        /// result's own DN and ParentLink stays null. Otherwise ParentLink comes from keywords and
        /// ManagedBy is the first managedBy value, or null when that attribute is missing.
        /// </summary>
        internal static QuickGroupUnixProfile Create(SearchResult result, bool isSfu)
        {
            QuickGroupUnixProfile profile = new QuickGroupUnixProfile();
            profile.m_id = new Guid((byte[])result.Properties["objectGUID"][0]);
            if(isSfu)
            {
                profile.m_managedBy = DirectoryServices.GetDNFromLdapPath(result.Path);
                profile.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            }
            else
            {
                ResultPropertyValueCollection managedBy = DirectoryEntryEx.GetProperties(result, "managedBy");
                CimsData data = new CimsData((ICollection)DirectoryEntryEx.GetProperties(result, "keywords"));
                profile.m_parentLink = data["parentLink"].Value as string;
                profile.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                if(managedBy != null && managedBy.Count > 0)
                {
                    profile.m_managedBy = managedBy[0] as string;
                }
            }

            return profile;
        }

        private QuickGroupUnixProfile()
        {
        }

        public Guid ID
        {
            get { return m_id; }
        }

        public string ParentLink
        {
            get { return m_parentLink; }
        }

        public string ManagedBy
        {
            get { return m_managedBy; }
        }

        public string DN
        {
            get { return m_dn; }
        }
    }
}
