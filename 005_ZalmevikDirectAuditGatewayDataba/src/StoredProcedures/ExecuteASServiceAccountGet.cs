/*
 * Reads the service-account name from the extended properties of the database this procedure
 * itself runs in, and takes no inputs. Instead of building a connection string, it opens the SQL
 * CLR context connection, which reuses the calling session. It then returns the scalar result of
 * one sys.extended_properties query through executeAs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class ExecuteAsServiceAccountGet : GatewayStoredProcedure<
        ExecuteAsServiceAccountGet,
        ExecuteAsServiceAccountGet.Input,
        ExecuteAsServiceAccountGet.Output,
        ExecuteAsServiceAccountGet.Variables>
    {
        // This enum defines all the variables used
        // This maps 1 to 1 to the Input and Output structures
        // I.e. Input.Version -> Variables.Version, Output.Version -> Variables.Version
        public enum Variables
        {
            [Variable(Direction.Output)] ExecuteAs
        }

        // This struct defines the output parameters
        public struct Output
        {
            [OutputMapping((int)Variables.ExecuteAs, SqlDbType.NVarChar, 128)]
            public string ExecuteAs;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(out string executeAs)
        {
            // Stays null when no property row matches, or when a SqlException leads to RaiseError
            // and that call returns.
            executeAs = null;

            try
            {
                // Create the connection and query
                using (SqlConnection connection = new SqlConnection("context connection=true"))
                {
                    connection.Open();

                    string query = string.Format(
                        "SELECT CONVERT(NVARCHAR(128), value) FROM sys.extended_properties WHERE name = '{0}'",
                        "Zalmevik.Database.StoredProcedures.ServiceAccount");

                    // Create and execute the command
                    using (SqlCommand command = CreateCommand(connection, query))
                    {
                        executeAs = (string)command.ExecuteScalar();
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }
        /// <summary>
        /// This empty Input only fills the generic type argument the base class requires; the
        /// procedure has no input parameters.
        /// </summary>
        public struct Input { }
    }
}
