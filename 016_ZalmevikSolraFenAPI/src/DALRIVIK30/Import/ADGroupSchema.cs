/*
 * Names the Active Directory attributes read from group objects and builds the LDAP filter that
 * picks which groups to import, matching on category, class and two bits of groupType.
 */
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK30.Import
{
    /// <summary>
    /// This class represents the AD group object attributes
    /// </summary>
    internal class ADGroupSchema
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
            // All four terms must hold: objectCategory and objectClass both equal "group",
            // groupType has bit 2147483648 (bit 31) set, and groupType does not have bit 1 set.
            return SearchFilter.And(
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY, SCHEMA_CLASS_NAME),
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CLASS, SCHEMA_CLASS_NAME),
                SearchFilter.BitwiseAnd(ADOBJECT_ATTRIBUTE_GROUP_TYPE, "2147483648"),
                SearchFilter.Not(SearchFilter.BitwiseAnd(ADOBJECT_ATTRIBUTE_GROUP_TYPE, "1")));
        }
    }
}
