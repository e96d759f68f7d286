/*
 * Names the Active Directory attributes read from user objects and builds the LDAP filter that
 * selects them by objectCategory and objectClass.
 */
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK30.Import
{
    /// <summary>
    /// This class represents the AD user object attributes
    /// </summary>
    internal class ADUserSchema
    {
        public const string SCHEMA_CLASS_NAME = "user";

        public const string ADOBJECT_ATTRIBUTE_OBJECT_CLASS = "objectClass";
        public const string ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY = "objectCategory";

        /// <summary>
        /// CN, sAMAccountName, userPrincipalName and distinguishedName are separate attributes, so
        /// each is read under its own name.
        /// </summary>
        public const string ADOBJECT_ATTRIBUTE_NAME = "CN";
        public const string ADOBJECT_ATTRIBUTE_DISPLAY_NAME = "displayName";
        public const string ADOBJECT_ATTRIBUTE_ACCOUNT_NAME = "sAMAccountName";
        public const string ADOBJECT_ATTRIBUTE_UPN = "userPrincipalName";
        public const string ADOBJECT_ATTRIBUTE_DISTINGUISHED_NAME = "distinguishedName";

        public static ISearchFilter GetSearchFilter()
        {
            // Both terms must equal "user"; unlike the group filter there is no further attribute
            // test.
            return SearchFilter.And(
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY, SCHEMA_CLASS_NAME),
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CLASS, SCHEMA_CLASS_NAME));
        }
    }
}
