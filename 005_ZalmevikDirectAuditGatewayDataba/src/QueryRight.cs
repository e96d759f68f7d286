/*
 * Single-bit query rights; Read | Modify, for example, is 0x000A.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	[Flags]
	public enum QueryRight
	{
		ChangePermission 	= 0x0001,
		Read 				= 0x0002,
		Delete				= 0x0004,
		Modify				= 0x0008,
	}
}
