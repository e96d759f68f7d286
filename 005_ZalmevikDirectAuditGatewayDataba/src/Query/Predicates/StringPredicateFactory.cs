using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Factory for the string predicate.
    /// </summary>
    [PredicateType(typeof(StringPredicate))]
    public abstract class StringPredicateFactory : PredicateFactory
    {
        /// <summary>
        /// Flag to indicate exact search only
        /// </summary>
        private bool m_isExactMatchOnly;

        /// <summary>
        /// Gets a value indicating whether this instance is full text search.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is full text search; otherwise, <c>false</c>.
        /// </value>
        public abstract bool IsFullTextSearch { get; }

        #region Subquery support (for WindowsAudit and UnixAudit table join)

        /// <summary>
        /// Gets a value indicating whether [build sub query].
        /// </summary>
        /// <value><c>true</c> if [build sub query]; otherwise, <c>false</c>.</value>
        internal virtual bool BuildSubQuery
        {
            // When true, each clause is wrapped in an EXISTS subquery against the column's own
            // table and joined on the two key columns below.
            get { return false; }
        }

        /// <summary>
        /// Gets the sub query key db column.
        /// </summary>
        /// <value>The sub query key db column.</value>
        internal virtual System.Enum SubQueryKeyDbColumn
        {
            // Key column inside the subquery table; it is used only when BuildSubQuery is true and
            // must then be non-null.
            get { return null; }
        }

        /// <summary>
        /// Column of the outer query that the subquery key is compared with; it must be set
        /// whenever BuildSubQuery is true.
        /// </summary>
        internal virtual System.Enum SubQueryExternalKeyDbColumn
        {
            get { return null; }
        }
        #endregion Subquery support

        /// <summary>
        /// Gets a value indicating whether a keyword string in this Predicate should use the Contains
        /// function in the SQL query.
        /// </summary>
        /// <value>True if the Contains function should be used</value>
        public virtual bool IsKeywordContains { get { return false; } }

        /// <summary>
        /// Gets this object is a predicate that only allows exact match
        /// </summary>
        public virtual bool IsExactMatchOnly
        {
            // Subclasses that override this getter ignore the backing field, so the protected
            // setter has no effect for them.
            get { return m_isExactMatchOnly; }
            protected set { m_isExactMatchOnly = value; }
        }

        /// <summary>
        /// Determines whether [is ignorable predicate].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is ignorable predicate]; otherwise, <c>false</c>.
        /// </returns>
        internal virtual bool IsIngorablePredicate()
        {
            // A true result makes the predicate emit "1=1", which matches every row whatever value
            // the user typed.
            return false;
        }
    }

    #region User Profile Session
    /// <summary>
    /// windows user predicate factory
    /// </summary>
    [PredicateKeyword(
        "user",
        typeof(WindowsAudit),
        "User",
        "user",
        ""
        )
    ]
    public class WindowsUserPredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Gets the DB column.
        /// </summary>
        /// <value>The DB column.</value>
        internal override System.Enum DbColumn
        {
            // User filtering compares the session user name directly, with exact match or a
            // trailing-wildcard prefix.
            get { return Tables.Session.UserName; }
        }

        /// <summary>
        /// Gets a value indicating whether [is full text search].
        /// </summary>
        /// <value><c>true</c> if [is full text search]; otherwise, <c>false</c>.</value>
        public override bool IsFullTextSearch
        {
            get { return false; }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override object Clone()
        {
            WindowsUserPredicateFactory clone = new WindowsUserPredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// unix user group predicate factory
    /// </summary>
    [PredicateKeyword(
        "group",
        typeof(UnixAudit),
        "Group",
        "group",
        ""
        )
    ]
    public class UnixSecurityGroupPredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Gets the DB column.
        /// </summary>
        /// <value>The DB column.</value>
        internal override System.Enum DbColumn
        {
            // Group filtering is ignorable, so its target column is never used for SQL.
            get { return Tables.Groups.GroupName; }
        }

        /// <summary>
        /// Gets a value indicating whether [is full text search].
        /// </summary>
        /// <value><c>true</c> if [is full text search]; otherwise, <c>false</c>.</value>
        public override bool IsFullTextSearch
        {
            get { return false; }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override object Clone()
        {
            UnixSecurityGroupPredicateFactory clone = new UnixSecurityGroupPredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }

        /// <summary>
        /// Gets this object is a predicate that only allows exact match
        /// </summary>
        public override bool IsExactMatchOnly
        {
            // Overriding the getter pins exact match on for groups no matter what the base field
            // holds.
            get { return true; }
        }

        /// <summary>
        /// Determines whether [is ignorable predicate].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is ignorable predicate]; otherwise, <c>false</c>.
        /// </returns>
        internal override bool IsIngorablePredicate()
        {
            // Returning true turns any group filter into "1=1", so it never narrows the result.
            return true;
        }
    }

    /// <summary>
    /// windows user group predicate factory
    /// </summary>
    [PredicateKeyword(
        "group",
        typeof(WindowsAudit),
        "Group",
        "group",
        ""
        )
    ]
    public class WindowsSecurityGroupPredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Gets the DB column.
        /// </summary>
        /// <value>The DB column.</value>
        internal override System.Enum DbColumn
        {
            // As on Unix, this column is never reached because the predicate is ignorable.
            get { return Tables.Groups.GroupName; }
        }

         /// <summary>
        /// Gets a value indicating whether [is full text search].
        /// </summary>
        /// <value><c>true</c> if [is full text search]; otherwise, <c>false</c>.</value>
        public override bool IsFullTextSearch
        {
            get { return false; }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override object Clone()
        {
            WindowsSecurityGroupPredicateFactory clone = new WindowsSecurityGroupPredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }

        /// <summary>
        /// Gets this object is a predicate that only allows exact match
        /// </summary>
        public override bool IsExactMatchOnly
        {
            // Pinned to exact match in the same way as the Unix group factory.
            get { return true; }
        }

        /// <summary>
        /// Determines whether [is ignorable predicate].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is ignorable predicate]; otherwise, <c>false</c>.
        /// </returns>
        internal override bool IsIngorablePredicate()
        {
            // Windows group filters also always match everything.
            return true;
        }
    }

    /// <summary>
    /// Unix user predicate factory
    /// </summary>
    [PredicateKeyword(
        "user",
        typeof(UnixAudit),
        "User",
        "user",
        ""
        )
    ]
    internal class UnixUserPredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Gets the DB column.
        /// </summary>
        /// <value>The DB column.</value>
        internal override System.Enum DbColumn
        {
            // Same column and matching rules as the Windows user factory.
            get { return Tables.Session.UserName; }
        }

        /// <summary>
        /// Gets a value indicating whether [is full text search].
        /// </summary>
        /// <value><c>true</c> if [is full text search]; otherwise, <c>false</c>.</value>
        public override bool IsFullTextSearch
        {
            get { return false; }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override object Clone()
        {
            UnixUserPredicateFactory clone = new UnixUserPredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// windows machine predicate factory
    /// </summary>
    [PredicateKeyword(
        "machine",
        typeof(WindowsAudit),
        "Machine",
        "machine",
        ""
        )
    ]
    public class WindowsMachinePredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Gets the DB column.
        /// </summary>
        /// <value>The DB column.</value>
        internal override System.Enum DbColumn
        {
            // Machine filtering uses exact match, or a prefix LIKE when any value ends with '*'.
            get { return Tables.Session.MachineName; }
        }

        /// <summary>
        /// Gets a value indicating whether [is full text search].
        /// </summary>
        /// <value><c>true</c> if [is full text search]; otherwise, <c>false</c>.</value>
        public override bool IsFullTextSearch
        {
            get { return false; }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override object Clone()
        {
            WindowsMachinePredicateFactory clone = new WindowsMachinePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// Unix machine predicate factory
    /// </summary>
    [PredicateKeyword(
        "machine",
        typeof(UnixAudit),
        "Machine",
        "machine",
        ""
        )
    ]
    internal class UnixMachinePredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Gets the DB column.
        /// </summary>
        /// <value>The DB column.</value>
        internal override System.Enum DbColumn
        {
            // Same column and matching rules as the Windows machine factory.
            get { return Tables.Session.MachineName; }
        }

        /// <summary>
        /// Gets a value indicating whether [is full text search].
        /// </summary>
        /// <value><c>true</c> if [is full text search]; otherwise, <c>false</c>.</value>
        public override bool IsFullTextSearch
        {
            get { return false; }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The cloned object.</returns>
        public override object Clone()
        {
            UnixMachinePredicateFactory clone = new UnixMachinePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }
    #endregion
}
