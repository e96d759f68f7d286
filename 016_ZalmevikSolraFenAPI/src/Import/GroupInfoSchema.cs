/*
 * Describes pending group records kept in AD as serviceConnectionPoint objects under a zone's
 * groups container, marked by a version string in displayName and carrying their data in keywords.
 * GetSearcher combines the container, the attribute list from RequiredAttributes and the version
 * filter into one searcher. The id overload of GetSearchFilter narrows a lookup to a single
 * objectGuid, and GetNewName produces names for new records.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Import
{
    /// <summary>
    /// Constants used to access pending group info via AD.
    /// </summary>
    class GroupInfoSchema
    {
        // Schema constants
        public const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";
        /// <summary>
        /// This marker is written into displayName, and GetSearchFilter() matches only objects
        /// carrying exactly this value.
        /// </summary>
        public const string CURRENT_VERSION_STRING = "$CimsPendingGroupVersion4";

        // AD attributes and values
        public const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
        public const string ADOBJECT_ATTRIBUTE_ID = "objectGuid";
        public const string ADOBJECT_ATTRIBUTE_DATA = "keywords";

        // AD Attribute names for CimsData in Keywords
        public const string ATTRIBUTE_LOAD_SOURCE = "src";
        public const string ATTRIBUTE_LOAD_TIMESTAMP = "ts";
        public const string ATTRIBUTE_UNIX_NAME = "name";
        public const string ATTRIBUTE_MEMBERS = "member";
        public const string ATTRIBUTE_STATUS_CANDIDATE = "candidate";
        public const string ATTRIBUTE_STATUS_ID = "statusId";
        public const string ATTRIBUTE_STATUS_MESSAGE = "status";
        public const string ATTRIBUTE_IS_IMPORTED = "isImported";
        public const string ATTRIBUTE_GROUP_OBJECT = "parentLink";

        // Object naming constants
        private const string DATA_OBJECT_PREFIX = "PendingGroup_";

        public static DirectorySearcherEx GetSearcher(Zone zone)
        {
            // OneLevel scope looks only at direct children of the groups container, not at objects
            // in deeper containers.
            DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer())
            {
                SearchScope = SearchScope.OneLevel
            };
            searcher.PropertiesToLoad.AddRange(GroupInfoSchema.RequiredAttributes);

            searcher.SearchFilter = GetSearchFilter();

            return searcher;
        }

        public static ISearchFilter GetSearchFilter()
        {
            // Both branches require the version marker, and the second also requires a keywords
            // value starting with the members key; the Or returns objects that satisfy either
            // branch.
            ISearchFilter oldFilter = SearchFilter.And(
                SearchFilter.EqualityMatch(
                    ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
                    CURRENT_VERSION_STRING)
                );
            ISearchFilter newFilter = SearchFilter.And(
                SearchFilter.EqualityMatch(
                    ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
                    CURRENT_VERSION_STRING),
                SearchFilter.StartsWith(
                    ADOBJECT_ATTRIBUTE_DATA,
                    ATTRIBUTE_MEMBERS)
                );
            return SearchFilter.Or(new ISearchFilter[] { oldFilter, newFilter });
        }

        public static ISearchFilter GetSearchFilter(string id)
        {
            // The string must parse as a Guid or the constructor throws. objectGuid is then
            // compared in the binary form from ToByteArray, not as text.
            Guid objectGuid = new Guid(id);
            ISearchFilter idFilter = SearchFilter.EqualityMatch(
                ADOBJECT_ATTRIBUTE_ID,
                objectGuid.ToByteArray());
            return SearchFilter.And(idFilter);
        }



        public static string[] RequiredAttributes
        {
            get
            {
                // A new array is built on every read: the profile's attributes come first,
                // followed by keywords, objectGuid and displayName.
                List<string> result = new List<string>();
                result.AddRange(GroupSfuProfile.REQUIRED_ATTRIBUTES);
                result.Add(ADOBJECT_ATTRIBUTE_DATA);
                result.Add(ADOBJECT_ATTRIBUTE_ID);
                result.Add(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                return result.ToArray();
            }
        }

        #region static internal methods

        internal static string GetNewName()
        {
            // Default Guid formatting gives a 36-character hyphenated string, so each name is the
            // 13-character prefix plus that string, 49 characters in total.
            string guidName = Guid.NewGuid().ToString();
            return DATA_OBJECT_PREFIX + guidName;
        }

        #endregion
    }
}
