/*
 * Four single-bit audit trail rights; Read | Replay, for example, is 5.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	[Flags]
	public enum AuditTrailRight
	{
		Read				= 0x0001,
		UpdateStatus		= 0x0002,
		Replay				= 0x0004,
		Delete				= 0x0008,
	}
}
