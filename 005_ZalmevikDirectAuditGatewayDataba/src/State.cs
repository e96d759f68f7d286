/*
 * States with Unknown at -1, so default(State), which is 0, reads as InProgress rather than
 * Unknown.
 */
using System.Data.Sql;

using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;

using Zalmevik.DirectAudit.GatewayDatabase.Query;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum State
	{
		Unknown = -1,
		InProgress = 0,
		Terminated = 1,
		Disconnected = 2,
		Completed = 3,
	}
}
