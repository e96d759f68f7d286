using System;
using System.Collections.Generic;
using System.Text;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// A node of the condition tree an AQL statement parses into: a predicate, or NOT, AND or OR
    /// over child filters.
    /// </summary>
    public class Filter : ICloneable
    {
        public enum FilterOperator
        {
            Predicate,
            Not,
            And,
            Or,
        }

        private readonly List<Filter> m_children = new List<Filter>();

        /// <summary>
        /// For subclasses such as Predicate: the operator keeps its default,
        /// FilterOperator.Predicate, the enum's first member.
        /// </summary>
        protected Filter()
        {
        }

        public Filter(FilterOperator op, params Filter[] children)
        {
            Operator = op;
            m_children.AddRange(children);
        }

        public FilterOperator Operator { get; private set; }

        public IList<Filter> Children
        {
            get { return m_children; }
        }

        /// <summary>
        /// The SQL condition of this node; child conditions are parenthesised.
        /// </summary>
        public virtual string GetWhereClause()
        {
            return Combine(f => f.GetWhereClause());
        }

        /// <summary>
        /// As GetWhereClause, with times compared as bigint tick counts.
        /// </summary>
        public virtual string GetWhereClauseBigInt()
        {
            return Combine(f => f.GetWhereClauseBigInt());
        }

        public virtual string ToAql(bool fullName)
        {
            return Combine(f => f.ToAql(fullName));
        }

        private string Combine(Func<Filter, string> clause)
        {
            // A NOT node renders only its first child. With no children, indexing m_children[0]
            // throws ArgumentOutOfRangeException.
            if (Operator == FilterOperator.Not)
            {
                return string.Format("NOT ({0})", clause(m_children[0]));
            }
            StringBuilder builder = new StringBuilder();
            foreach (Filter child in m_children)
            {
                // A separator goes before every child but the first. And over a, b, c gives "(a)
                // AND (b) AND (c)"; no children gives an empty string.
                if (builder.Length > 0)
                {
                    builder.Append(Operator == FilterOperator.And ? " AND " : " OR ");
                }
                builder.AppendFormat("({0})", clause(child));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Children are cloned deeply. This builds a plain Filter, so every subclass has to
        /// override Clone to keep its own type.
        /// </summary>
        public virtual object Clone()
        {
            Filter clone = new Filter(Operator);
            foreach (Filter child in m_children)
            {
                clone.m_children.Add((Filter)child.Clone());
            }
            return clone;
        }

        /// <summary>
        /// Lists the predicates of the tree by their keyword, and the NOT nodes under "not".
        /// </summary>
        public static Dictionary<string, List<Filter>> GetNotFiltersAndPredicates(Filter filter)
        {
            Dictionary<string, List<Filter>> result = new Dictionary<string, List<Filter>>();
            Collect(filter, result);
            return result;
        }

        private static void Collect(Filter filter, Dictionary<string, List<Filter>> result)
        {
            if (filter == null)
            {
                return;
            }
            Predicate predicate = filter as Predicate;
            // Predicates are listed under their factory keyword and NOT nodes under "not". AND and
            // OR nodes are not listed, but their children are still visited.
            string key = predicate != null ? predicate.Factory.Keyword : (filter.Operator == FilterOperator.Not ? "not" : null);
            if (key != null)
            {
                if (!result.ContainsKey(key))
                {
                    result[key] = new List<Filter>();
                }
                result[key].Add(filter);
            }
            // Depth-first, parent before children, so each list keeps the order of the nodes in
            // the statement.
            foreach (Filter child in filter.m_children)
            {
                Collect(child, result);
            }
        }
    }
}
