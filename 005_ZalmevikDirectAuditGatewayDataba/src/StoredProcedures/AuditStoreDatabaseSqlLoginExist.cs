/*
 * Reports whether a named login exists in one audit store database selected by databaseId. It
 * calls SqlLoginExist there with @Login as input and a bit output parameter @Exist, then copies
 * that bit into the out bool exist. The version check comes first and outside the try, and SQL
 * errors from connecting or executing are passed to RaiseError. Variables numbers the values in
 * argument order: DatabaseId 0, Login 1 and Exist 2, the same position used by OutputMapping on
 * Output.Exist.
 */
using System;
using System.Data;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{

	/// <summary>GatewayStoredProcedure AuditStoreDatabaseSqlLoginExist</summary>
	public class AuditStoreDatabaseSqlLoginExist : GatewayStoredProcedure<AuditStoreDatabaseSqlLoginExist, AuditStoreDatabaseSqlLoginExist.Input, AuditStoreDatabaseSqlLoginExist.Output, AuditStoreDatabaseSqlLoginExist.Variables>
	{
		/// <summary>AuditStoreDatabaseSqlLoginExist</summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion , int databaseId , string login , out bool exist)
		{
			// A failed version check prevents any connection, and it is not routed through
			// RaiseError.
			GatewayStoredProcedure<AuditStoreDatabaseSqlLoginExist,AuditStoreDatabaseSqlLoginExist.Input,AuditStoreDatabaseSqlLoginExist.Output,AuditStoreDatabaseSqlLoginExist.Variables>.CheckVersion(clientVersion);
			// The default answer is false, which is what the caller sees if the call fails and
			// RaiseError returns.
			exist = false;
			try
			{
				string connString = GatewayStoredProcedure<AuditStoreDatabaseSqlLoginExist,AuditStoreDatabaseSqlLoginExist.Input,AuditStoreDatabaseSqlLoginExist.Output,AuditStoreDatabaseSqlLoginExist.Variables>.GetAuditStoreDatabaseConnectionString(databaseId);
				using(SqlConnection conn = new SqlConnection(connString))
				{
					conn.Open();
					using (SqlCommand command = StoredProcedure<AuditStoreDatabaseSqlLoginExist, AuditStoreDatabaseSqlLoginExist.Input, AuditStoreDatabaseSqlLoginExist.Output, AuditStoreDatabaseSqlLoginExist.Variables>.CreateCommand(conn, "SqlLoginExist", true))
					{
						// Added before the output parameter, which mirrors the order Login 1,
						// Exist 2 in Variables.
						command.Parameters.Add(new SqlParameter("@Login", login));

						SqlParameter parameter;

						// SqlDbType.Bit corresponds to the Boolean type of Output.Exist.
						parameter = new SqlParameter("@Exist", SqlDbType.Bit);
						parameter.Direction = ParameterDirection.Output;
						command.Parameters.Add(parameter);


						command.ExecuteNonQuery();

						// This must follow ExecuteNonQuery, because @Exist is set only once
						// execution completes. exist keeps false unless GetValue writes it.
						SqlHelper.GetValue(command, Variables.Exist, ref exist);
					}
				}
			}
			catch(SqlException e)
			{
				GatewayStoredProcedure<AuditStoreDatabaseSqlLoginExist,AuditStoreDatabaseSqlLoginExist.Input,AuditStoreDatabaseSqlLoginExist.Output,AuditStoreDatabaseSqlLoginExist.Variables>.RaiseError(e);
			}
		}
		/// <summary>AuditStoreDatabaseSqlLoginExist.Input</summary>
		public struct Input
		{
			[InputMapping(0)]
			public Int32 DatabaseId;
			[InputMapping(1)]
			public string Login;
			/// <summary>
			/// Constructor
			/// </summary>
			public Input( int databaseId,  string login)
			{
				DatabaseId= databaseId;
				Login= login;
			}
		}
		/// <summary>AuditStoreDatabaseSqlLoginExist.Output</summary>
		public struct Output
		{
			[OutputMapping(2, SqlDbType.Bit)]
			public Boolean Exist;
		}
		/// <summary>AuditStoreDatabaseSqlLoginExist.Variables</summary>
		public enum Variables
		{
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			DatabaseId=0,
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			Login=1,
			/// <summary> Is Output </summary>
			[Variable(Direction.Output)]
			Exist=2,
		}
	}
}
