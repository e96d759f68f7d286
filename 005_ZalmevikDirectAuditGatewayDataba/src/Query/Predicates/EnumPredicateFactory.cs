using System;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Factory for the enum predicate.
    /// </summary>
    [PredicateType(typeof(EnumPredicate))]
    public abstract class EnumPredicateFactory : PredicateFactory
    {
        /// <summary>
        /// Gets the target enum to be parsed.
        /// </summary>
        /// <value>The target enum type.</value>
        public abstract Type TargetEnum
        {
            // The enum type named here is what the keyword's text values are parsed against, so
            // its member names are the only words a user may type.
            get;
        }

        /// <summary>
        /// Gets the database value that will get returned for a NULL database column.
        /// </summary>
        /// <value> The database value that will get returned for a NULL database column.</value>
        public virtual object IfNullValue
        {
            // Null means a NULL database column is given no substitute value; subclasses override
            // this when NULL should read as a real enum member.
            get { return null; }
        }
    }
}
