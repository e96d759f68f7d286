using System;

using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates.Secondary
{
    #region Secondary Predicate Factory

    /// <summary>
    /// Unix command predicate factory
    /// </summary>
    [PredicateKeyword(
        "command",
        typeof(UnixAudit),
        "Unix Outputs and Commands",
        "command",
        "For Example:\r\nType a search phrase (dacontrol --enable) to search for sessions where the string \"dacontrol --enable\" was returned as output.\nTo search multiple phrases, enter each one on separate line.\n\r\n"
        )
    ]
    internal class UnixCommandFullTextPredicateFactory : StringPredicateFactory
    {
        #region Public Properties

        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            // The column can be changed per instance through SetDbColumn; it defaults to the
            // command text column.
            get { return this.m_dbColumn; }
        }

        /// <summary>
        /// Gets a value indicating whether [build sub query].
        /// </summary>
        /// <value><c>true</c> if [build sub query]; otherwise, <c>false</c>.</value>
        internal override bool BuildSubQuery
        {
            // Commands sit in their own table with many rows per session, so each clause becomes
            // an EXISTS subquery joined on session id.
            get { return true; }
        }

        /// <summary>
        /// Gets the sub query external key db column.
        /// </summary>
        /// <value>The sub query external key db column.</value>
        internal override Enum SubQueryExternalKeyDbColumn
        {
            // Outer side of the join: the session id of the session row under test.
            get { return Tables.Session.SessionId; }
        }

        /// <summary>
        /// Gets the sub query key db column.
        /// </summary>
        /// <value>The sub query key db column.</value>
        internal override Enum SubQueryKeyDbColumn
        {
            // Inner side of the join: the session id stored on each command row.
            get { return Tables.Command.SessionId; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is full text search.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is full text search; otherwise, <c>false</c>.
        /// </value>
        public override bool IsFullTextSearch
        {
            // Full text makes Populate choose FullTextContains and the any-of or all-of logic, so
            // the column needs a full-text index for CONTAINS.
            get { return true; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override object Clone()
        {
            // Clone copies the column here, so a clone keeps the column set through SetDbColumn.
            UnixCommandFullTextPredicateFactory clone = new UnixCommandFullTextPredicateFactory();
            CloneBaseMembersTo(clone);
            clone.m_dbColumn = this.m_dbColumn;
            return clone;
        }

        /// <summary>
        /// Used by caller to set the target dbColumn name
        /// </summary>
        /// <param name="dbColumn">The target database column name to search</param>
        public void SetDbColumn(Enum dbColumn)
        {
            // Changing the column also changes the subquery table, since that table comes from the
            // enum type of the column.
            this.m_dbColumn = dbColumn;
        }

        #endregion
        /// <summary>
        /// default db column
        /// </summary>
        private Enum m_dbColumn = Tables.Command.Command;
    }
    #endregion
}
