using System;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// Groups the sessions of a target type by one column ("group by user"); each row read is one
    /// group with its statistics.
    /// </summary>
    public class GroupFactory : OutputFactory
    {
        public GroupFactory(string keyword, Enum groupColumn)
        {
            Keyword = keyword;
            GroupColumn = groupColumn;
        }

        /// <summary>
        /// One of Groups.Keywords.
        /// </summary>
        public string Keyword { get; private set; }

        /// <summary>
        /// The column grouped by; null for the audit store, which a query covers whole.
        /// </summary>
        public Enum GroupColumn { get; private set; }

        public override Output Parse(QueryRun.Output queryOutput)
        {
            return new Output(this, queryOutput);
        }

        public override object Clone()
        {
            GroupFactory clone = new GroupFactory(Keyword, GroupColumn);
            CloneBaseMembersTo(clone);
            return clone;
        }
    }
}
