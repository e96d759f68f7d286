/*
 * The members name the Alert table's columns, and their attributes give the SQL types. The primary
 * constraint receives (int)Alert.Id, which is 0, so members are referenced by ordinal.
 */
using System;
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[Table("Alert")]
	[PrimaryConstraint(new[] { (int)Alert.Id })]
	public enum Alert
	{
		[Column(SqlDbType.Int, false, true)]
		Id,

		[Column(SqlDbType.NVarChar, 128)]
		Name,
		[Column(SqlDbType.NVarChar, -1)]
		Query,
		[Column(SqlDbType.NVarChar, -1)]
		Template,
		[Column(SqlDbType.TinyInt)]
		Type,

		[Column(SqlDbType.NVarChar, 255)]
		CreatedBy,
		[Column(SqlDbType.DateTime)]
		CreatedOn,

		[Column(SqlDbType.Bit, false)]
		Enabled,
		[Column(SqlDbType.Int, false)]
		EventID,
	}
}
