/*
 * Points date/time predicates at the EventTime column of AuditTrailEvent. Clone creates a new
 * factory of this type and copies the base members onto it.
 */
using System;

using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    public class PrivilegeTimePredicateFactory : DateTimePredicateFactory
    {
        internal override Enum DbColumn { get => AuditTrailEvent.EventTime; }

        public override object Clone()
        {
            PrivilegeTimePredicateFactory clone = new PrivilegeTimePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }
}
