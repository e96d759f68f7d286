/*
 * Points date/time predicates at the Session StartTime column and carries a PredicateKeyword
 * attribute naming time, WindowsAudit and Session Time. Clone creates a new factory of this type
 * and copies base members.
 */
using System;

using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    [PredicateKeyword("time",
             typeof(WindowsAudit),
             "Session Time",
             "time",
             "")]
    class WindowsStartTimePredicateFactory : DateTimePredicateFactory
    {
        internal override Enum DbColumn { get => Session.StartTime; }

        public override object Clone()
        {
            WindowsStartTimePredicateFactory clone = new WindowsStartTimePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }
}
