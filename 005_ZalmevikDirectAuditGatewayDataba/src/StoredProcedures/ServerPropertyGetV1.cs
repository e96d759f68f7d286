/*
 * Reads one SERVERPROPERTY value from a SQL Server instance, given by server name and extra
 * connection parameters. After the client version check, it connects without naming a database and
 * runs SELECT SERVERPROPERTY(@propertyName). The scalar comes back as an object, which the Output
 * struct maps as sql_variant. SqlExceptions go to RaiseError.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class ServerPropertyGetV1 : GatewayStoredProcedure<ServerPropertyGetV1, ServerPropertyGetV1.Input, ServerPropertyGetV1.Output, ServerPropertyGetV1.Variables>
    {
        #region Stored procedure code

        /// <summary>
        /// The out parameter is object because SERVERPROPERTY returns sql_variant, whose underlying
        /// type depends on the property, so no single generic type fits.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate")]
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string server, string additionalConnectionParameters, string propertyName, out object result)
        {
            CheckVersion(clientVersion);

            // Initial value for the out parameter. It stays null only if the query never
            // completes.
            result = null;

            try
            {
                // No database is named, since SERVERPROPERTY describes the instance rather than a
                // database.
                string connectionString = GetAuditStoreDatabaseConnectionString(server, null, additionalConnectionParameters);

                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();

                    string selectStatment = "SELECT SERVERPROPERTY(@propertyName)";

                    using (SqlCommand sqlCommand = CreateCommand(sqlConnection, selectStatment))
                    {
                        // The name is sent as a parameter, not spliced into the SQL text, and a
                        // null name becomes DBNull.Value.
                        sqlCommand.Parameters.AddWithValue("@propertyName", (object)propertyName ?? DBNull.Value);
                        // An unknown property name makes SERVERPROPERTY return NULL, which
                        // ExecuteScalar gives back as DBNull.Value rather than null. Callers
                        // therefore see DBNull for unknown names and null only after a failure.
                        result = sqlCommand.ExecuteScalar();
                        SqlTrace.Trace(sqlConnection, "ServerPropertyGetV1 result: {0}", result);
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
            public string AdditionalConnectionParameters;

            [InputMapping(2)]
            public string PropertyName;

            public Input(string server, string additionalConnectionParameters, string propertyName)
            {
                ServerName = server;
                AdditionalConnectionParameters = additionalConnectionParameters;
                PropertyName = propertyName;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Variant lets the value keep whatever type the requested property has.
            /// </summary>
            [OutputMapping(3, System.Data.SqlDbType.Variant)]
            public object Result;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            ServerName,

            [Variable(Direction.Input)]
            AdditionalConnectionParameters,

            [Variable(Direction.Input)]
            PropertyName,

            [Variable(Direction.Output)]
            Result,
        }

        #endregion
    }
}
