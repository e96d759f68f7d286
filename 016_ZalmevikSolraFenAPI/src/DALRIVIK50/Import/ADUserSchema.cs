using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Import;

namespace Zalmevik.SolraFen.API.DALRIVIK50.Import
{
    /// <summary>
    /// ADUserSchema contains the ADUser schema which is accessed by UserAnalyzer
    /// </summary>
    class ADUserSchema
    {
        public const string SCHEMA_CLASS_NAME = "user";

        public const string ADOBJECT_ATTRIBUTE_OBJECT_CLASS = "objectClass";
        public const string ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY = "objectCategory";

        public const string ADOBJECT_ATTRIBUTE_NAME = "CN";
        public const string ADOBJECT_ATTRIBUTE_DISPLAY_NAME = "displayName";
        public const string ADOBJECT_ATTRIBUTE_ACCOUNT_NAME = "sAMAccountName";
        public const string ADOBJECT_ATTRIBUTE_UPN = "userPrincipalName";
        public const string ADOBJECT_ATTRIBUTE_DISTINGUISHED_NAME = "distinguishedName";

        public static ISearchFilter GetSearchFilter()
        {
            return SearchFilter.And(
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY, SCHEMA_CLASS_NAME),
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CLASS, SCHEMA_CLASS_NAME));
        }   // GetSearchFilter
    }

    /// <summary>
    /// ADGroupSchema contains the ADGroup schema which is accessed by GroupAnalyzer
    /// </summary>
    class ADGroupSchema
    {
        public const string SCHEMA_CLASS_NAME = "group";

        public const string ADOBJECT_ATTRIBUTE_OBJECT_CLASS = "objectClass";
        public const string ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY = "objectCategory";

        public const string ADOBJECT_ATTRIBUTE_NAME = "CN";
        public const string ADOBJECT_ATTRIBUTE_ACCOUNT_NAME = "sAMAccountName";
        public const string ADOBJECT_ATTRIBUTE_DISTINGUISHED_NAME = "distinguishedName";
        public const string ADOBJECT_ATTRIBUTE_GROUP_TYPE = "groupType";

        public static ISearchFilter GetSearchFilter()
        {
            return SearchFilter.And(
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY, SCHEMA_CLASS_NAME),
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CLASS, SCHEMA_CLASS_NAME),
                    SearchFilter.BitwiseAnd(ADOBJECT_ATTRIBUTE_GROUP_TYPE, "2147483648"),
                    SearchFilter.Not(SearchFilter.BitwiseAnd(ADOBJECT_ATTRIBUTE_GROUP_TYPE, "1")));
        }   // GetSearchFilter
    }

    /// <summary>
    /// UserInfoSchema contains the User import schema which is based in AD extension.
    /// PendingUser is a serviceConnectionPoint(SCP) object created by admins
    /// </summary>
    class UserInfoSchema
    {
        public const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";
        /// <summary>
        /// Current version string in displayName
        /// </summary>
        public const string CURRENT_VERSION_STRING = "$CimsPendingUserVersion4";

        public const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
        public const string ADOBJECT_ATTRIBUTE_ID = "objectGuid";
        public const string ADOBJECT_ATTRIBUTE_DATA = "keywords";
        /// <summary>
        /// Indicate where this SCP attribute is from, cannot find in msdn
        /// </summary>
        public const string ATTRIBUTE_LOAD_SOURCE = "src";
        /// <summary>
        /// Indicate this SCP attribute loadtime, cannot find in msdn
        /// </summary>
        public const string ATTRIBUTE_LOAD_TIMESTAMP = "ts";
        /// <summary>
        /// User gecos field
        ///http://msdn.microsoft.com/en-us/library/cc248004.aspx
        /// </summary>
        public const string ATTRIBUTE_UNIX_GECOS = "gecos";
        /// <summary>
        /// Status of this import instance
        /// http://technet.microsoft.com/en-us/library/4b81feb5-24b8-4287-b178-95269b6ff971
        /// </summary>
        public const string ATTRIBUTE_STATUS_CANDIDATE = "candidate";
        public const string ATTRIBUTE_STATUS_CANDIDATE_ID = "candidateId";
        public const string ATTRIBUTE_STATUS_ID = "statusId";
        public const string ATTRIBUTE_STATUS_MESSAGE = "status";

        private const string DATA_OBJECT_PREFIX = "PendingUser_";

        public static DirectorySearcherEx GetSearcher(Zone zone)
        {
            DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer());
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.PropertiesToLoad.AddRange(RequiredAttributes);
            searcher.SearchFilter = GetSearchFilter();
            return searcher;
        }

        public static DirectorySearcherEx GetSearcher(HierarchicalZoneComputer hZoneComputer)
        {
            DirectorySearcherEx searcher = new DirectorySearcherEx(hZoneComputer.GetUsersContainer());
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.PropertiesToLoad.AddRange(RequiredAttributes);
            searcher.SearchFilter = GetSearchFilter();
            return searcher;
        }

        /// <summary>
        /// Get the SCP search filter
        /// </summary>
        /// <returns></returns>
        public static ISearchFilter GetSearchFilter()
        {
            // Only objects whose displayName is the current version string match, so pending users
            // stored under any other version string are not found.
            return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING);
        }

        /// <summary>
        /// Get the search filter for the given directory id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static ISearchFilter GetSearchFilter(string id)
        {
            // The Guid constructor throws FormatException on a malformed id and
            // ArgumentNullException on null.
            Guid guid = new Guid(id);
            // objectGuid is matched on its binary value, so the Guid byte layout from ToByteArray
            // is used and not the text form.
            var branchFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_ID, guid.ToByteArray());

            // The version filter is combined with the id, so an object of another version with the
            // same guid returns nothing.
            return SearchFilter.And(GetSearchFilter(), branchFilter);
        }   // GetSearchFilter

        /// <summary>
        /// Get all required attributes for load
        /// </summary>
        public static string[] RequiredAttributes
        {
            get
            {
                // The list is built again on every read, so callers may change the returned array
                // without affecting later reads.
                List<string> attributes = new List<string>();
                // All user unix attributes
                attributes.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);
                // All required scp attributes
                attributes.Add(ADOBJECT_ATTRIBUTE_DATA);
                attributes.Add(ADOBJECT_ATTRIBUTE_ID);
                attributes.Add(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                return attributes.ToArray();
            }
        }

        /// <summary>
        /// Get a new name for AD instance
        /// </summary>
        /// <returns></returns>
        internal static string GetNewName()
        {
            string newGuid = Guid.NewGuid().ToString();
            // The result looks like "PendingUser_" followed by a 36-character guid with hyphens,
            // and a fresh guid keeps each name unique.
            return DATA_OBJECT_PREFIX + newGuid;
        }
    }

    /// <summary>
    /// GroupInfoSchema contains the Group import schema which is based in AD extension.
    /// PendingGroup is a serviceConnectionPoint(SCP) object created by admins
    /// </summary>
    class GroupInfoSchema
    {
        public const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";
        /// <summary>
        /// Current version string in displayName
        /// </summary>
        public const string CURRENT_VERSION_STRING = "$CimsPendingGroupVersion4";

        public const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
        public const string ADOBJECT_ATTRIBUTE_ID = "objectGuid";
        public const string ADOBJECT_ATTRIBUTE_DATA = "keywords";
        /// <summary>
        /// Indicate where this SCP attribute is from, cannot find in msdn
        /// </summary>
        public const string ATTRIBUTE_LOAD_SOURCE = "src";
        /// <summary>
        /// Indicate this SCP attribute loadtime, cannot find in msdn
        /// </summary>
        public const string ATTRIBUTE_LOAD_TIMESTAMP = "ts";
        /// <summary>
        /// Group members
        /// </summary>
        public const string ATTRIBUTE_MEMBERS = "member";
        /// <summary>
        /// Status of this import instance
        /// http://technet.microsoft.com/en-us/library/4b81feb5-24b8-4287-b178-95269b6ff971
        /// </summary>
        public const string ATTRIBUTE_STATUS_CANDIDATE = "candidate";
        public const string ATTRIBUTE_STATUS_ID = "statusId";
        public const string ATTRIBUTE_STATUS_MESSAGE = "status";

        private const string DATA_OBJECT_PREFIX = "PendingGroup_";

        public static DirectorySearcherEx GetSearcher(Zone zone)
        {
            DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer());
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.PropertiesToLoad.AddRange(RequiredAttributes);
            searcher.SearchFilter = GetSearchFilter(zone.Schema);
            return searcher;
        }

        public static DirectorySearcherEx GetSearcher(HierarchicalZoneComputer hZoneComputer)
        {
            DirectorySearcherEx searcher = new DirectorySearcherEx(hZoneComputer.GetGroupsContainer());
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.PropertiesToLoad.AddRange(RequiredAttributes);
            searcher.SearchFilter = GetSearchFilter(hZoneComputer.Schema);
            return searcher;
        }

        /// <summary>
        /// Get the SCP search filter
        /// </summary>
        /// <returns></returns>
        public static ISearchFilter GetSearchFilter(ZoneSchema schema)
        {
            // An And with one clause is the same as the version match used alone.
            ISearchFilter main1 = SearchFilter.And(
                                        SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING));

            // This second branch also accepts group objects that pass the zone's Unix group filter
            // and hold a keyword starting with "member", whatever their version string.
            ISearchFilter main2 = SearchFilter.And(
                                        GroupUnixProfile.GetSearchFilter(schema),
                                        SearchFilter.StartsWith(ADOBJECT_ATTRIBUTE_DATA, ATTRIBUTE_MEMBERS));

            // A pending group matches if it has the current version string or if it meets the
            // profile and member conditions.
            return SearchFilter.Or(main1, main2);
        }

        /// <summary>
        /// Get the search filter for the given directory id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static ISearchFilter GetSearchFilter(string id)
        {
            Guid guid = new Guid(id);
            var branchFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_ID, guid.ToByteArray());

            // Unlike the user variant, no version filter is added here, so any object with this
            // guid matches.
            return SearchFilter.And(branchFilter);
        }   // GetSearchFilter

        /// <summary>
        /// Get all required attributes for load
        /// </summary>
        public static string[] RequiredAttributes
        {
            get
            {
                List<string> attributes = new List<string>();
                // All group unix attributes
                attributes.AddRange(GroupUnixProfile.REQUIRED_ATTRIBUTES);
                // All required scp attributes
                attributes.Add(ADOBJECT_ATTRIBUTE_DATA);
                attributes.Add(ADOBJECT_ATTRIBUTE_ID);
                attributes.Add(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                return attributes.ToArray();
            }
        }

        /// <summary>
        /// Get a new name for AD instance
        /// </summary>
        /// <returns></returns>
        internal static string GetNewName()
        {
            string newGuid = Guid.NewGuid().ToString();
            // The result is "PendingGroup_" followed by a new guid, so two calls never return the
            // same name.
            return DATA_OBJECT_PREFIX + newGuid;
        }
    }

    /// <summary>
    /// Provides an enumerable collection of UserInfo objects read from a AD zone or
    /// from an flat XML file.
    /// </summary>
    [CLSCompliant(false)]
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class UserInfos : ObjectCollection<IUserInfo>, IUserInfosImportXml, API.Import.IUserInfos
    {
        internal UserInfos(Cims cims, Zone zone)
        {
            m_cims = cims;
            m_zone = zone;
        }

        internal UserInfos(Cims cims, HierarchicalZoneComputer hZoneComputer)
        {
            m_cims = cims;
            m_hZoneComputer = hZoneComputer;
        }

        /// <summary>
        /// Gets an initialized DirectorySearcher that can be used to enumerate pending users of the zone.
        /// </summary>
        /// <returns></returns>
        protected override DirectorySearcherEx GetSearcher()
        {
            // Exactly one of m_zone and m_hZoneComputer is set, depending on the constructor used;
            // when m_zone is null the computer-level containers are used.
            if (m_zone != null)
            {
                return UserInfoSchema.GetSearcher(m_zone);
            }
            else
            {
                return UserInfoSchema.GetSearcher(m_hZoneComputer);
            }
        }

        /// <summary>
        /// Gets a search filter for the specified identifier.
        /// </summary>
        /// <param name="id">The object identifier of the zone object to search for.</param>
        /// <returns></returns>
        protected override ISearchFilter GetSearchFilter(string id)
        {
            return UserInfoSchema.GetSearchFilter(id);
        }

        /// <summary>
        /// Retrieves the UserInfo object from AD with the given SearchResult.
        /// </summary>
        /// <param name="result">An AD search result for a pending user object.</param>
        /// <returns></returns>
        protected override IUserInfo RetrieveInstance(SearchResult result)
        {
            // The Retrieve overload follows the same rule as GetSearcher, so results are read
            // against the source they were searched from.
            if (m_zone != null)
            {
                return UserInfo.Retrieve(m_cims, m_zone, result);
            }
            else
            {
                return UserInfo.Retrieve(m_cims, m_hZoneComputer, result);
            }
        }

        /// <summary>
        /// Retrieves the UserInfo object from the XML file with the given XML node.
        /// </summary>
        /// <param name="xmlNode">A fundamental XML node in the XML file.</param>
        /// <returns></returns>
        protected override IUserInfo RetrieveInstance(System.Xml.XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            if (m_zone != null)
            {
                return UserInfo.Retrieve(m_cims, m_zone, xmlNode, isStorePendingXml, storePendingXmlPath);
            }
            else
            {
                return UserInfo.Retrieve(m_cims, m_hZoneComputer, xmlNode, isStorePendingXml, storePendingXmlPath);
            }
        }

        #region IUserInfos interface
        System.Collections.IEnumerator API.Import.IUserInfos.GetEnumerator()
        {
            // The call goes through the base IEnumerable enumerator so that COM callers see the
            // same items as .NET callers.
            return ((System.Collections.IEnumerable)this).GetEnumerator();
        }

        #endregion

        #region Data members
        private readonly Cims m_cims;
        private readonly Zone m_zone;
        private readonly HierarchicalZoneComputer m_hZoneComputer;
        #endregion
    }
}
