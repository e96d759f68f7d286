/*
 * Lowercase grouping keywords held as const strings, which C# copies into each caller at compile
 * time.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Groups
{
	public static class Keywords
	{
		public const String Machine = "machine";
		public const String Date = "date";
		public const String User = "user";
		public const String AuditStore = "auditstore";
        public const String Group = "group";
    }
}
