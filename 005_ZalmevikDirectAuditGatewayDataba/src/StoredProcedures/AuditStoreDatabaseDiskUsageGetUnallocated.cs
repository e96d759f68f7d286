/*
 * Returns the unallocated disk figure for one audit store database. It maps databaseId to a
 * connection string, runs DiskUsageGetUnallocated on that database, and reads its integer @Size
 * output parameter into size. The steps mirror the plain disk usage procedure and differ only in
 * the target procedure name: version check, open connection, build the command, execute, then read
 * the output. A SqlException from connecting or executing goes to RaiseError, and anything else
 * propagates unchanged.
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

	/// <summary>GatewayStoredProcedure AuditStoreDatabaseDiskUsageGetUnallocated</summary>
	public class AuditStoreDatabaseDiskUsageGetUnallocated : GatewayStoredProcedure<AuditStoreDatabaseDiskUsageGetUnallocated, AuditStoreDatabaseDiskUsageGetUnallocated.Input, AuditStoreDatabaseDiskUsageGetUnallocated.Output, AuditStoreDatabaseDiskUsageGetUnallocated.Variables>
	{
		/// <summary>AuditStoreDatabaseDiskUsageGetUnallocated</summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion , int databaseId , out int size)
		{
			// This runs before the try, so a version mismatch never reaches the SqlException
			// handler below.
			GatewayStoredProcedure<AuditStoreDatabaseDiskUsageGetUnallocated,AuditStoreDatabaseDiskUsageGetUnallocated.Input,AuditStoreDatabaseDiskUsageGetUnallocated.Output,AuditStoreDatabaseDiskUsageGetUnallocated.Variables>.CheckVersion(clientVersion);
			// This is the fallback result: size keeps 0 if the call fails and RaiseError does not
			// throw.
			size = 0;
			try
			{
				string connString = GatewayStoredProcedure<AuditStoreDatabaseDiskUsageGetUnallocated,AuditStoreDatabaseDiskUsageGetUnallocated.Input,AuditStoreDatabaseDiskUsageGetUnallocated.Output,AuditStoreDatabaseDiskUsageGetUnallocated.Variables>.GetAuditStoreDatabaseConnectionString(databaseId);
				using(SqlConnection conn = new SqlConnection(connString))
				{
					conn.Open();
					using (SqlCommand command = StoredProcedure<AuditStoreDatabaseDiskUsageGetUnallocated, AuditStoreDatabaseDiskUsageGetUnallocated.Input, AuditStoreDatabaseDiskUsageGetUnallocated.Output, AuditStoreDatabaseDiskUsageGetUnallocated.Variables>.CreateCommand(conn, "DiskUsageGetUnallocated", true))
					{
						SqlParameter parameter;

						parameter = new SqlParameter("@Size", SqlDbType.Int);
						// Marking the parameter as Output lets the procedure write @Size back to
						// the client after execution.
						parameter.Direction = ParameterDirection.Output;
						command.Parameters.Add(parameter);


						// The procedure returns its value through @Size rather than a result set,
						// so a non-query execution is enough.
						command.ExecuteNonQuery();

						// Variables.Size has value 1, matching OutputMapping(1) on Output.Size.
						// size is passed by ref, so it keeps 0 unless GetValue writes it.
						SqlHelper.GetValue(command, Variables.Size, ref size);
					}
				}
			}
			catch(SqlException e)
			{
				GatewayStoredProcedure<AuditStoreDatabaseDiskUsageGetUnallocated,AuditStoreDatabaseDiskUsageGetUnallocated.Input,AuditStoreDatabaseDiskUsageGetUnallocated.Output,AuditStoreDatabaseDiskUsageGetUnallocated.Variables>.RaiseError(e);
			}
		}
		/// <summary>AuditStoreDatabaseDiskUsageGetUnallocated.Input</summary>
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
		/// <summary>AuditStoreDatabaseDiskUsageGetUnallocated.Output</summary>
		public struct Output
		{
			[OutputMapping(1, SqlDbType.Int)]
			public Int32 Size;
		}
		/// <summary>AuditStoreDatabaseDiskUsageGetUnallocated.Variables</summary>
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
