/*
 * Reports whether a database with a given name exists on a server. The connection string is built
 * with a null database, and sys.databases is queried with the name passed as @dbname. A non-empty
 * name coming back sets exists to true, while no matching row leaves it false. The client version
 * is checked outside the try block, and only a SqlException reaches RaiseError.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class DatabaseExistsV1 : GatewayStoredProcedure<DatabaseExistsV1, DatabaseExistsV1.Input, DatabaseExistsV1.Output, DatabaseExistsV1.Variables>
    {
        #region Stored procedure code

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string server, string database, string additionalConnectionParameters, out bool exists)
        {
            CheckVersion(clientVersion);

            // Assigned before the try block, so the out parameter is set even when RaiseError
            // returns after a failure.
            exists = false;


            try
            {

                // The database argument is not used in the connection, so the check does not
                // depend on opening the database being tested.
                string connectionString = GetAuditStoreDatabaseConnectionString(server, null, additionalConnectionParameters);

                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();

                    string selectStatement =
                        "SELECT sys.databases.name " + 
                        "FROM sys.databases " + 
                        "WHERE sys.databases.name = @dbname";


                    using (SqlCommand sqlCommand = CreateCommand(sqlConnection, selectStatement))
                    {
                        sqlCommand.Parameters.AddWithValue("@dbname", database);
                        // ExecuteScalar returns null when no row matches, and the as-cast turns a
                        // DBNull.Value into null as well. For example, @dbname 'AuditDb' with a
                        // matching row yields 'AuditDb', so exists becomes true.
                        string result = sqlCommand.ExecuteScalar() as string;
                        SqlTrace.Trace(sqlConnection, "DatabaseExistsV1 name: {0}", result);
                        if (!string.IsNullOrEmpty(result))
                        {
                            exists = true;
                        }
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
            /// <summary>
            /// Indices start at the server name and leave clientVersion out, so Output index 3
            /// refers to exists.
            /// </summary>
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
            [OutputMapping(3, System.Data.SqlDbType.Bit)]
            public bool Exists;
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
            Exists,
        }

        #endregion
    }
}
