using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Names the predicate class a factory family creates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class PredicateTypeAttribute : Attribute
    {
        public PredicateTypeAttribute(Type predicateType)
        {
            PredicateType = predicateType;
        }

        public Type PredicateType { get; private set; }
    }
}
