/*
 * Property value kinds, numbered from String (0) through Enumeration (5).
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
	public enum PropertyType
	{
		String,
		Integer,
		Float,
		DateTime,
		Boolean,
		Enumeration,
	}
}
