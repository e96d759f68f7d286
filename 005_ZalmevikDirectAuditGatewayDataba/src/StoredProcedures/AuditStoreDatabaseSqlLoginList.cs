/*
 * Lists logins for one audit store database chosen by databaseId. It resolves that database's
 * connection string, creates a command for its SqlLoginList procedure, and hands the command to
 * the base class Execute. Output describes each returned row by a single ColumnMapping field,
 * Login, and Variables holds only the DatabaseId input. The version check runs before the try, and
 * only SqlException from connecting or executing is passed to RaiseError.
 */
using System;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>GatewayStoredProcedure AuditStoreDatabaseSqlLoginList</summary>
	public class AuditStoreDatabaseSqlLoginList : GatewayStoredProcedure<AuditStoreDatabaseSqlLoginList, AuditStoreDatabaseSqlLoginList.Input, AuditStoreDatabaseSqlLoginList.Output, AuditStoreDatabaseSqlLoginList.Variables>
	{
		/// <summary>AuditStoreDatabaseSqlLoginList</summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion , int databaseId)
		{
			// This is checked before any connection is opened, outside the SqlException handler.
			GatewayStoredProcedure<AuditStoreDatabaseSqlLoginList,AuditStoreDatabaseSqlLoginList.Input,AuditStoreDatabaseSqlLoginList.Output,AuditStoreDatabaseSqlLoginList.Variables>.CheckVersion(clientVersion);
			try
			{
				// databaseId selects the target database here and is not also sent as a parameter
				// in the code below.
				string connString = GatewayStoredProcedure<AuditStoreDatabaseSqlLoginList,AuditStoreDatabaseSqlLoginList.Input,AuditStoreDatabaseSqlLoginList.Output,AuditStoreDatabaseSqlLoginList.Variables>.GetAuditStoreDatabaseConnectionString(databaseId);
				using(SqlConnection conn = new SqlConnection(connString))
				{
					conn.Open();
					using (SqlCommand command = StoredProcedure<AuditStoreDatabaseSqlLoginList, AuditStoreDatabaseSqlLoginList.Input, AuditStoreDatabaseSqlLoginList.Output, AuditStoreDatabaseSqlLoginList.Variables>.CreateCommand(conn, "SqlLoginList", true))
					{
						// No parameters are added before Execute, unlike SqlLoginExist, which adds
						// @Login.
						GatewayStoredProcedure<AuditStoreDatabaseSqlLoginList,AuditStoreDatabaseSqlLoginList.Input,AuditStoreDatabaseSqlLoginList.Output,AuditStoreDatabaseSqlLoginList.Variables>.Execute(command);
					}
				}
			}
			catch(SqlException e)
			{
				GatewayStoredProcedure<AuditStoreDatabaseSqlLoginList,AuditStoreDatabaseSqlLoginList.Input,AuditStoreDatabaseSqlLoginList.Output,AuditStoreDatabaseSqlLoginList.Variables>.RaiseError(e);
			}
		}
		/// <summary>AuditStoreDatabaseSqlLoginList.Input</summary>
		public struct Input
		{
			[InputMapping(0)]
			public Int32 DatabaseId;
			/// <summary>
			/// Constructor
			/// </summary>
			public Input( int databaseId)
			{
				DatabaseId= databaseId;
			}
		}
		/// <summary>AuditStoreDatabaseSqlLoginList.Output</summary>
		public struct Output
		{
			/// <summary>
			/// Login is the only declared result column, and it carries no position, unlike the
			/// input mapping.
			/// </summary>
			[ColumnMapping]
			public string Login;
		}
		/// <summary>AuditStoreDatabaseSqlLoginList.Variables</summary>
		public enum Variables
		{
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			DatabaseId=0,
		}
	}
}
