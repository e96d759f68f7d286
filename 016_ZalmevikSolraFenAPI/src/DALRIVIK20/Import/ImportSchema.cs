using System;
using System.Collections;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Import;
using Zalmevik.SolraFen.Util;

namespace Zalmevik.SolraFen.API.DALRIVIK20.Import
{
	//
	// Importing information is stored in AD's serviceConnectionPoint
	// objects.  For each imported group, there is a serviceConnectionPoint
	// object in AD; the DN for the object is stored in the resulting
	// imported group object.
	//
	// In some ways these serviceConnectionPoints act like data objects.
	// They are managed by the Pending*Info classes.  Generally, that means
	// they are created by a DirectorySearcherEx obtained from the
	// GetSearcher() method.  Then each owned object is retrieved
	// using the Retrieve() method.  Each of the supported properties is
	// then loaded from the record attributes.
	//
	class GroupInfoSchema
	{
		public const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";

		/// <summary>
		/// Records whose version attribute holds any other value are excluded by the current
		/// version filter.
		/// </summary>
		public const string CURRENT_VERSION_STRING = "$CimsPendingGroupVersion2";

		// Attributes used to identity a schema object
		public const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";

		// Attributes used to identity a data object
		public const string ADOBJECT_ATTRIBUTE_ID = "objectGuid";
		public const string ADOBJECT_ATTRIBUTE_DATA = "keywords";

		// Attributes
		public const string ATTRIBUTE_LOAD_SOURCE = "src";
		public const string ATTRIBUTE_LOAD_TIMESTAMP = "ts";
		public const string ATTRIBUTE_UNIX_NAME = "name";
		public const string ATTRIBUTE_MEMBERS = "member";
		public const string ATTRIBUTE_STATUS_CANDIDATE = "candidate";
		public const string ATTRIBUTE_STATUS_ID = "statusId";
		public const string ATTRIBUTE_STATUS_MESSAGE = "status";

		// The prefix for data object names.  A new name will concatenate
		// this prefix onto a random GUID.
		private const string DATA_OBJECT_PREFIX = "PendingGroup_";

		// Create a pre-configured DirectorySearcherEx
		public static DirectorySearcherEx GetSearcher(IZone zone)
		{
			var searcher = new DirectorySearcherEx(zone.GetGroupsContainer());
			// OneLevel limits results to direct children of the zone's groups container.
			searcher.SearchScope = SearchScope.OneLevel;
			// Only these attributes are fetched, so any attribute read from a result must be
			// listed in RequiredAttributes.
			searcher.PropertiesToLoad.AddRange(RequiredAttributes);

			// only show groups, which need to be imported
			searcher.SearchFilter = GetSearchFilter();
			return searcher;
		}

		// Get the filter for search for current version data objects 
		// (data object with current version schema) or pre-3.x data 
		// objects (linux group)
		public static ISearchFilter GetSearchFilter()
		{
			//
			// This should find all group data objects, including pre-Cims 3.0
			//
			ISearchFilter currentVersionsFilter = SearchFilter.And(
				CimsDataObject.DATA_OBJECT_FILTER,
				SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING));
			// Pre-3.0 records carry no version string, so they are told apart by a data attribute
			// that starts with the members attribute name.
			ISearchFilter linuxGroupFilter = SearchFilter.And(
				GroupUnixProfile.GetSearchFilter(),
				SearchFilter.StartsWith(ADOBJECT_ATTRIBUTE_DATA, ATTRIBUTE_MEMBERS));
			return SearchFilter.Or(currentVersionsFilter, linuxGroupFilter);
		}

		// Create the search filter for the specified object ID
		public static ISearchFilter GetSearchFilter(string id)
		{
			ISearchFilter idFilter;
			try
			{
				// Convert string guid to binary guid for search
				Guid guid = new Guid(id);
				// objectGuid is stored as binary, so the match uses the GUID's byte form rather
				// than its text.
				ISearchFilter objectGuidFilter = SearchFilter.EqualityMatch(
					ADOBJECT_ATTRIBUTE_ID,
					guid.ToByteArray());
				ISearchFilter currentVersionsFilter = SearchFilter.And(
					CimsDataObject.DATA_OBJECT_FILTER,
					SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING));
				// Unlike the collection filter, the id lookup does not require the members prefix,
				// so any group Unix profile with this GUID matches.
				ISearchFilter linuxGroupFilter = GroupUnixProfile.GetSearchFilter();
				idFilter = SearchFilter.And(
					SearchFilter.Or(currentVersionsFilter, linuxGroupFilter),
					objectGuidFilter);
			}
			// If we weren't given a valid GUID we could still be given a DN if
			// we're looking at imports that haven't been committed yet. When we 
			// look at pending commits, we can also see pending groups which have 
			// not yet been committed.
			catch(FormatException e)
			{
				Trace.Information("Search pending imported group by DN: " + id, e);
				// The DN match applies no version or data object filter, so any object at that DN
				// is returned.
				idFilter = SearchFilter.EqualityMatch("DistinguishedName", id);
			}
			return idFilter;
		}

		// The attributes that should be read initially for each record
		public static string[] RequiredAttributes
		{
			get
			{
				// A new array is built on every read, so callers may change the returned array
				// without affecting later searches.
				List<string> attributes = new List<string>();
				attributes.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
				attributes.Add(ADOBJECT_ATTRIBUTE_DATA);
				attributes.Add(ADOBJECT_ATTRIBUTE_ID);
				attributes.Add(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
				return attributes.ToArray();
			}
		}

		// Create an unused data object name, use GUID to avoid name collision
		internal static string GetNewName()
		{
			// The default GUID format gives 36 characters, so names are always the 13 character
			// prefix plus 36, or 49 in all.
			string guidStr = Guid.NewGuid().ToString();
			return DATA_OBJECT_PREFIX + guidStr;
		}
	}

	/// <summary>
	/// Collection of all pending imported users
	/// </summary>
	[ComVisible(true)]
	[CLSCompliant(false)]
	[ClassInterface(ClassInterfaceType.None)]
	public class UserInfos : ObjectCollection<IUserInfo>, IUserInfosImportXml, IUserInfos
	{
		private readonly Cims m_cims;
		private readonly Zone m_zone;

		internal UserInfos(Cims cims, Zone zone)
		{
			m_cims = cims;
			m_zone = zone;
		}

		// Create a DirectorySearcher that will find all the specified objects
		protected override DirectorySearcherEx GetSearcher()
		{
			return UserInfoSchema.GetSearcher(m_zone);
		}

		// Create the search filter for the specified object ID
		protected override ISearchFilter GetSearchFilter(string id)
		{
			return UserInfoSchema.GetSearchFilter(id);
		}

		// Return a userInfo Object from a search result
		protected override IUserInfo RetrieveInstance(SearchResult result)
		{
			return UserInfo.Retrieve(m_cims, m_zone, result);
		}

		protected override IUserInfo RetrieveInstance(XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
		{
			return UserInfo.Retrieve(m_cims, m_zone, xmlNode, isStorePendingXml, storePendingXmlPath);
		}

		IEnumerator IUserInfos.GetEnumerator()
		{
			// The COM interface enumerator forwards to the non-generic IEnumerable implementation,
			// so both yield the same sequence.
			return ((IEnumerable)this).GetEnumerator();
		}
	}
}
