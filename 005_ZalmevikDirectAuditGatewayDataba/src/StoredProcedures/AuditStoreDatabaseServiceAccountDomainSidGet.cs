/*
 * Fetches a binary SID value from one audit store database chosen by databaseId. It does this by
 * calling ServiceAccountDomainSidGet on that database and reading the variable-length @Sid output
 * parameter into the out byte array. The version check comes first and sits outside the try, and
 * SQL errors from connecting or executing are passed to RaiseError. Output and Variables place Sid
 * at position 1, after the DatabaseId input at 0, and the byte length 85 appears both on the
 * ADO.NET parameter and on the OutputMapping attribute.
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

	/// <summary>GatewayStoredProcedure AuditStoreDatabaseServiceAccountDomainSidGet</summary>
	public class AuditStoreDatabaseServiceAccountDomainSidGet : GatewayStoredProcedure<AuditStoreDatabaseServiceAccountDomainSidGet, AuditStoreDatabaseServiceAccountDomainSidGet.Input, AuditStoreDatabaseServiceAccountDomainSidGet.Output, AuditStoreDatabaseServiceAccountDomainSidGet.Variables>
	{
		/// <summary>AuditStoreDatabaseServiceAccountDomainSidGet</summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion , int databaseId , out byte[] sid)
		{
			// A failed version check leaves the try block unentered, so no connection is opened.
			GatewayStoredProcedure<AuditStoreDatabaseServiceAccountDomainSidGet,AuditStoreDatabaseServiceAccountDomainSidGet.Input,AuditStoreDatabaseServiceAccountDomainSidGet.Output,AuditStoreDatabaseServiceAccountDomainSidGet.Variables>.CheckVersion(clientVersion);
			// The default is null rather than an empty array; it is what the caller gets if
			// RaiseError returns after a failure.
			sid = null;
			try
			{
				string connString = GatewayStoredProcedure<AuditStoreDatabaseServiceAccountDomainSidGet,AuditStoreDatabaseServiceAccountDomainSidGet.Input,AuditStoreDatabaseServiceAccountDomainSidGet.Output,AuditStoreDatabaseServiceAccountDomainSidGet.Variables>.GetAuditStoreDatabaseConnectionString(databaseId);
				using(SqlConnection conn = new SqlConnection(connString))
				{
					conn.Open();
					using (SqlCommand command = StoredProcedure<AuditStoreDatabaseServiceAccountDomainSidGet, AuditStoreDatabaseServiceAccountDomainSidGet.Input, AuditStoreDatabaseServiceAccountDomainSidGet.Output, AuditStoreDatabaseServiceAccountDomainSidGet.Variables>.CreateCommand(conn, "ServiceAccountDomainSidGet", true))
					{
						SqlParameter parameter;

						// ADO.NET requires an explicit Size for variable-length output parameters.
						// The 85 here matches the length in OutputMapping on Output.Sid, so the
						// two must change together.
						parameter = new SqlParameter("@Sid", SqlDbType.VarBinary, 85);
						parameter.Direction = ParameterDirection.Output;
						command.Parameters.Add(parameter);


						command.ExecuteNonQuery();

						// Variables.Sid is 1, the same position OutputMapping gives Output.Sid.
						// The read must follow ExecuteNonQuery, because output values are set only
						// after execution.
						SqlHelper.GetValue(command, Variables.Sid, ref sid);
					}
				}
			}
			catch(SqlException e)
			{
				GatewayStoredProcedure<AuditStoreDatabaseServiceAccountDomainSidGet,AuditStoreDatabaseServiceAccountDomainSidGet.Input,AuditStoreDatabaseServiceAccountDomainSidGet.Output,AuditStoreDatabaseServiceAccountDomainSidGet.Variables>.RaiseError(e);
			}
		}
		/// <summary>AuditStoreDatabaseServiceAccountDomainSidGet.Input</summary>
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
		/// <summary>AuditStoreDatabaseServiceAccountDomainSidGet.Output</summary>
		public struct Output
		{
			[OutputMapping(1, SqlDbType.VarBinary, 85)]
			public Byte[] Sid;
		}
		/// <summary>AuditStoreDatabaseServiceAccountDomainSidGet.Variables</summary>
		public enum Variables
		{
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			DatabaseId=0,
			/// <summary> Is Output </summary>
			[Variable(Direction.Output)]
			Sid=1,
		}
	}
}
