using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// A factory of event outputs; each row read is one event.
    /// </summary>
    public abstract class TargetEventType : OutputFactory
    {
        public override Output Parse(QueryRun.Output queryOutput)
        {
            return new TargetEventTypeOutput(this, queryOutput);
        }
    }
}
