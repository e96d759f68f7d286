/*
 * Asks an audit store database, addressed by server, database and extra connection parameters,
 * whether it is a V1 DirectAudit database. The method connects directly and runs the remote
 * IsV1DirectAuditDatabase procedure with one Bit output parameter. It copies that parameter into
 * result through SqlHelper.GetValue. No client version is checked here. A SqlException goes to
 * RaiseError.
 */
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseIsV1DirectAuditDatabaseV1 : GatewayStoredProcedure<AuditStoreDatabaseIsV1DirectAuditDatabaseV1, AuditStoreDatabaseIsV1DirectAuditDatabaseV1.Input, AuditStoreDatabaseIsV1DirectAuditDatabaseV1.Output, AuditStoreDatabaseIsV1DirectAuditDatabaseV1.Variables>
    {
        #region Stored procedure code

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string server, string database, string additionalConnectionParameters, out bool result)
        {
            // Assigns the out parameter as the compiler requires. False is also what the caller
            // gets if the connection or the call fails before GetValue runs and RaiseError
            // returns.
            result = false;

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (SqlCommand sqlCommand = CreateCommand(sqlConnection, "IsV1DirectAuditDatabase", true))
                    {
                        // Bit maps to bool, matching the Bit OutputMapping on Output.Result.
                        SqlParameter resultParameter = new SqlParameter("@Result", System.Data.SqlDbType.Bit);
                        resultParameter.Direction = System.Data.ParameterDirection.Output;
                        sqlCommand.Parameters.Add(resultParameter);
                        sqlCommand.ExecuteNonQuery();
                        // The value is read only after ExecuteNonQuery has completed, which is
                        // when output parameters are filled in.
                        SqlHelper.GetValue(sqlCommand, Variables.Result, ref result);
                    }
                }
            }
            catch (SqlException ex)
            {
                RaiseError(ex);
            }
        }

        #endregion

        #region Nested types

        public struct Input
        {
            [InputMapping(0)]
            public string ServerName;

            [InputMapping(1)]
            public string DatabaseName;

            [InputMapping(2)]
            public string AdditionalConnectionParameters;

            public Input(string server, string database, string additionalConnectionParameters)
            {
                ServerName = server;
                DatabaseName = database;
                AdditionalConnectionParameters = additionalConnectionParameters;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Index 3 is the parameter that follows the three connection inputs.
            /// </summary>
            [OutputMapping(3, System.Data.SqlDbType.Bit)]
            public bool Result;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            ServerName,

            [Variable(Direction.Input)]
            DatabaseName,

            [Variable(Direction.Input)]
            AdditionalConnectionParameters,

            [Variable(Direction.Output)]
            Result,
        }

        #endregion
    }
}
