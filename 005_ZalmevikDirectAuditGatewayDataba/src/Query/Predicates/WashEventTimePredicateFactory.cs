/*
 * Points date/time predicates at the SystemTime column of WashEvent. Clone creates a new factory
 * of this type and copies the base members onto it.
 */
using System;

using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    public class WashEventTimePredicateFactory : DateTimePredicateFactory
    {
        internal override Enum DbColumn { get => WashEvent.SystemTime; }

        public override object Clone()
        {
            WashEventTimePredicateFactory clone = new WashEventTimePredicateFactory();
            CloneBaseMembersTo(clone);
            return clone;
        }
    }
}
