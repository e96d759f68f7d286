using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// A parsed AQL statement: predicates joined by AND, OR, NOT and parentheses, optionally
    /// followed by "group by" and a group keyword, for example
    /// <c>user = "bob" AND NOT (time is in_past 2 day OR state = "Completed")</c>.
    /// A predicate written with a target key ("shellui.command") holds only for sessions of that
    /// target type, and a keyword a target type lacks holds for none of its sessions; a target
    /// type for which the whole statement can hold takes part.
    /// </summary>
    public class AqlCommand
    {
        private static readonly Regex s_token = new Regex("\"\"[^\"]*\"\"|\"[^\"]*\"|\\(|\\)|!=|\\*=|=|,|(?:[^\\s()\"=,!*]|[!*](?!=))+");
        private static readonly Regex s_keyword = new Regex("^" + AqlRules.KEYWORD + "$");
        private static readonly Regex s_groupBy = new Regex(@"\s+group\s+by\s+(?<group>\w+)\s*$", RegexOptions.IgnoreCase);
        private static readonly Type[] s_targetTypes = { typeof(WindowsAudit), typeof(UnixAudit) };

        private readonly List<TargetType> m_targetTypes = new List<TargetType>();
        private List<string> m_tokens;
        private int m_position;

        private AqlCommand()
        {
        }

        public IList<TargetType> TargetTypes
        {
            get { return m_targetTypes; }
        }

        public static AqlCommand Parse(string aql, int auditStoreId, string auditStoreName, int auditStoreDatabaseId, int auditStoreDatabaseType)
        {
            return Parse(aql, auditStoreId, auditStoreName, auditStoreDatabaseId, auditStoreDatabaseType, false);
        }

        /// <summary>
        /// Parses the statement for the audit store database it runs on. With isAuditEvent the
        /// keywords read audit events ("user" is "eventuser" where a target has it).
        /// </summary>
        public static AqlCommand Parse(string aql, int auditStoreId, string auditStoreName, int auditStoreDatabaseId, int auditStoreDatabaseType, bool isAuditEvent)
        {
            AqlCommand command = new AqlCommand();
            string group = null;
            Match groupBy = s_groupBy.Match(" " + (aql ?? string.Empty));
            if (groupBy.Success)
            {
                group = groupBy.Groups["group"].Value.ToLowerInvariant();
                aql = (" " + aql).Substring(0, groupBy.Index);
            }
            command.m_tokens = new List<string>();
            foreach (Match token in s_token.Matches(aql ?? string.Empty))
            {
                command.m_tokens.Add(token.Value);
            }
            if (s_token.Replace(aql ?? string.Empty, string.Empty).Trim().Length > 0)
            {
                throw Error(0, string.Format("invalid characters in '{0}'", aql));
            }

            foreach (Type type in s_targetTypes)
            {
                TargetType target = (TargetType)Activator.CreateInstance(type);
                Dictionary<string, PredicateFactory> factories = PredicateFactory.GetFactories(type);
                command.m_position = 0;
                Filter filter = null;
                if (command.m_tokens.Count > 0)
                {
                    filter = command.ParseOr(target, factories, isAuditEvent);
                    if (command.m_position < command.m_tokens.Count)
                    {
                        throw Error(command.m_position, string.Format("unexpected '{0}'", command.m_tokens[command.m_position]));
                    }
                }
                if (filter == NotForTarget)
                {
                    continue;
                }
                filter = filter == AllForTarget ? null : filter;
                target.Filter = filter;
                target.EventFilter = isAuditEvent ? filter : null;
                target.AuditStoreId = auditStoreId;
                target.AuditStoreName = auditStoreName;
                target.AuditStoreDatabaseId = auditStoreDatabaseId;
                target.SearchAuditStoreDatabaseType = (AuditStoreDatabaseType)auditStoreDatabaseType;
                if (group != null)
                {
                    GroupFactory groupFactory = CreateGroupFactory(group);
                    target.GroupFactories.Add(groupFactory);
                    target.SelectedColumns = GetGroupColumns(groupFactory);
                }
                command.m_targetTypes.Add(target);
            }
            if (command.m_targetTypes.Count == 0)
            {
                throw Error(0, string.Format("no target type takes '{0}'", aql));
            }
            return command;
        }

        /// <summary>
        /// The columns of the result, the selected columns of every target type once each.
        /// </summary>
        public Enum[] GetOutputColumns()
        {
            List<Enum> columns = new List<Enum>();
            foreach (TargetType target in m_targetTypes)
            {
                foreach (Enum column in target.SelectedColumns)
                {
                    if (!columns.Contains(column))
                    {
                        columns.Add(column);
                    }
                }
            }
            return columns.ToArray();
        }

        /// <summary>
        /// Stands for a part of the statement that names another target type: no session of this
        /// target type matches it.
        /// </summary>
        private static readonly Filter NotForTarget = new Filter(Filter.FilterOperator.Or);

        /// <summary>
        /// Stands for the negation of such a part: every session of this target type matches it.
        /// </summary>
        private static readonly Filter AllForTarget = new Filter(Filter.FilterOperator.And);

        private static GroupFactory CreateGroupFactory(string group)
        {
            switch (group)
            {
                case Groups.Keywords.User:
                    return new GroupFactory(group, Session.UserName);
                case Groups.Keywords.Machine:
                    return new GroupFactory(group, Session.MachineName);
                case Groups.Keywords.Date:
                    return new GroupFactory(group, Session.StartTime);
                case Groups.Keywords.AuditStore:
                    return new GroupFactory(group, null);
            }
            throw Error(0, string.Format("invalid group '{0}'", group));
        }

        /// <summary>
        /// A group reads its column, then the statistics in the order the target types append
        /// them, then the session type they put back.
        /// </summary>
        private static Enum[] GetGroupColumns(GroupFactory group)
        {
            List<Enum> columns = new List<Enum> { group.GroupColumn ?? Session.AuditStoreId, GroupStatistic.TotalSessions };
            if (group.Keyword != Groups.Keywords.Machine)
            {
                columns.Add(GroupStatistic.TotalMachines);
            }
            columns.Add(group.Keyword == Groups.Keywords.User ? GroupStatistic.TotalLogonTime : GroupStatistic.TotalUsers);
            columns.Add(Session.SessionType);
            return columns.ToArray();
        }

        private static AqlBadFormatException Error(int position, string text)
        {
            return new AqlBadFormatException(new AqlBadFormatError(position, text));
        }

        private string Peek(int offset = 0)
        {
            return m_position + offset < m_tokens.Count ? m_tokens[m_position + offset] : null;
        }

        private static bool Is(string token, string word)
        {
            return string.Equals(token, word, StringComparison.OrdinalIgnoreCase);
        }

        private Filter ParseOr(TargetType target, Dictionary<string, PredicateFactory> factories, bool isAuditEvent)
        {
            List<Filter> children = new List<Filter> { ParseAnd(target, factories, isAuditEvent) };
            while (Is(Peek(), "OR"))
            {
                m_position++;
                children.Add(ParseAnd(target, factories, isAuditEvent));
            }
            return Combine(Filter.FilterOperator.Or, children);
        }

        private Filter ParseAnd(TargetType target, Dictionary<string, PredicateFactory> factories, bool isAuditEvent)
        {
            List<Filter> children = new List<Filter> { ParseNot(target, factories, isAuditEvent) };
            while (Is(Peek(), "AND"))
            {
                m_position++;
                children.Add(ParseNot(target, factories, isAuditEvent));
            }
            return Combine(Filter.FilterOperator.And, children);
        }

        private static Filter Combine(Filter.FilterOperator op, List<Filter> children)
        {
            // A part that matches nothing decides an AND and drops out of an OR; a part that
            // matches everything decides an OR and drops out of an AND.
            Filter decisive = op == Filter.FilterOperator.And ? NotForTarget : AllForTarget;
            if (children.Contains(decisive))
            {
                return decisive;
            }
            children.RemoveAll(child => child == NotForTarget || child == AllForTarget);
            if (children.Count == 0)
            {
                return op == Filter.FilterOperator.And ? AllForTarget : NotForTarget;
            }
            return children.Count == 1 ? children[0] : new Filter(op, children.ToArray());
        }

        private Filter ParseNot(TargetType target, Dictionary<string, PredicateFactory> factories, bool isAuditEvent)
        {
            if (Is(Peek(), "NOT"))
            {
                m_position++;
                Filter inner = ParseNot(target, factories, isAuditEvent);
                return inner == NotForTarget ? AllForTarget : inner == AllForTarget ? NotForTarget : new Filter(Filter.FilterOperator.Not, inner);
            }
            if (Peek() == "(")
            {
                m_position++;
                Filter inner = ParseOr(target, factories, isAuditEvent);
                if (Peek() != ")")
                {
                    throw Error(m_position, "missing ')'");
                }
                m_position++;
                return inner;
            }
            return ParsePredicate(target, factories, isAuditEvent);
        }

        /// <summary>
        /// True where a predicate begins: a keyword followed by an operator or "is".
        /// </summary>
        private bool IsPredicateStart(int offset)
        {
            string keyword = Peek(offset);
            string op = Peek(offset + 1);
            return keyword != null && s_keyword.IsMatch(keyword) && op != null && (op == "=" || op == "!=" || op == "*=" || Is(op, "is"));
        }

        private Filter ParsePredicate(TargetType target, Dictionary<string, PredicateFactory> factories, bool isAuditEvent)
        {
            int start = m_position;
            if (!IsPredicateStart(0))
            {
                throw Error(start, string.Format("predicate expected at '{0}'", Peek()));
            }
            Match keyword = s_keyword.Match(Peek());
            m_position += 2;
            while (Peek() != null && Peek() != ")" && Peek() != "(" &&
                   !((Is(Peek(), "AND") || Is(Peek(), "OR")) && (IsPredicateStart(1) || Is(Peek(1), "NOT") || Peek(1) == "(")))
            {
                m_position++;
            }
            string text = string.Join(" ", m_tokens.GetRange(start, m_position - start).ToArray());

            string targetKey = keyword.Groups["target"].Value;
            if (targetKey.Length > 0 && !Is(targetKey, target.Keyword))
            {
                return NotForTarget;
            }
            string name = keyword.Groups["keyword"].Value;
            PredicateFactory factory;
            if (!(isAuditEvent && factories.TryGetValue("event" + name, out factory)) && !factories.TryGetValue(name, out factory))
            {
                if (targetKey.Length > 0 || !KnownKeyword(name))
                {
                    throw Error(start, string.Format("unknown keyword '{0}'", keyword.Value));
                }
                return NotForTarget;
            }
            return factory.CreatePredicate(text);
        }

        private static bool KnownKeyword(string name)
        {
            foreach (Type type in s_targetTypes)
            {
                if (PredicateFactory.GetFactories(type).ContainsKey(name))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
