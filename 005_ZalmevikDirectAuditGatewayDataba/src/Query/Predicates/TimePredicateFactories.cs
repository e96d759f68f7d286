using System;

using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Unix command time predicate factory
    /// </summary>
    [PredicateKeyword(
        "inputcommandtime",
        typeof(UnixAudit),
        "Unix Command Time",
        "inputcommandtime",
        ""
        )
    ]
    public class UnixCommandTimePredicateFactory : DateTimePredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            // Command time filters on the command table's time column, not the session table, so a
            // match depends on at least one recorded command falling in the range.
            get { return Tables.Command.Time; }
        }

        /// <summary>
        /// Creates an exact copy of this object. 
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            // Clone creates a fresh factory of the same concrete type and lets the base copy the
            // shared members, so every subclass must override Clone or it would copy as the wrong
            // type.
            UnixCommandTimePredicateFactory clone = new UnixCommandTimePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// Unix command time predicate factory with timezone coversion unsupported
    /// </summary>
    public class UnixCommandTimePredicateFactoryForReports : DateTimePredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            // This reports variant carries no keyword attribute, so it is never picked by keyword
            // parsing and must be created directly by the caller.
            get { return Tables.Command.Time; }
        }

        /// <summary>
        /// Creates an exact copy of this object. 
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            UnixCommandTimePredicateFactoryForReports clone = new UnixCommandTimePredicateFactoryForReports();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// Windows command time predicate factory
    /// </summary>
    [PredicateKeyword(
        "inputcommandtime",
        typeof(WindowsAudit),
        "Unix Command Time",
        "inputcommandtime",
        ""
        )
    ]
    public class WindowsCommandTimePredicateFactory : DateTimePredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>no column for windows command table</value>
        internal override Enum DbColumn
        {
            // Windows audits have no command time column; a null column makes the predicate fall
            // back to a clause that matches nothing rather than failing.
            get { return null; }
        }

        /// <summary>
        /// Creates an exact copy of this object. 
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            WindowsCommandTimePredicateFactory clone = new WindowsCommandTimePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// Both this and the Unix event time factory register the same keyword, one per audit target
    /// type, and both query the same event time column.
    /// </summary>
    [PredicateKeyword(
        "eventtime",
        typeof(WindowsAudit),
        "Session Time",
        "time",
        ""
        )
    ]
    internal class WindowsAuditEventTimePredicateFactory : DateTimePredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            // Event time comes from the audit trail event table, so it filters on recorded events
            // rather than on session rows.
            get { return Tables.AuditTrailEvent.EventTime; }
        }

        /// <summary>
        /// Creates an exact copy of this object. 
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            WindowsAuditEventTimePredicateFactory clone = new WindowsAuditEventTimePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    [PredicateKeyword(
        "eventtime",
        typeof(UnixAudit),
        "Session Time",
        "time",
        ""
        )
    ]
    internal class UnixAuditEventTimePredicateFactory : DateTimePredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            // Same column as the Windows event time factory; only the target type in the attribute
            // differs.
            get { return Tables.AuditTrailEvent.EventTime; }
        }

        /// <summary>
        /// Creates an exact copy of this object. 
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            UnixAuditEventTimePredicateFactory clone = new UnixAuditEventTimePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }
}
