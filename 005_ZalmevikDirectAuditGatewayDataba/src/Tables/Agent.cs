using System;
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
    /// <summary>
    /// Database view for the "Agent" database table. Defines the available columns
	/// in the "Agent" view, and the view name.
    /// </summary>
    [View("Agent")]
	public enum Agent
	{
		/// <summary>
		/// SID columns use VarBinary of length 85, the same as TrusteeSid in the role tables.
		/// </summary>
		[Column(SqlDbType.VarBinary, 85)]
		AgentSid,
		[Column(SqlDbType.VarBinary, 85)]
		CollectorSid,
		[Column(SqlDbType.NVarChar, 255)]
		AuditMachineName,
		[Column(SqlDbType.NVarChar, 30)]
		IPAddress,
		[Column(SqlDbType.Int)]
		UpdateInterval,
		[Column(SqlDbType.DateTime)]
		StartupTime,
		[Column(SqlDbType.DateTime)]
		LastUpdateTime,
		/// <summary>
		/// SqlDbType.Timestamp is SQL Server rowversion, which the server changes on every update
		/// of the row.
		/// </summary>
		[Column(SqlDbType.Timestamp)]
		RowVersion,

		[Column(SqlDbType.NVarChar, 255, true)]
		AgentVersion,
	}
}
