/*
 * Reports whether the account used for outgoing connections has management rights on the audit
 * store database given by id. It first runs the outgoing-credentials procedure in-process to get
 * the account's user name. It then opens a separate connection to that audit store database and
 * asks whether the name is a member of the managementdb role or owns the database. Result is true
 * only when that query returns the integer 1, and SQL errors go to RaiseError.
 */
using System;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    ///<summary>
    ///void AuditStoreDatabaseConnectionValidate
    ///(
    ///   @ClientVersion        nvarchar(25),            -- always required (even if empty), checked against the version of the component executing the p/stored procedure
    ///   @DatabaseId           bigint                   -- primary key
    ///   @Result               bit out                  -- set by the procedure
    ///)
    ///</summary>
    public class AuditStoreDatabaseConnectionValidate : GatewayStoredProcedure<AuditStoreDatabaseConnectionValidate, AuditStoreDatabaseConnectionValidate.Input, AuditStoreDatabaseConnectionValidate.Output, AuditStoreDatabaseConnectionValidate.Variables>
    {
        #region Protocol

        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,
            [Variable(Direction.Output)]
            Result
        }


        public struct Input
        {
            [InputMapping((int)Variables.DatabaseId)]
            public int DatabaseId;

            public Input(int databaseId)
            {
                DatabaseId = databaseId;
            }
        }


        public struct Output
        {
            [OutputMapping((int)Variables.Result, SqlDbType.Bit)]
            public bool Result;
        }

        #endregion


        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int databaseId, out bool result)
        {
            CheckVersion(clientVersion);
            // Set before any work, so a query that finds no row leaves the answer false; in that
            // case ExecuteScalar yields null.
            result = false;

            // Only UserName is used below; the other out values are filled because every out
            // argument of the call must receive a variable.
            OutgoingAccountCredentialsGet.Output output = new OutgoingAccountCredentialsGet.Output();
            OutgoingAccountCredentialsGet.StoredProcedure(null,
                                                          /* result */ out output.IsWindowsAuthentication,
                                                          /* userName */ out output.UserName,
                                                          /* password */ out output.Password,
                                                          /* userSid */ out output.UserSid,
                                                          /* count */ out output.Count);


            // Each half of the UNION yields the literal 1, one for role membership and one for
            // ownership through SUSER_SID. UNION removes the duplicate, so the scalar is 1 when
            // either holds.
            string tsql = StoredProcedure<AuditStoreDatabaseConnectionValidate, Input, Output, Variables>.Build(
                            @"SELECT 1 FROM sys.database_role_members 
                        LEFT JOIN sys.database_principals AS Roles ON sys.database_role_members.role_principal_id = Roles.principal_id
                        LEFT JOIN sys.database_principals AS Members ON sys.database_role_members.member_principal_id = Members.principal_id
                        WHERE Roles.name = 'managementdb' AND Members.name = @UserName
                        UNION
                        SELECT 1 FROM sys.databases where sys.databases.name = DB_NAME() and sys.databases.owner_sid = SUSER_SID(@UserName)"
                        );

            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(GetAuditStoreDatabaseConnectionString(databaseId)))
                {
                    //NOTE: if the database is dropped or inaccessible, the following statement will raise an exception
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = StoredProcedure<AuditStoreDatabaseConnectionValidate, Input, Output, Variables>.CreateCommand(sqlConnection, tsql))
                    {
                        // A null user name is replaced by an empty string so the parameter always
                        // carries a value.
                        sqlCommand.Parameters.AddWithValue("@UserName", output.UserName ?? String.Empty);
                        object o = sqlCommand.ExecuteScalar();
                        // SELECT 1 produces an int, so this accepts exactly that row; a null from
                        // an empty result fails the type test.
                        if (o is int && (int)o == 1)
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is converted here, which covers a dropped or unreachable
                // database; other exception types pass through unchanged.
                RaiseError(exception);
            }
            return;
        }
    }
}
