/*
 * Output row produced by a TargetEventType factory; it exposes that factory with its own type and
 * gives every row a fresh key.
 */
using System;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    public class TargetEventTypeOutput: Output
    {
        #region CTOR

        protected internal TargetEventTypeOutput(TargetEventType eventFactory, QueryRun.Output queryOutput)
            : base(eventFactory, queryOutput)
        {
        }

        #endregion

        #region TargetType Inner Property

        public TargetEventType OutputFactory
        {
            get
            {
                // The cast holds because the constructor only accepts a TargetEventType as the
                // factory.
                return ((TargetEventType)base.OutputFactory);
            }
        }
        #endregion

        #region Tools

        // TargetEventTypeOutput exists in all queries, so a random key is used
        protected override string InternalKey
        {
            // A new GUID is made on each read, so two reads of the same row differ and no two keys
            // are equal.
            get { return Guid.NewGuid().ToString(); }
        }

        #endregion
    }
}
