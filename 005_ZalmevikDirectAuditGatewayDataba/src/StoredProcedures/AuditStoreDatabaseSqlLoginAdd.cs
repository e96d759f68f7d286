/*
 * Creates a SQL login with a password in one audit store database identified by databaseId. Three
 * steps run first, in this order: the client version check, a trace record of the call, and a
 * permission check for managing that database's SQL logins. The trace is written over the context
 * connection, with the password replaced by asterisks. Only after these steps is the database's
 * own connection opened and SqlLoginAdd called with @Login and @Password as inputs. Nothing is
 * returned, so Output is an empty struct and Variables lists only the three inputs.
 */
using System;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>GatewayStoredProcedure AuditStoreDatabaseSqlLoginAdd</summary>
	public partial class AuditStoreDatabaseSqlLoginAdd : GatewayStoredProcedure<AuditStoreDatabaseSqlLoginAdd, AuditStoreDatabaseSqlLoginAdd.Input, AuditStoreDatabaseSqlLoginAdd.Output, AuditStoreDatabaseSqlLoginAdd.Variables>
	{
		/// <summary>AuditStoreDatabaseSqlLoginAdd</summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion , int databaseId , string login , 
            string password)
		{
			// This runs first, before the trace, so a version mismatch leaves no trace record.
			GatewayStoredProcedure<AuditStoreDatabaseSqlLoginAdd, AuditStoreDatabaseSqlLoginAdd.Input, AuditStoreDatabaseSqlLoginAdd.Output, AuditStoreDatabaseSqlLoginAdd.Variables>
                .CheckVersion(clientVersion);

            //trace the input parameters.
            using (SqlConnection sqlConn = new SqlConnection("context connection=true"))
            {
                // The context connection is the calling session inside SQL Server and needs no
                // connection string. The using block closes it before the audit store connection
                // is opened.
                sqlConn.Open();
                // The third placeholder gets a fixed asterisk string instead of password, so the
                // password never enters the trace text. databaseId and login appear as given.
                SqlTrace.Trace(sqlConn, "exec AuditStoreDatabaseSqlLoginAdd @databaseId={0}," +
                    "@login=N'{1}',@password=N'{2}'", databaseId, login, 
                    "****************");
            }
 
            // The permission check comes before the audit store connection is opened and outside
            // the try block, so anything RaiseUnauthorizedException throws is not routed through
            // RaiseError.
            if (!GatewayStoredProcedure<AuditStoreDatabaseSqlLoginAdd, AuditStoreDatabaseSqlLoginAdd.Input, AuditStoreDatabaseSqlLoginAdd.Output, AuditStoreDatabaseSqlLoginAdd.Variables>
                .CanManageAuditStoreDatabaseSQLLogin(databaseId))
            {
                GatewayStoredProcedure<AuditStoreDatabaseSqlLoginAdd, AuditStoreDatabaseSqlLoginAdd.Input, AuditStoreDatabaseSqlLoginAdd.Output, 
                        AuditStoreDatabaseSqlLoginAdd.Variables>.RaiseUnauthorizedException("You have no permission to " +
                        "execute AuditStoreDatabaseSqlLoginAdd stored procedure.");
            }

            // Only the connection lookup, open and execute below are covered, and only
            // SqlException is caught.
            try
            {
				string connString = GatewayStoredProcedure<AuditStoreDatabaseSqlLoginAdd, AuditStoreDatabaseSqlLoginAdd.Input, AuditStoreDatabaseSqlLoginAdd.Output, AuditStoreDatabaseSqlLoginAdd.Variables>
                    .GetAuditStoreDatabaseConnectionString(databaseId);
                using(SqlConnection conn = new SqlConnection(connString))
				{
					conn.Open();
                    using (SqlCommand command = StoredProcedure<AuditStoreDatabaseSqlLoginAdd, 
                           AuditStoreDatabaseSqlLoginAdd.Input, AuditStoreDatabaseSqlLoginAdd.Output, 
                           AuditStoreDatabaseSqlLoginAdd.Variables>.CreateCommand(conn, "SqlLoginAdd", true))
					{
						// Both parameters are built from their values, so their SQL types are
						// inferred from the .NET strings rather than declared.
						command.Parameters.Add(new SqlParameter("@Login", login));

                        command.Parameters.Add(new SqlParameter("@Password", 
                            password));

                        // No output parameter is declared, so success is signalled only by the
                        // absence of an exception.
                        command.ExecuteNonQuery();
					}
				}
			}
			catch(SqlException e)
			{
				GatewayStoredProcedure<AuditStoreDatabaseSqlLoginAdd, AuditStoreDatabaseSqlLoginAdd.Input, AuditStoreDatabaseSqlLoginAdd.Output, AuditStoreDatabaseSqlLoginAdd.Variables>
                    .RaiseError(e);
			}
		}
		/// <summary>AuditStoreDatabaseSqlLoginAdd.Input</summary>
		public struct Input
		{
			[InputMapping(0)]
			public Int32 DatabaseId;
			[InputMapping(1)]
			public string Login;
			/// <summary>
			/// Password also carries MaskTraceValue, while the manual trace above masks it
			/// separately with asterisks.
			/// </summary>
			[InputMapping(2)]
			[MaskTraceValue]
			public string Password;
			/// <summary>
			/// Constructor
			/// </summary>
			public Input( int databaseId,  string login,  string password)
			{
				DatabaseId= databaseId;
				Login= login;
				Password= password;
			}
		}
		/// <summary>AuditStoreDatabaseSqlLoginAdd.Variables</summary>
		public enum Variables
		{
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			DatabaseId=0,
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			Login=1,
			/// <summary> Is Input </summary>
			[Variable(Direction.Input)]
			Password=2,
		}
	    /// <summary>
	    /// This struct is empty because SqlLoginAdd returns no values. It exists only to fill the
	    /// Output type argument of the generic base class.
	    /// </summary>
	    public struct Output { }
	}
}
