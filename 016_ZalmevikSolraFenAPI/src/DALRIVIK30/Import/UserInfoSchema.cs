using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK30.Import
{
    /// <summary>
    /// This class represents the AD service connection point object representing a user's import data (also called a Logical User)
    /// </summary>
    internal class UserInfoSchema
    {
        public const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";

        /// <summary>
        /// The schema version is stored in displayName, so a record written under another version
        /// string is never matched by this schema's filter.
        /// </summary>
        public const string CURRENT_VERSION_STRING = "$CimsPendingUserVersion3";

        // Name of the attribute holding the schema version
        public const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";

        // Attribute holding the guid value, which differentiates objects stored in the container with the same name
        public const string ADOBJECT_ATTRIBUTE_ID = "objectGuid";

        /// <summary>
        /// The Unix data values are held in the keywords attribute, which is searched alongside
        /// displayName.
        /// </summary>
        public const string ADOBJECT_ATTRIBUTE_DATA = "keywords"; // This attribute is used to store our data values

        public const string ATTRIBUTE_LOAD_SOURCE = "src";
        public const string ATTRIBUTE_LOAD_TIMESTAMP = "ts";
        public const string ATTRIBUTE_UNIX_GECOS = "gecos";

        public const string ATTRIBUTE_STATUS_CANDIDATE = "candidate";
        public const string ATTRIBUTE_STATUS_CANDIDATE_ID = "candidateId";
        public const string ATTRIBUTE_STATUS_ID = "statusId";
        public const string ATTRIBUTE_STATUS_MESSAGE = "status";

        private const string DATA_OBJECT_PREFIX = "PendingUser_";

        /// <summary>
        /// Construct a new directory searcher based on this schema
        /// </summary>
        public static DirectorySearcherEx GetSearcher(Zone zone)
        {
            // OneLevel scope searches only the direct children of the zone's users container,
            // never deeper containers.
            var searcher = new DirectorySearcherEx(zone.GetUsersContainer());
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
            // NOTE: This returns all objects associated with this version of the schema
            return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING);
        }

        /// <summary>
        /// Construct a search filter corresponding to the specified id 
        /// </summary>
        public static ISearchFilter GetSearchFilter(string id)
        {
            // The Guid constructor throws FormatException when id is not a valid GUID string and
            // ArgumentNullException when it is null.
            Guid rhs = new Guid(id);
            // objectGuid is compared as raw bytes, so the GUID is converted with ToByteArray,
            // whose byte order differs from the order of the string form.
            ISearchFilter filterId = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_ID, rhs.ToByteArray());

            // The id match is combined with the version filter, so a record with this GUID but
            // another version string is not found.
            return SearchFilter.And(GetSearchFilter(), filterId);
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
                attributes.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);

                // Add on attributes that will differentiate instances of objects with the same name in a container
                attributes.Add(ADOBJECT_ATTRIBUTE_DATA);
                // objectGuid is loaded because records in one container can share a name, and only
                // the GUID tells them apart.
                attributes.Add(ADOBJECT_ATTRIBUTE_ID);
                attributes.Add(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);

                return attributes.ToArray();
            }
        }

        // Create a new name specific to this object
        internal static string GetNewName()
        {
            // Generate a random guid string
            string newId = Guid.NewGuid().ToString();
            // Example result: "PendingUser_" followed by a 36-character GUID such as
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
            return string.Format(DATA_OBJECT_PREFIX + "{0}", newId);
        }
    }
}
