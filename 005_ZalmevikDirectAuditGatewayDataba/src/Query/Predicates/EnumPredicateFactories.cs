using System;
using System.Resources;

using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Windows session state predicate factory
    /// </summary>
    [PredicateKeyword(
        "state",
        typeof(WindowsAudit),
        "State",
        "state",
        ""
        )
    ]
    internal class WindowsStatePredicateFactory : EnumPredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            // State and review use the same enum predicate, but state reads the session table
            // while review reads the status table.
            get { return Tables.Session.State; }
        }

        /// <summary>
        /// Gets the target enum to be parsed.
        /// </summary>
        /// <value>The target enum type.</value>
        public override Type TargetEnum
        {
            // Both the Windows and Unix state factories parse against the same State enum, so the
            // accepted words are identical for both platforms.
            get { return typeof(GatewayDatabase.State); }
        }

        /// <summary>
        /// Creates an exact copy of this object.
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            WindowsStatePredicateFactory clone = new WindowsStatePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// Unix session state predicate factory
    /// </summary>
    [PredicateKeyword(
        "state",
        typeof(UnixAudit),
        "State",
        "state",
        ""
        )
    ]
    internal class UnixStatePredicateFactory : EnumPredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            get { return Tables.Session.State; }
        }

        /// <summary>
        /// Gets the target enum to be parsed.
        /// </summary>
        /// <value>The target enum type.</value>
        public override Type TargetEnum
        {
            get { return typeof(GatewayDatabase.State); }
        }

        /// <summary>
        /// Creates an exact copy of this object.
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            UnixStatePredicateFactory clone = new UnixStatePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// Windows session review predicate factory
    /// </summary>
    [PredicateKeyword(
        "review",
        typeof(WindowsAudit),
        "Review Status",
        "review",
        ""
        )
    ]
    internal class WindowsReviewPredicateFactory : EnumPredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            // Review status lives in a separate status table, so a session with no status row
            // gives NULL here.
            get { return Tables.Status.State; }
        }

        /// <summary>
        /// Gets the target enum to be parsed.
        /// </summary>
        /// <value>The target enum type.</value>
        public override Type TargetEnum
        {
            get { return typeof(GatewayDatabase.SessionStatus); }
        }

        /// <summary>
        /// Gets the database value that will get returned for a NULL database column.
        /// </summary>
        /// <value> The database value that will get returned for a NULL database column.</value>
        public override object IfNullValue
        {
            // A session with no status row is treated as SessionStatus.None, so filtering on None
            // also matches unreviewed sessions.
            get { return SessionStatus.None; }
        }

        /// <summary>
        /// Creates an exact copy of this object.
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            WindowsReviewPredicateFactory clone = new WindowsReviewPredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }

    /// <summary>
    /// Unix session review predicate factory
    /// </summary>
    [PredicateKeyword(
        "review",
        typeof(UnixAudit),
        "Review Status",
        "review",
        ""
        )
    ]
    internal class UnixReviewPredicateFactory : EnumPredicateFactory
    {
        /// <summary>
        /// Gets the name of the query table and column that this predicate queries.
        /// </summary>
        /// <value>The db column.</value>
        internal override Enum DbColumn
        {
            get { return Tables.Status.State; }
        }

        /// <summary>
        /// Gets the target enum to be parsed.
        /// </summary>
        /// <value>The target enum type.</value>
        public override Type TargetEnum
        {
            get { return typeof(GatewayDatabase.SessionStatus); }
        }

        /// <summary>
        /// Gets the database value that will get returned for a NULL database column.
        /// </summary>
        /// <value> The database value that will get returned for a NULL database column.</value>
        public override object IfNullValue
        {
            // Same NULL rule as the Windows review factory, so both platforms treat a missing
            // status as None.
            get { return SessionStatus.None; }
        }

        /// <summary>
        /// Creates an exact copy of this object.
        /// </summary>
        /// <returns>A object of the copy.</returns>
        public override object Clone()
        {
            UnixReviewPredicateFactory clone = new UnixReviewPredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }
}
