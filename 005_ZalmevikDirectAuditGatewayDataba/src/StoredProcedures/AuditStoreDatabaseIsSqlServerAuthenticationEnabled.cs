/*
 * Asks one audit store database whether SQL Server authentication is enabled and hands the answer
 * back as a bit output value. After the version check, it gets that store's connection string,
 * runs the IsSqlServerAuthenticationEnabled command with one output parameter, and copies that
 * parameter into result.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseIsSqlServerAuthenticationEnabled : GatewayStoredProcedure<AuditStoreDatabaseIsSqlServerAuthenticationEnabled
        , AuditStoreDatabaseIsSqlServerAuthenticationEnabled.Input
        , AuditStoreDatabaseIsSqlServerAuthenticationEnabled.Output
        , AuditStoreDatabaseIsSqlServerAuthenticationEnabled.Variables>
    {
        /// <summary>
        ///  This stored procedure cannot record audit trail in Gateway database.
        ///  Only check the server authentication mode and return the result back.
        /// </summary>
        [Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int databaseId, out bool result)
        {
            CheckVersion(clientVersion);
            // An out argument must be assigned on every path, including the one through the catch
            // block, so result starts as false before anything can fail.
            result = false;
            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();
                    using (SqlCommand cmd = CreateCommand(con, "IsSqlServerAuthenticationEnabled", true))
                    {
                        // The command fills this bit parameter, and it has to be on the command
                        // before execution for a value to come back.
                        SqlParameter outputResult = new SqlParameter("@Result", SqlDbType.Bit);
                        outputResult.Direction = ParameterDirection.Output;

                        cmd.Parameters.Add(outputResult);
                        cmd.ExecuteNonQuery();

                        // Copies the returned bit into result, looking it up through the
                        // Variables.Result entry that matches Output.Result.
                        SqlHelper.GetValue(cmd, Variables.Result, ref result);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is caught and passed to RaiseError; any other exception leaves
                // the method as it is.
                RaiseError(e);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public int DatabaseId;
            public Input(int databaseId)
            {
                this.DatabaseId = databaseId;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Result;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,
            [Variable(Direction.Output)]
            Result
        }
    }
}
