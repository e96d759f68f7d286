/*
 * Returns a disk usage figure for one audit store database. It resolves that database's connection
 * string from databaseId, calls the DiskUsageGet procedure there, and copies the integer @Size
 * output parameter into the out argument size. The version check runs first, then one connection
 * and one command are opened and disposed, and only SqlException is caught and passed to
 * RaiseError. Input, Output and Variables describe the same two values by position: DatabaseId at
 * 0 as input and Size at 1 as output.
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

	/// <summary>GatewayStoredProcedure AuditStoreDatabaseDiskUsageGet</summary>
	public class AuditStoreDatabaseDiskUsageGet : GatewayStoredProcedure<AuditStoreDatabaseDiskUsageGet, AuditStoreDatabaseDiskUsageGet.Input, AuditStoreDatabaseDiskUsageGet.Output, AuditStoreDatabaseDiskUsageGet.Variables>
	{
		/// <summary>AuditStoreDatabaseDiskUsageGet</summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion , int databaseId , out int size)
		{
			// This sits outside the try block, so whatever the version check throws is not passed
			// to RaiseError.
			GatewayStoredProcedure<AuditStoreDatabaseDiskUsageGet,AuditStoreDatabaseDiskUsageGet.Input,AuditStoreDatabaseDiskUsageGet.Output,AuditStoreDatabaseDiskUsageGet.Variables>.CheckVersion(clientVersion);
			// An out parameter must be assigned on every path, so size stays 0 if RaiseError
			// returns after a failure.
			size = 0;
			try
			{
				string connString = GatewayStoredProcedure<AuditStoreDatabaseDiskUsageGet,AuditStoreDatabaseDiskUsageGet.Input,AuditStoreDatabaseDiskUsageGet.Output,AuditStoreDatabaseDiskUsageGet.Variables>.GetAuditStoreDatabaseConnectionString(databaseId);
				using(SqlConnection conn = new SqlConnection(connString))
				{
					conn.Open();
					using (SqlCommand command = StoredProcedure<AuditStoreDatabaseDiskUsageGet, AuditStoreDatabaseDiskUsageGet.Input, AuditStoreDatabaseDiskUsageGet.Output, AuditStoreDatabaseDiskUsageGet.Variables>.CreateCommand(conn, "DiskUsageGet", true))
					{
						SqlParameter parameter;

						parameter = new SqlParameter("@Size", SqlDbType.Int);
						// Without the Output direction the parameter is sent as input only, and no
						// value comes back from the procedure.
						parameter.Direction = ParameterDirection.Output;
						command.Parameters.Add(parameter);


						// ADO.NET fills output parameter values only after the command finishes,
						// so the read below must follow this call.
						command.ExecuteNonQuery();

						SqlHelper.GetValue(command, Variables.Size, ref size);
					}
				}
			}
			catch(SqlException e)
			{
				GatewayStoredProcedure<AuditStoreDatabaseDiskUsageGet,AuditStoreDatabaseDiskUsageGet.Input,AuditStoreDatabaseDiskUsageGet.Output,AuditStoreDatabaseDiskUsageGet.Variables>.RaiseError(e);
			}
		}
		/// <summary>AuditStoreDatabaseDiskUsageGet.Input</summary>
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
		/// <summary>AuditStoreDatabaseDiskUsageGet.Output</summary>
		public struct Output
		{
			[OutputMapping(1, SqlDbType.Int)]
			public Int32 Size;
		}
		/// <summary>AuditStoreDatabaseDiskUsageGet.Variables</summary>
		public enum Variables
		{
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			DatabaseId=0,
			/// <summary> Is Output </summary>
			[Variable(Direction.Output)]
			Size=1,
		}
	}
}
