/*
 * Defines the attribute names and LDAP search filters for importing users, groups and pending-user
 * data objects from Active Directory. The user and group filters require both objectCategory and
 * objectClass to equal the class name, and the group filter also tests groupType bits.
 * UserInfoSchema builds a one-level searcher under a zone's users container. That searcher loads
 * RequiredAttributes and matches data objects by schema version, optionally narrowed to one object
 * GUID. GetNewName supplies the name for a new pending-user object.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK20.Import
{
	/// <summary>
	/// The AD Schema of User object
	/// </summary>
	internal class ADUserSchema
	{
		// The object class name of Unix user in Active Directory.
		public const string SCHEMA_CLASS_NAME = "user";

		// property names.
		public const string ADOBJECT_ATTRIBUTE_OBJECT_CLASS = "objectClass";
		public const string ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY = "objectCategory";
		public const string ADOBJECT_ATTRIBUTE_NAME = "CN";
		public const string ADOBJECT_ATTRIBUTE_DISPLAY_NAME = "displayName";
		public const string ADOBJECT_ATTRIBUTE_ACCOUNT_NAME = "sAMAccountName";
		public const string ADOBJECT_ATTRIBUTE_UPN = "userPrincipalName";
		public const string ADOBJECT_ATTRIBUTE_DISTINGUISHED_NAME = "distinguishedName";

		public static ISearchFilter GetSearchFilter()
		{
			// Both clauses are ANDed, so an object whose objectClass is "user" but whose
			// objectCategory differs is not matched.
			return SearchFilter.And(
				SearchFilter.EqualityMatch(
				ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY,
				SCHEMA_CLASS_NAME),
				SearchFilter.EqualityMatch(
				ADOBJECT_ATTRIBUTE_OBJECT_CLASS,
				SCHEMA_CLASS_NAME));
		}
	}

	/// <summary>
	/// The AD Schema of Group object
	/// </summary>
	internal class ADGroupSchema
	{
		public const string SCHEMA_CLASS_NAME = "group";

		// property names.
		public const string ADOBJECT_ATTRIBUTE_OBJECT_CLASS = "objectClass";
		public const string ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY = "objectCategory";
		public const string ADOBJECT_ATTRIBUTE_NAME = "CN";
		public const string ADOBJECT_ATTRIBUTE_ACCOUNT_NAME = "sAMAccountName";
		public const string ADOBJECT_ATTRIBUTE_DISTINGUISHED_NAME = "distinguishedName";
		public const string ADOBJECT_ATTRIBUTE_GROUP_TYPE = "groupType";

		public static ISearchFilter GetSearchFilter()
		{
			// All four clauses are ANDed: a group matches only when groupType has bit 2147483648
			// set and bit 1 clear, besides the two class tests.
			return SearchFilter.And(
				SearchFilter.EqualityMatch(
				ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY,
				SCHEMA_CLASS_NAME),
				SearchFilter.EqualityMatch(
				ADOBJECT_ATTRIBUTE_OBJECT_CLASS,
				SCHEMA_CLASS_NAME),
				// ignore Local group
				SearchFilter.BitwiseAnd(ADOBJECT_ATTRIBUTE_GROUP_TYPE, "2147483648"),
				SearchFilter.Not(SearchFilter.BitwiseAnd(ADOBJECT_ATTRIBUTE_GROUP_TYPE, "1"))
				);
		}
	}

	/// <summary>
	/// The AD Schema of Pending Users.
	/// </summary>
	internal class UserInfoSchema
	{
		// Current version
		public const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";
		/// <summary>
		/// This value is kept in displayName (ADOBJECT_ATTRIBUTE_SCHEMA_VERSION), and
		/// GetSearchFilter matches it exactly, so objects written under another version string are
		/// not found.
		/// </summary>
		public const string CURRENT_VERSION_STRING = "$CimsPendingUserVersion2";

		// The AD schema attribute names shared by all versions
		// Schema version
		public const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
		// The GUID for this object.
		public const string ADOBJECT_ATTRIBUTE_ID = "objectGuid";
		// Encoded data
		public const string ADOBJECT_ATTRIBUTE_DATA = "keywords";

		// Known user properties to be stored in this object.
		public const string ATTRIBUTE_LOAD_SOURCE = "src";
		public const string ATTRIBUTE_LOAD_TIMESTAMP = "ts";
		public const string ATTRIBUTE_UNIX_NAME = "name";
		public const string ATTRIBUTE_UNIX_GECOS = "gecos";
		public const string ATTRIBUTE_STATUS_CANDIDATE = "candidate";

		public const string ATTRIBUTE_STATUS_CANDIDATE_ID = "candidateId";
		public const string ATTRIBUTE_STATUS_ID = "statusId";
		public const string ATTRIBUTE_STATUS_MESSAGE = "status";

		private const string DATA_OBJECT_PREFIX = "PendingUser_";

		public static DirectorySearcherEx GetSearcher(IZone zone)
		{
			DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer());
			// OneLevel returns only direct children of the users container; objects nested deeper
			// are skipped.
			searcher.SearchScope = SearchScope.OneLevel;
			// Uses the same list that RequiredAttributes builds, so each result carries the
			// encoded data, GUID and version.
			searcher.PropertiesToLoad.AddRange(RequiredAttributes);
			searcher.SearchFilter = GetSearchFilter();
			return searcher;
		}

		public static ISearchFilter GetSearchFilter()
		{
			ISearchFilter objectSubType = CimsDataObject.DATA_OBJECT_FILTER;
			ISearchFilter objectSchemaVersion =
				SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING);
			return SearchFilter.And(
				objectSubType,
				objectSchemaVersion);
		}

		public static ISearchFilter GetSearchFilter(string id)
		{
			// new Guid throws on a null or malformed id before any filter is built; the GUID is
			// matched as bytes because that is the form passed to EqualityMatch.
			System.Guid objectId = new System.Guid(id);
			ISearchFilter objectGuid =
				SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_ID, objectId.ToByteArray());
			// Reuses the version filter, so a GUID match on an object of another schema version
			// still yields nothing.
			return SearchFilter.And(GetSearchFilter(), objectGuid);
		}

		public static string[] RequiredAttributes
		{
			get
			{
				// A new array is built on each get: the data-object attributes come first, then
				// keywords, objectGuid and displayName, with no duplicate removal.
				List<string> attributes = new List<string>();
				attributes.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
				attributes.Add(ADOBJECT_ATTRIBUTE_DATA);
				attributes.Add(ADOBJECT_ATTRIBUTE_ID);
				attributes.Add(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
				return attributes.ToArray();
			}
		}

		internal static string GetNewName()
		{
			// Example: the prefix "PendingUser_" plus a 36-character GUID string gives a
			// 48-character name that differs on every call.
			string objectId = System.Guid.NewGuid().ToString();
			return DATA_OBJECT_PREFIX + objectId;
		}
	}
}
