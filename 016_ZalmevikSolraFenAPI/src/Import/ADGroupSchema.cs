/*
 * Builds the directory query that finds AD group objects. The class-name constant is matched
 * against both objectCategory and objectClass, and the groupType attribute is tested bit by bit.
 */
using System.DirectoryServices;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Import
{
    /// <summary>
    /// Constants used to access AD groups.
    /// </summary>
    class ADGroupSchema
    {
        public const string SCHEMA_CLASS_NAME = "group";

        // AD attributes and values
        public const string ADOBJECT_ATTRIBUTE_OBJECT_CLASS = "objectClass";
        public const string ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY = "objectCategory";
        public const string ADOBJECT_ATTRIBUTE_NAME = "CN";
        public const string ADOBJECT_ATTRIBUTE_ACCOUNT_NAME = "sAMAccountName";
        public const string ADOBJECT_ATTRIBUTE_DISTINGUISHED_NAME = "distinguishedName";
        public const string ADOBJECT_ATTRIBUTE_GROUP_TYPE = "groupType";

        /// <summary>
        /// The four clauses are ANDed, so a group qualifies only when its groupType has the
        /// 2147483648 (2^31) bit set and the 1 bit clear. For example, a groupType of 2147483650
        /// passes, while 2147483649 fails.
        /// </summary>
        public static ISearchFilter GetSearchFilter()
        {
            return SearchFilter.And(
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY, SCHEMA_CLASS_NAME),
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CLASS, SCHEMA_CLASS_NAME),
                SearchFilter.BitwiseAnd(ADOBJECT_ATTRIBUTE_GROUP_TYPE, "2147483648"),
                SearchFilter.Not(
                    SearchFilter.BitwiseAnd(
                        ADOBJECT_ATTRIBUTE_GROUP_TYPE,
                        "1")));
        }
    }
}
