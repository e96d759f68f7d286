/*
 * Columns of the AuditParameter view; AuditEventID names BaseAuditTrailEvent.Id as its related
 * column, and Parameter and ParameterType are SmallInt.
 */
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[View("AuditParameter")]
	public enum AuditParameter
	{
		[Column(SqlDbType.BigInt, false, false, typeof(BaseAuditTrailEvent), (int)BaseAuditTrailEvent.Id)]
		AuditEventID,
		[Column(SqlDbType.SmallInt)] 
		Parameter,
		[Column(SqlDbType.SmallInt)]
		ParameterType,
		[Column(SqlDbType.NVarChar, 1024, true)]
		Description,
		[Column(SqlDbType.NVarChar, 511, true)]
		Name
	}
}
