/*
 * Session statuses take 0 to 5; byte-backed session types are Windows 1 and Unix 2.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum SessionStatus
	{
		None,
		ToBeReviewed,
		Reviewed,
		PendingForAction,
		KeepForever,
		ToBeDeleted,
	}

	public enum SessionType : byte
	{
		Unix = 2,
		Windows = 1,
	}
}
