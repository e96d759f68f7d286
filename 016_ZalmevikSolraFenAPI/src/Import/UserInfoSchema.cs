/*
 * Defines how pending user records are stored and found in AD. Each record is a
 * serviceConnectionPoint object in the zone's users container, marked by a fixed displayName
 * version string and holding its data in keywords. GetSearcher lists records one level below that
 * container and loads keywords, objectGuid and displayName. GetSearchFilter ANDs the shared
 * data-object filter with the version match, and its id overload narrows that further by
 * objectGuid bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Import
{
    internal class UserInfoSchema
    {
        #region Constant
        // Domain for Security group object type attribute values        
        public const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";
        
        // The version string of the attribute
        public const string CURRENT_VERSION_STRING = "$CimsPendingUserVersion4";

        // constant values for AD attributes        
        public const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
        public const string ADOBJECT_ATTRIBUTE_ID = "objectGuid";
        public const string ADOBJECT_ATTRIBUTE_DATA = "keywords";

        // constant values for custom attributes        
        public const string ATTRIBUTE_LOAD_SOURCE = "src";
        public const string ATTRIBUTE_LOAD_TIMESTAMP = "ts";

        public const string ATTRIBUTE_UNIX_NAME = "name";
        public const string ATTRIBUTE_UNIX_GECOS = "gecos";

        public const string ATTRIBUTE_STATUS_CANDIDATE = "candidate";
        public const string ATTRIBUTE_STATUS_CANDIDATE_ID = "candidateId";
        public const string ATTRIBUTE_STATUS_ID = "statusId";
        public const string ATTRIBUTE_STATUS_MESSAGE = "status";

        // Use prefix with GUID to make sure it's unique in AD
        private const string DATA_OBJECT_PREFIX = "PendingUser_";
        #endregion

        #region Public methods
        /// <summary>
        /// Get the directory searcher
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "The object begins dispose after call")]        
        public static DirectorySearcherEx GetSearcher(IZone zone)
        {
            // OneLevel scope returns only direct children of the users container.
            DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer())
            {
                SearchScope = SearchScope.OneLevel,
            };

            searcher.PropertiesToLoad.AddRange(RequiredAttributes);
            searcher.SearchFilter = UserInfoSchema.GetSearchFilter();
            return searcher;
        }

        /// <summary>
        /// Get the search filter
        /// </summary>
        public static ISearchFilter GetSearchFilter()
        {
            ISearchFilter schemaVersionFilter = SearchFilter.EqualityMatch( ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING);
            ISearchFilter filter = CimsDataObject.DATA_OBJECT_FILTER;

            return SearchFilter.And(filter, schemaVersionFilter);
        }

        /// <summary>
        /// Get the search filter
        /// </summary>
        public static ISearchFilter GetSearchFilter(string id)
        {
            // id must be a GUID string; new Guid throws FormatException otherwise.
            Guid guid = new Guid(id);
            ISearchFilter pendingUserIDFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_ID, guid.ToByteArray());            
            return SearchFilter.And(GetSearchFilter(), pendingUserIDFilter);
        }

        public static string[] RequiredAttributes
        {
            get
            {
                // A new array is built on every call, so a caller that changes it does not affect
                // other callers.
                List<string> requiredAttributes = new List<string>() { ADOBJECT_ATTRIBUTE_DATA, ADOBJECT_ATTRIBUTE_ID, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION};
                return requiredAttributes.ToArray();
            }
        }

        internal static string GetNewName()
        {
            string guid = Guid.NewGuid().ToString();
            // The prefix plus a new GUID gives each new object a name that differs from those of
            // the other pending objects.
            return DATA_OBJECT_PREFIX + guid;
        }
        
        #endregion
    }
}
