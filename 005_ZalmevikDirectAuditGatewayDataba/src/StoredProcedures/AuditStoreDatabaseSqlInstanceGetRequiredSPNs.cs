/*
 * Asks an audit store database for rows through the SqlInstanceGetRequiredSPNs procedure and hands
 * the prepared command to the base class Execute. The database is named by server and database
 * strings rather than by a numeric id, and no extra connection parameters are passed. Output
 * declares the expected columns RequiredSPN, ServiceAccount and ServiceAccountSid through
 * ColumnMapping. Variables lists only the two inputs, and no output parameter is declared. The
 * class is marked Obsolete, and AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1 calls the same
 * target procedure with an extra connection parameters argument.
 */
using System;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>GatewayStoredProcedure AuditStoreDatabaseSqlInstanceGetRequiredSPNs</summary>
    [Obsolete()]
	public class AuditStoreDatabaseSqlInstanceGetRequiredSPNs : GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNs, AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Input, AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Output, AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Variables>
	{
		/// <summary>AuditStoreDatabaseSqlInstanceGetRequiredSPNs</summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion , string server , string database)
		{
			// The check precedes the try block, so its exceptions bypass RaiseError.
			GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNs,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Input,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Output,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Variables>.CheckVersion(clientVersion);
			try
			{
				// Passes null for the extra connection parameters. The V1 class supplies a caller
				// value in this same slot.
				string connString = GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNs,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Input,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Output,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Variables>.GetAuditStoreDatabaseConnectionString(server, database, null);
				using(SqlConnection conn = new SqlConnection(connString))
				{
					conn.Open();
					using (SqlCommand command = StoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNs, AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Input, AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Output, AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Variables>.CreateCommand(conn, "SqlInstanceGetRequiredSPNs", true))
					{
						// No parameters are added here, unlike the scalar procedures, so Execute
						// receives the command as CreateCommand built it.
						GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNs,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Input,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Output,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Variables>.Execute(command);
					}
				}
			}
			catch(SqlException e)
			{
				GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNs,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Input,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Output,AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Variables>.RaiseError(e);
			}
		}
		/// <summary>AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Input</summary>
		public struct Input
		{
			/// <summary>
			/// Positions count from server at 0, because clientVersion has no mapping. They match
			/// ServerName=0 and DatabaseName=1 in Variables.
			/// </summary>
			[InputMapping(0)]
			public string ServerName;
			[InputMapping(1)]
			public string DatabaseName;
			/// <summary>
			/// Constructor
			/// </summary>
			public Input( string server,  string database)
			{
				ServerName= server;
				DatabaseName= database;
			}
		}
		/// <summary>AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Output</summary>
		public struct Output
		{
			/// <summary>
			/// ColumnMapping takes no position, unlike InputMapping and OutputMapping. These fields
			/// name result columns rather than parameters.
			/// </summary>
			[ColumnMapping]
			public string RequiredSPN;
			[ColumnMapping]
			public string ServiceAccount;
			[ColumnMapping]
			public Byte[] ServiceAccountSid;
		}
		/// <summary>AuditStoreDatabaseSqlInstanceGetRequiredSPNs.Variables</summary>
		public enum Variables
		{
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			ServerName=0,
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			DatabaseName=1,
		}
	}
}
