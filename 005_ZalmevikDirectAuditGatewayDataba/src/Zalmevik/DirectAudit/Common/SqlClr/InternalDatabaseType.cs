/*
 * Three database kinds numbered 0 to 2, in the same order as DatabaseType.
 */
namespace Zalmevik.DirectAudit.Common.SqlClr
{
	public enum InternalDatabaseType
	{
		Management,
		Audit,
		Reporting
	}
}
