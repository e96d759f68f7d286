using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// A condition that the column holds one of the named members of the factory's enum, for
    /// example <c>state = "Completed" , "Terminated"</c>.
    /// </summary>
    public class EnumPredicate : Predicate
    {
        private List<int> m_values = new List<int>();
        private bool m_isNegated;

        internal EnumPredicate(EnumPredicateFactory factory)
            : base(factory)
        {
        }

        public new EnumPredicateFactory Factory
        {
            get { return (EnumPredicateFactory)base.Factory; }
        }

        public IList<int> Values
        {
            get { return m_values; }
        }

        public bool IsNegated
        {
            get { return m_isNegated; }
            set { m_isNegated = value; }
        }

        public override void Populate(string aqlPredicate)
        {
            Match m = Regex.Match(aqlPredicate, AqlRules.AD_STRING_EQUAL_PATTERN);
            // Only the "=" and "!=" list forms are accepted. The contain-all form matches the
            // pattern but is rejected here too, and both failures throw AqlBadFormatException.
            if (!m.Success || m.Groups["string_contain_all_equal"].Success)
            {
                throw new AqlBadFormatException(new AqlBadFormatError(0, string.Format("invalid predicate '{0}'", aqlPredicate)));
            }
            m_isNegated = m.Groups["string_not_equal"].Success;
            // Cleared so that populating again replaces the values instead of adding to them.
            m_values.Clear();
            foreach (Capture c in m.Groups["string"].Captures)
            {
                m_values.Add(EnumExtension.Parse(Factory.TargetEnum, c.Value));
            }
        }

        public override string ToAql(bool fullName)
        {
            // With fullName the keyword is prefixed by the target keyword and a dot, and the
            // values come out as, for example, state != "Completed" , "Terminated".
            string keyword = (fullName ? Factory.TargetKeyword + "." : string.Empty) + Factory.Keyword;
            List<string> names = new List<string>();
            foreach (int value in m_values)
            {
                names.Add(string.Format("\"{0}\"", EnumExtension.GetName(Factory.TargetEnum, value)));
            }
            return string.Format("{0} {1} {2}", keyword, m_isNegated ? "!=" : "=", string.Join(" , ", names.ToArray()));
        }

        public override bool CanMerge(Predicate predicate)
        {
            EnumPredicate other = predicate as EnumPredicate;
            // Mergeable only with the same negation, the same count and each value found in the
            // other list; the order of the values does not matter.
            return other != null && other.m_isNegated == m_isNegated && other.m_values.Count == m_values.Count && m_values.TrueForAll(other.m_values.Contains);
        }

        /// <summary>
        /// <c>column IN (values)</c>; a NULL column counts as the factory's IfNullValue.
        /// </summary>
        public override string GetWhereClause()
        {
            if (Factory.DbColumn == null)
            {
                // Without a column the predicate matches no row, because "1=2" is always false.
                return "1=2";
            }
            List<string> values = m_values.ConvertAll(v => v.ToString());
            string clause = SqlHelper.Build(Factory.DbColumn, "IN (" + string.Join(", ", values.ToArray()) + ")");
            // Rows with a NULL column count as IfNullValue. With IfNullValue 0 and values 0 and 3,
            // the clause is "col IN (0, 3) OR col IS NULL".
            if (Factory.IfNullValue != null && m_values.Contains(Convert.ToInt32(Factory.IfNullValue)))
            {
                clause = string.Format("{0} OR {1}", clause, SqlHelper.Build(Factory.DbColumn, "IS NULL"));
            }
            // Negation wraps the whole clause, IS NULL included, so NULL rows are then excluded as
            // well.
            return m_isNegated ? string.Format("NOT ({0})", clause) : clause;
        }

        public override object Clone()
        {
            // The factory is cloned too, so nothing the clone changes reaches this predicate.
            EnumPredicate clone = new EnumPredicate((EnumPredicateFactory)Factory.Clone());
            clone.m_values = new List<int>(m_values);
            clone.m_isNegated = m_isNegated;
            return clone;
        }
    }
}
