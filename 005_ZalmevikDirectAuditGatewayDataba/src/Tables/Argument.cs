/*
 * The members name the Argument view's columns; the Column attribute on SessionId also names
 * Session.SessionId as its related column.
 */
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[View("Argument")]
	public enum Argument
	{
		[Column(SqlDbType.BigInt, false, true)]
		Id,
		[Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), (int)Session.SessionId)]
		SessionId,
		[Column(SqlDbType.NVarChar, 128, false)]
		Arg,
		[Column(SqlDbType.Int, false)]
		Sequence,
	}
}
