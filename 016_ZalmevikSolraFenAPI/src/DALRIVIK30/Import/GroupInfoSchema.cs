using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK30.Import
{
    /// <summary>
    /// This class represents the AD service connection point object representing a group's import data (also called a Logical Group)
    /// </summary>
    internal class GroupInfoSchema
    {
        public const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";

        public const string CURRENT_VERSION_STRING = "$CimsPendingGroupVersion3";

        // Name of the attribute holding the schema version
        public const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";

        // Attribute holding the guid value, which differentiates objects stored in the container with the same name
        public const string ADOBJECT_ATTRIBUTE_ID = "objectGuid";

        public const string ADOBJECT_ATTRIBUTE_DATA = "keywords"; // This attribute is used to store our data values

        public const string ATTRIBUTE_LOAD_SOURCE = "src";
        public const string ATTRIBUTE_LOAD_TIMESTAMP = "ts";
        public const string ATTRIBUTE_UNIX_NAME = "name";
        public const string ATTRIBUTE_MEMBERS = "member";

        public const string ATTRIBUTE_STATUS_CANDIDATE = "candidate";
        public const string ATTRIBUTE_STATUS_ID = "statusId";
        public const string ATTRIBUTE_STATUS_MESSAGE = "status";

        private const string DATA_OBJECT_PREFIX = "PendingGroup_";

        /// <summary>
        /// Construct a new directory searcher based on this schema
        /// </summary>
        public static DirectorySearcherEx GetSearcher(Zone zone)
        {
            // Pending group records are searched only directly under the zone's groups container,
            // one level deep.
            var searcher = new DirectorySearcherEx(zone.GetGroupsContainer());

            searcher.SearchScope = SearchScope.OneLevel;
            searcher.PropertiesToLoad.AddRange(RequiredAttributes);
            // Set the base filter to reflect only objects of this version
            searcher.SearchFilter = GetSearchFilter();

            return searcher;
        }

        /// <summary>
        /// Construct a search filter corresponding to what we want the AD to return
        /// </summary>
        public static ISearchFilter GetSearchFilter()
        {
            // Return all objects with this schema version, and all group profiles whose data begins with the member attribute
            var filterVersion = SearchFilter.And(
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING)
                );
            // This second branch also matches group profiles that lack the version string, as long
            // as their keywords data begins with "member".
            var filterNewGroups = SearchFilter.And(GroupUnixProfile.GetSearchFilter(),
                                                   SearchFilter.StartsWith(ADOBJECT_ATTRIBUTE_DATA, ATTRIBUTE_MEMBERS));

            // The result is an Or of the two filters, so records carrying the version string and
            // member-prefixed group profiles are returned together.
            return SearchFilter.Or(filterVersion, filterNewGroups);
        }

        /// <summary>
        /// Construct a search filter corresponding to the specified id 
        /// </summary>
        public static ISearchFilter GetSearchFilter(string id)
        {
            // The Guid constructor throws when id is not a valid GUID string.
            Guid rhs = new Guid(id);
            ISearchFilter filterId = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_ID, rhs.ToByteArray());

            // Unlike the user schema, the id filter here is not combined with the version filter,
            // so any object with this GUID in the search base matches.
            return SearchFilter.And(filterId);
        }

        /// <summary>
        /// Retrieve the names of the required attributes that we have to query from AD in order to construct this object
        /// </summary>
        public static string[] RequiredAttributes
        {
            get
            {
                var attributes = new List<string>();

                // First get the minimal set of attributes that shoudl always be retrieved
                attributes.AddRange(GroupUnixProfile.REQUIRED_ATTRIBUTES);

                // Add on attributes that will differentiate instances of objects with the same name in a container
                attributes.Add(ADOBJECT_ATTRIBUTE_DATA);
                attributes.Add(ADOBJECT_ATTRIBUTE_ID);
                // displayName is loaded so that a caller can read the schema version of each
                // result.
                attributes.Add(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);

                return attributes.ToArray();
            }
        }

        // Create a new name specific to this object
        internal static string GetNewName()
        {
            // Generate a random guid string
            string newId = Guid.NewGuid().ToString();
            // Example result: "PendingGroup_" followed by a new random GUID string.
            return string.Format(DATA_OBJECT_PREFIX + "{0}", newId);
        }
    }
}
