/*
 * Holds the LDAP attribute names for directory user accounts and builds the filter that selects
 * them. GetSearchFilter joins two equality tests, on objectCategory and on objectClass, both
 * against the class name "user", so only objects that match both are returned. FindCandidate in
 * UserInfo ANDs this filter with its name tests, which keeps a name match from returning any
 * object that is not a user account.
 */
using System.Diagnostics.CodeAnalysis;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using System.DirectoryServices;

using Trace = Zalmevik.SolraFen.Util.Trace;
using Validation = Zalmevik.SolraFen.Util.Validation;

namespace Zalmevik.SolraFen.API.Import
{
    [SuppressMessage("Microsoft.Design", "CA1001", Justification="Not disposable")]
    internal class ADUserSchema
    {
        #region Const Value
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="user")]
        public const string SCHEMA_CLASS_NAME = "user";

        public const string ADOBJECT_ATTRIBUTE_OBJECT_CLASS = "objectClass";
        public const string ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY = "objectCategory";
        public const string ADOBJECT_ATTRIBUTE_NAME = "CN";
        public const string ADOBJECT_ATTRIBUTE_DISPLAY_NAME = "displayName";
        public const string ADOBJECT_ATTRIBUTE_ACCOUNT_NAME = "sAMAccountName";
        public const string ADOBJECT_ATTRIBUTE_UPN = "userPrincipalName";
        public const string ADOBJECT_ATTRIBUTE_DISTINGUISHED_NAME = "distinguishedName";

        /// <summary>
        /// Get searhc filter used to enum the user in AD
        /// </summary>
        public static ISearchFilter GetSearchFilter()
        {
            // Both tests must hold, so an object that matches only one of the two attributes is
            // left out.
            ISearchFilter objectCategoryFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CATEGORY,
                                                                            ADUserSchema.SCHEMA_CLASS_NAME);
            ISearchFilter objectClassFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_OBJECT_CLASS,
                                                                         ADUserSchema.SCHEMA_CLASS_NAME);            

            return SearchFilter.And(objectCategoryFilter, objectClassFilter);
        }
        #endregion        
    }
}
