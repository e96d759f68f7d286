using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Text;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Stores and parses the predicate string.
    /// </summary>
    public class StringPredicate : Predicate
    {
        // The field for the Type property.
        private StringPredicate.FilterType m_filterType;

        // The field for the IsNegated property.
        private StringPredicate.SearchType m_isNegated;

        // The field for the Target property.
        private List<string> m_target;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringPredicate"/> class.
        /// </summary>
        /// <param name="factory">The matching Factory instance that parsed the command text.</param>
        internal StringPredicate(StringPredicateFactory factory )
            : base(factory)
        {
            // Starts with an empty target list; with no targets, GetWhereClause builds an empty
            // clause.
            m_target = new List<string>();
        }

        /// <summary>
        /// Creates the specified string predicate instance.
        /// </summary>
        /// <param name="factory">The factory.</param>
        /// <param name="type">The Filter Type.</param>
        /// <param name="targetString">The string target in textual format.</param>
        /// <returns>The StringPredicate instance.</returns>
        public static StringPredicate Create(StringPredicateFactory factory, StringPredicate.FilterType type, string targetString)
        {
            // Wraps the single value in a list so both overloads share one construction path.
            List<string> targets = new List<string>();
            targets.Add(targetString);

            return StringPredicate.Create(factory, type, targets);
        }

        /// <summary>
        /// Builds a predicate straight from values, skipping Populate, so the negation stays
        /// ContainsAnyOf, the default enum value.
        /// </summary>
        public static StringPredicate Create(StringPredicateFactory factory, StringPredicate.FilterType type, IEnumerable<string> targetStrings)
        {
            StringPredicate predicate = new StringPredicate(factory);
            predicate.m_filterType = type;
            predicate.m_target.AddRange(targetStrings);

            return predicate;
        }

        /// <summary>
        /// Get first sql
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static string GetFirstSQLString(string input)
        {
            // Keeps only the text before the first ';'; for example "a;b" gives "a" and input
            // without ';' comes back unchanged.
            if (input.IndexOf(';') == -1)
            {
                return input;
            }
            else
            {
                return input.Substring(0, input.IndexOf(';'));
            }
        }
        /// <summary>
        /// Escape string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static string EscapeLikeString(string input)
        {
            // Doubles single quotes and brackets LIKE wildcards so they match literally; for
            // example "50%_x" becomes "50[%][_]x".
            return input.Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }

        internal static string EscapeContainsString(string input)
        {
            // Doubles single quotes for SQL and double quotes for the CONTAINS search string.
            input = input.Replace("'", "''").Replace("\"", "\"\"");
            if (input.Contains(" "))
            {
                string[] stringList = input.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Spaces become an AND between quoted terms; callers add the outer quotes, so "a
                // b" ends up as "a" AND "b".
                input = string.Join("\" AND \"", stringList);
            }

            return input;
        }

        internal static string EscapeNormalString(string input)
        {
            // Only quotes are doubled; this is right for '=' comparisons, where '%' and '_' have
            // no special meaning.
            return input.Replace("'", "''");
        }
        #region Public Properties

        /// <summary>
        /// An accessor for the indexer object used to build this instance of the predicate for type safety.
        /// </summary>
        public StringPredicateFactory Factory
        {
            get { return (StringPredicateFactory)base.Factory; }
        }

        /// <summary>
        /// Gets the SQL-like filter type in this predicate.
        /// </summary>
        public StringPredicate.FilterType Type
        {
            get { return m_filterType; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this predicate search for items that match the target
        /// or for those that do not match the target.
        /// </summary>
        public StringPredicate.SearchType IsNegated
        {
            get { return m_isNegated; }
            set { m_isNegated = value; }
        }

        /// <summary>
        /// Gets the value that specifies what value must be in the index key to fullfil the search criteria.
        /// </summary>
        public IList<string> TargetStrings
        {
            get { return m_target; }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Parses the AQL predicate text into the targets, filter type and search type of this predicate.
        /// </summary>
        /// <param name="aqlPredicate">The AQL predicate text.</param>
        public override void Populate(string aqlPredicate)
        {
            bool match = false;

            // The named group "string" may capture several values, and each capture becomes one
            // target.
            Match m = Regex.Match(aqlPredicate, AqlRules.AD_STRING_EQUAL_PATTERN);

            if (m.Success)
            {
                match = true;
                List<string> list = new List<string>();

                CaptureCollection values = m.Groups["string"].Captures;
                foreach (Capture c in values)
                {
                    // A value with a space that appeared wrapped in doubled quotes in the raw text
                    // is kept as a quoted phrase, and the full-text clause then uses exact or
                    // prefix matching instead of CONTAINS.
                    bool isContainsPhrase = c.Value.Contains(" ") && aqlPredicate.Contains(string.Format("\"\"{0}\"\"", c.Value));
                    string stringValue = c.Value;
                    if (isContainsPhrase)
                    {
                        stringValue = string.Format("\"{0}\"", stringValue);
                    }
                    list.Add(stringValue);
                }
                m_target = list;

                if (Factory.IsFullTextSearch)
                {
                    m_filterType = FilterType.FullTextContains;
                }
                else if (Factory.IsKeywordContains)
                {
                    m_filterType = FilterType.KeywordContains;
                }
                else
                {
                    bool isStartsWith = false;
                    foreach (string str in m_target)
                    {
                        // A single value ending in '*' makes the whole predicate StartsWith;
                        // values without it still match exactly in that mode.
                        if (str.EndsWith("*"))
                        {
                            isStartsWith = true;
                            break;
                        }
                    }

                    if (isStartsWith)
                    {
                        m_filterType = FilterType.StartsWith;
                    }
                    else
                    {
                        m_filterType = FilterType.ExactMatch;
                    }
                }
            }

            // This check runs even when the pattern failed, so it must come before the throw only
            // because Groups on a failed match are all unsuccessful.
            if (m.Groups["string_not_equal"].Success)
            {
                m_isNegated = SearchType.DoesNotContains;
            }
            else if (Factory.IsFullTextSearch && m.Groups["string_contain_all_equal"].Success)
            {
                m_isNegated = StringPredicate.SearchType.ContainsAllOf;
            }
            else if (Factory.IsFullTextSearch)  //for string like "string1 string2" means "OR" search
            {
                bool isContainsOnly = true;
                // The raw text is split on spaces; a standalone token "AND" switches full-text
                // matching to all-of, otherwise any-of.
                List<string> wordList = new List<string>(aqlPredicate.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
                
                if (wordList.Contains("AND"))
                {
                    isContainsOnly = false;
                }

                if (!isContainsOnly)
                {
                    m_isNegated = SearchType.ContainsAllOf;
                }
                else
                {
                    m_isNegated = SearchType.ContainsAnyOf;
                }

            }


            // The throw is left to the end, so a failed match has already run the negation checks
            // before the error is raised.
            if (!match)
            {
                string text = string.Format("invalid predicate '{0}'", aqlPredicate);
                throw new AqlBadFormatException(new AqlBadFormatError(0, text));
            }
        }

        /// <summary>
        /// Builds the AQL query language for this predicate.
        /// </summary>
        /// <param name="fullName">if set to <c>true</c> use the full name of table reference.</param>
        /// <returns>AQL text for this instance of the predicate.</returns>
        public override string ToAql(bool fullName)
        {
            // Declare the initial variables.
            string result = null;
            // With fullName the keyword is prefixed by the target keyword and a dot, for example
            // "unixaudit.user" instead of "user".
            string targetKeyword = ((fullName) ? Factory.TargetKeyword + "." : string.Empty) + Factory.Keyword;

            int len = m_target.Count;
            string[] target = new string[len];

            // Declare the building variables.
            for (int i = 0; i < len; i++)
            {
                // Every target is quoted again, so a phrase already holding quotes from Populate
                // gains a second pair.
                target[i] = string.Format("\"{0}\"", m_target[i]);
            }

            // Depending on the filter type, build the SQL statement.
            switch (m_filterType)
            {
                case (FilterType.ExactMatch):
                case (FilterType.StartsWith):
                case (FilterType.KeywordContains):
                case (FilterType.FullTextContains):
                    // "!=" means negated and "*=" means all-of; anything else, including any-of,
                    // prints as "=".
                    string command = (m_isNegated == SearchType.DoesNotContains) ? "!=" : (m_isNegated == SearchType.ContainsAllOf) ? "*=" : "=";

                    result = string.Format(
                        "{0} {1} {2}",
                        targetKeyword,
                        command,
                        string.Join(" , ", target)
                        );
                    break;
            }

            return result;
        }

        /// <summary>
        /// Builds the AQL query language for this predicate.
        /// </summary>
        /// <param name="fullName">if set to <c>true</c> build a display string that can be parsed by the AQL parser.</param>
        /// <returns>An AQL predicate string without the target keyword</returns>
        public override string ToAqlDisplayString(bool fullName)
        {
            return ToAql(fullName);
        }

        /// <summary>
        /// Returns a value indicating whether this predicate can be combined with the supplied predicate into 
        /// a single predicate object.
        /// </summary>
        /// <param name="predicate">The predicate to be compare against.</param>
        /// <returns>True if the specified predicate can be merged with this predicate.</returns>
        public override bool CanMerge(Predicate predicate)
        {
            bool isMergeable = false;

            if (predicate is StringPredicate)
            {
                StringPredicate temp = (StringPredicate)predicate;

                // Predicates merge only when filter type and negation agree and the target sets
                // match.
                if (m_filterType == temp.m_filterType &&
                    m_isNegated == temp.m_isNegated)
                {
                    // The counts are compared first, so with duplicates, for example [a,a,b]
                    // against [a,b,b], the sets still count as equal.
                    bool same = (m_target.Count == temp.m_target.Count);

                    // For two target sets to be the same, the second must contain all of the items in the first.
                    if (same)
                    {
                        foreach (string value in temp.m_target)
                        {
                            if (!m_target.Contains(value))
                            {
                                same = false;
                                break;
                            }
                        }
                    }

                    isMergeable = same;
                }
            }

            return isMergeable;
        }

        /// <summary>
        /// Gets an sql clause that queries a table for the result set that matches this predicate's comparison method and target string.
        /// </summary>
        /// <value> where SQLText condition clause that represents this predicate object.</value>
        public override string GetWhereClause()
        {
            string templateClause = null;
            List<string> clauseList = new List<string>();

            // Ignorable predicates skip column lookup entirely, so they still produce "1=1" when
            // the column is null.
            if (Factory.IsIngorablePredicate())
            {
                // This case happens on the ignored predicate such as "network" and "group". 
                // Return true because all the information share the same gateway database.
                clauseList.Add("1=1");
            }
            else
            {
                if (Factory.DbColumn != null)
                {
                    switch (this.m_filterType)
                    {
                        case FilterType.ExactMatch:
                            foreach (string str in m_target)
                            {
                                templateClause = SqlHelper.Build(
                                        this.Factory.DbColumn,
                                        "=",
                                        "N'" + EscapeNormalString(str) + "'"
                                        );
                                clauseList.Add(templateClause);
                            }
                            break;
                        case FilterType.StartsWith:
                            foreach (string str in m_target)
                            {
                                if (str.EndsWith("*"))
                                {
                                    templateClause = SqlHelper.Build(
                                        this.Factory.DbColumn,
                                        "LIKE",
                                        "N'" + EscapeLikeString(str.Substring(0, str.Length - 1)) + "%'"
                                        );
                                }
                                else
                                {
                                    templateClause = SqlHelper.Build(
                                        this.Factory.DbColumn,
                                        "=",
                                        "N'" + EscapeNormalString(str) + "'"
                                        );
                                }
                                clauseList.Add(templateClause);
                            }
                            break;
                        case FilterType.KeywordContains:
                            foreach (string str in m_target)
                            {
                                templateClause = SqlHelper.Build(
                                        this.Factory.DbColumn,
                                        "LIKE",
                                        "N'%" + EscapeLikeString(str) + "%'"
                                        );
                                clauseList.Add(templateClause);
                            }
                            break;
                        case FilterType.FullTextContains:
                            foreach (string temp in m_target)
                            {
                                if (temp.Contains(" ")) //for multi-keyword string
                                {
                                    // A value in quotes is a phrase and uses LIKE or '=' instead
                                    // of full-text CONTAINS.
                                    if (temp.StartsWith("\"") && temp.EndsWith("\"")) //check if the format "string a*"
                                    {
                                        string str = temp.Substring(1, temp.Length - 2);

                                        if (str.EndsWith("*"))
                                        {
                                            templateClause = SqlHelper.Build(
                                                this.Factory.DbColumn,
                                                "LIKE",
                                                "N'" + EscapeLikeString(str.Substring(0, str.Length - 1)) + "%'");
                                            clauseList.Add(templateClause);
                                        }
                                        else
                                        {
                                            templateClause = SqlHelper.Build(
                                                this.Factory.DbColumn,
                                                "=",
                                                "N'" + EscapeNormalString(str) + "'");
                                            clauseList.Add(templateClause);
                                        }
                                    }
                                    else if (this.IsNegated == SearchType.ContainsAllOf && temp.EndsWith("*"))  //contains phrase and end with "*"                         
                                    {
                                        templateClause = SqlHelper.Build(
                                                    "CONTAINS(", 
                                                    this.Factory.DbColumn, 
                                                    ", N'\"" + EscapeContainsString(temp.Substring(0, temp.Length - 1)) + "\"')");
                                        clauseList.Add(templateClause);
                                    }
                                    else //contains phrase and has not end with "*"                        
                                    {
                                        templateClause = SqlHelper.Build(
                                                    "CONTAINS(",
                                                    this.Factory.DbColumn,
                                                    ", N'\"" + EscapeContainsString(temp) + "\"')");
                                        clauseList.Add(templateClause);
                                    }
                                }
                                else if (this.IsNegated == SearchType.ContainsAllOf && temp.EndsWith("*")) //for a string end with "*"                                      
                                {
                                    templateClause = SqlHelper.Build(
                                                "CONTAINS(",
                                                this.Factory.DbColumn,
                                                ", N'\"" + EscapeContainsString(temp.Substring(0, temp.Length - 1)) + "\"')"
                                                );
                                    clauseList.Add(templateClause);
                                }
                                else //normal string
                                {
                                    templateClause = SqlHelper.Build(
                                                "CONTAINS(",
                                                this.Factory.DbColumn,
                                                ", N'\"" + EscapeContainsString(temp) + "\"')");
                                    clauseList.Add(templateClause);
                                }
                            } // end the foreach of m_target
                            break;
                    }

                }
                else
                {
                    // A null column, as with Windows command time, yields "1=2", so the predicate
                    // matches nothing.
                    clauseList.Add("1=2");
                }
            }


            // The wrapping uses the enum type of the column as the subquery table name, so the
            // column enum's type name must match a table.
            if (Factory.BuildSubQuery)
            {
                for (int i = 0; i < clauseList.Count; i++)
                {
                    // Each value gets its own EXISTS, so with all-of the values may match in
                    // different rows of the same session.
                    clauseList[i] = SqlHelper.Build(
                        "EXISTS(SELECT 1 FROM",
                        this.Factory.DbColumn.GetType(),
                        "WITH (NOLOCK) WHERE",
                        this.Factory.SubQueryKeyDbColumn,
                        "=",
                        this.Factory.SubQueryExternalKeyDbColumn,
                        "AND",
                        clauseList[i],
                        ")"
                    );
                }
            }

            StringBuilder builder = new StringBuilder();
            if (clauseList.Count == 1)
            {
                builder.Append(clauseList[0]);
            }
            else if (clauseList.Count > 1)
            {
                int count = clauseList.Count;

                // Join them with an AND or an OR.
                for (int i = 0; i < count; i++)
                {
                    // All-of joins clauses with AND; any-of and negated join with OR, so a negated
                    // list means "none of these".
                    if (IsNegated == SearchType.ContainsAllOf)
                    {
                        builder.AppendFormat(((i == 0) ? "({0})" : " AND ({0})"), clauseList[i]);
                    }
                    else
                    {
                        builder.AppendFormat(((i == 0) ? "({0})" : " OR ({0})"), clauseList[i]);
                    }
                }
            }

            string clause = builder.ToString();

            //Build last template

            if (m_isNegated == SearchType.DoesNotContains)
            {
                // An empty clause, from having no targets, is left empty rather than becoming "NOT
                // ()".
                if (!string.IsNullOrEmpty(clause))
                {
                    clause = string.Format("NOT ({0})", clause);
                }
            }

            return clause;
        }

        /// <summary>
        /// Creates an exact copy of this object. 
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            // The factory is cloned as well, so a clone never shares a column setting that
            // SetDbColumn changes later.
            StringPredicateFactory cloneFactory = (StringPredicateFactory)this.Factory.Clone();
            StringPredicate clone = new StringPredicate(cloneFactory);
            this.CloneBaseMembersTo(clone);

            return clone;
        }

        /// <summary>
        /// Clones the base members to.
        /// </summary>
        /// <param name="predicateClone">The predicate clone.</param>
        protected virtual void CloneBaseMembersTo(Predicate predicateClone)
        {
            // Clone basic stuff in the base class.
            base.CloneBaseMembersTo(predicateClone);

            // Cast the new predicate object.
            StringPredicate clone = (StringPredicate)predicateClone;

            // Clone the members of this class.
            clone.m_filterType = this.m_filterType;
            clone.m_isNegated = this.m_isNegated;
            // The target list is shared by reference, not copied, so changes through TargetStrings
            // on one predicate show in its clone.
            clone.m_target = this.m_target;
        }
        #endregion

        #region Enums
        /// <summary>
        /// String search type
        /// </summary>
        public enum SearchType : int
        {
            /// <summary>
            /// Containing any of the string
            /// </summary>
            ContainsAnyOf,

            /// <summary>
            /// Containing none of the string
            /// </summary>
            DoesNotContains,
    
            /// <summary>
            /// Containing all of the string
            /// </summary>
            ContainsAllOf,        
        }

        /// <summary>
        /// Comparison type
        /// </summary>
        public enum FilterType : int
        {
            /// <summary>
            /// The comparison test is an exact match.
            /// </summary>
            ExactMatch,

            /// <summary>
            /// The comparison test that a given index key starts with the specified match value.
            /// </summary>
            StartsWith,

            /// <summary>
            /// Matches the value anywhere in the column through LIKE '%value%'.
            /// </summary>
            KeywordContains,

            /// <summary>
            /// The comparison test is an full text match.
            /// </summary>
            FullTextContains
        }
        #endregion
    }
}
