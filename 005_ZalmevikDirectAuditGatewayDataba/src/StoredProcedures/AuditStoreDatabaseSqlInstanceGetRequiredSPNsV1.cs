/*
 * Calls SqlInstanceGetRequiredSPNs on an audit store database identified by server and database
 * names. It also forwards a caller-supplied string of extra connection parameters into the
 * connection string lookup. Apart from that argument it follows the obsolete class step for step:
 * version check, connection string, open connection, create command, then Execute on the base
 * class. Result rows are described by the ColumnMapping fields of Output, and Variables holds only
 * the three inputs, at positions 0 to 2.
 */
using System;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>GatewayStoredProcedure AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1</summary>
	public class AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1 : GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1, AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Input, AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Output, AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Variables>
	{
		/// <summary>AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1</summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion , string server , string database ,
            string additionalConnectionParameters)
		{
			// This is checked before any connection work and outside the try, so its failures skip
			// RaiseError.
			GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Input,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Output,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Variables>.CheckVersion(clientVersion);
			try
			{
				// additionalConnectionParameters is passed through as given, null included, to the
				// same three-argument overload that the obsolete class calls with null.
				string connString = GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Input,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Output,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Variables>.GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);
				using(SqlConnection conn = new SqlConnection(connString))
				{
					conn.Open();
					// The target name has no V1 suffix. Both classes call the same procedure and
					// differ only in how the connection string is built.
					using (SqlCommand command = StoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1, AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Input, AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Output, AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Variables>.CreateCommand(conn, "SqlInstanceGetRequiredSPNs", true))
					{
						// Execute gets the command with no parameters added here, so none of the
						// inputs reach SqlInstanceGetRequiredSPNs as parameters in this code.
						GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Input,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Output,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Variables>.Execute(command);
					}
				}
			}
			catch(SqlException e)
			{
				GatewayStoredProcedure<AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Input,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Output,AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Variables>.RaiseError(e);
			}
		}
		/// <summary>AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Input</summary>
		public struct Input
		{
			[InputMapping(0)]
			public string ServerName;
			[InputMapping(1)]
			public string DatabaseName;
			/// <summary>
			/// Position 2 matches AdditionalConnectionParameters=2 in Variables and the fourth
			/// argument of StoredProcedure, since clientVersion has no mapping.
			/// </summary>
			[InputMapping(2)]
			public string AdditionalConnectionParameters;
			/// <summary>
			/// Constructor
			/// </summary>
			public Input( string server,  string database,  string additionalConnectionParameters)
			{
				ServerName= server;
				DatabaseName= database;
				AdditionalConnectionParameters= additionalConnectionParameters;
			}
		}
		/// <summary>AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Output</summary>
		public struct Output
		{
			/// <summary>
			/// The three ColumnMapping fields are identical to those of the obsolete class, so both
			/// return rows of the same shape.
			/// </summary>
			[ColumnMapping]
			public string RequiredSPN;
			[ColumnMapping]
			public string ServiceAccount;
			[ColumnMapping]
			public Byte[] ServiceAccountSid;
		}
		/// <summary>AuditStoreDatabaseSqlInstanceGetRequiredSPNsV1.Variables</summary>
		public enum Variables
		{
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			ServerName=0,
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			DatabaseName=1,
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			AdditionalConnectionParameters=2,
		}
	}
}
