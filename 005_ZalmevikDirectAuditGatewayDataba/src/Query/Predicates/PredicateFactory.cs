using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Knows one AQL keyword of one target type (from its PredicateKeyword attribute), the column
    /// the keyword reads, and the predicate class that parses it (from its PredicateType attribute).
    /// </summary>
    public abstract class PredicateFactory : ICloneable
    {
        internal abstract Enum DbColumn { get; }

        private PredicateKeywordAttribute KeywordAttribute
        {
            get { return (PredicateKeywordAttribute)Attribute.GetCustomAttribute(GetType(), typeof(PredicateKeywordAttribute)); }
        }

        public string Keyword
        {
            get { return KeywordAttribute == null ? null : KeywordAttribute.Keyword; }
        }

        /// <summary>
        /// The key of the target type the keyword belongs to, for example "wingui".
        /// </summary>
        public string TargetKeyword
        {
            get { return KeywordAttribute == null ? null : TargetKeyAttribute.Get(KeywordAttribute.TargetType).Keyword; }
        }

        public string Display
        {
            get { return KeywordAttribute == null ? null : KeywordAttribute.Display; }
        }

        /// <summary>
        /// Creates the predicate of this factory and lets it read its AQL text.
        /// </summary>
        public Predicate CreatePredicate(string aqlPredicate)
        {
            PredicateTypeAttribute type = (PredicateTypeAttribute)Attribute.GetCustomAttribute(GetType(), typeof(PredicateTypeAttribute), true);
            Predicate predicate = (Predicate)Activator.CreateInstance(type.PredicateType,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { this }, null);
            predicate.Populate(aqlPredicate);
            return predicate;
        }

        /// <summary>
        /// A fresh factory for each keyword of the target type, keyed by keyword.
        /// </summary>
        public static Dictionary<string, PredicateFactory> GetFactories(Type targetType)
        {
            Dictionary<string, PredicateFactory> factories = new Dictionary<string, PredicateFactory>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in typeof(PredicateFactory).Assembly.GetTypes())
            {
                PredicateKeywordAttribute attribute = (PredicateKeywordAttribute)Attribute.GetCustomAttribute(type, typeof(PredicateKeywordAttribute));
                // A factory of the Secondary namespace serves its keyword only where no primary one does.
                bool secondary = type.Namespace.EndsWith(".Secondary", StringComparison.Ordinal);
                if (attribute != null && attribute.TargetType == targetType && !type.IsAbstract &&
                    !(secondary && factories.ContainsKey(attribute.Keyword) && !factories[attribute.Keyword].GetType().Namespace.EndsWith(".Secondary", StringComparison.Ordinal)))
                {
                    factories[attribute.Keyword] = (PredicateFactory)Activator.CreateInstance(type, true);
                }
            }
            return factories;
        }

        public abstract object Clone();

        protected virtual void CloneBaseMembersTo(PredicateFactory clone)
        {
        }
    }
}
