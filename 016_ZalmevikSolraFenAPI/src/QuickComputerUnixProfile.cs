using System;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Class abstracting a quick computer unix profile. 
    /// </summary>
    public class QuickComputerUnixProfile
    {
        /// <summary>
        /// Private so instances are built only through Create.
        /// </summary>
        private QuickComputerUnixProfile()
        { }

        /// <summary>
        /// Create a QuickComputerUnixProfile instance from a search result.
        /// </summary>
        /// <param name="result">Search result</param>
        /// <returns>New quick computer profile instance</returns>
        internal static QuickComputerUnixProfile Create(SearchResult result)
        {
            // Instances come only from a search result, so every field is set here and never
            // changes afterwards.
            QuickComputerUnixProfile profile = new QuickComputerUnixProfile();
            // objectGUID is expected in every result; if it is absent, indexing [0] throws instead
            // of yielding an empty ID.
            profile.m_id = new Guid((byte[])result.Properties["objectGUID"][0]);
            ResultPropertyValueCollection managedBy = DirectoryEntryEx.GetProperties(result, "managedBy");
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
            // ParentLink is read from the keywords data rather than a dedicated attribute; a
            // non-string value becomes null.
            profile.m_parentLink = (cimsData["parentLink"].Value as string);
            // A missing or empty managedBy leaves ManagedBy null.
            if (managedBy != null && managedBy.Count > 0)
            {
                profile.m_managedBy = managedBy[0] as string;
            }
            return profile;
        }

        /// <summary>
        /// Instance ID
        /// </summary>
        public Guid ID
        {
            get { return m_id; }
        }

        /// <summary>
        /// The Parent UNIX profile Link to create quick computer profile
        /// </summary>
        public string ParentLink
        {
            get { return m_parentLink; }
        }

        /// <summary>
        /// Managed by value.
        /// </summary>
        public string ManagedBy
        {
            get { return m_managedBy; }
        }
        private Guid m_id;
        private string m_parentLink;
        private string m_managedBy;
    }
}
