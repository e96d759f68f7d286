/*
 * Internal enum naming the AgentConnectedStatus table's two columns: AgentSid as VarBinary at
 * ordinal 0 and AgentConnected as Bit at 1.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
	[Table("AgentConnectedStatus", true)]
	internal enum AgentConnectedStatus
	{
		[Column(SqlDbType.VarBinary)]
		AgentSid,
		[Column(SqlDbType.Bit)]
		AgentConnected,
	}
}
