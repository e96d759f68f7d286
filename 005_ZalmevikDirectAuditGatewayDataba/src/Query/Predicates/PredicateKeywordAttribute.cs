using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Names the AQL keyword a factory serves, the target type it serves it for, and its texts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PredicateKeywordAttribute : Attribute
    {
        public PredicateKeywordAttribute(string keyword, Type targetType, string display, string criteriaDisplay, string description)
        {
            Keyword = keyword;
            TargetType = targetType;
            Display = display;
            CriteriaDisplay = criteriaDisplay;
            Description = description;
        }

        public string Keyword { get; private set; }

        public Type TargetType { get; private set; }

        public string Display { get; private set; }

        public string CriteriaDisplay { get; private set; }

        public string Description { get; private set; }
    }
}
