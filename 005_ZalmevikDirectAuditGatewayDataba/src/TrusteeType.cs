/*
 * Trustee kinds with explicit values: User 0 and Group 1.
 */
using System.Data.Sql;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum TrusteeType
	{
		User = 0,
		Group = 1,
	}
}
