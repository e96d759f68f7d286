namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using Tables;

    /// <summary>
    /// Returns true or false value corresponding to an existence of Application Management's management database for
    /// given server instance name and database name.
    /// </summary>
    public class ManagementDatabaseExists : GatewayStoredProcedure<ManagementDatabaseExists, ManagementDatabaseExists.Input, ManagementDatabaseExists.Output, ManagementDatabaseExists.Variables>
    {
        /// <summary>
        /// Input parameters
        /// </summary>
        public struct Input
            {
            /// <summary>
            /// Server and Database map to indexes 0 and 1, and the Exists output comes next at
            /// index 2.
            /// </summary>
            [InputMapping(0)]
            public String Server;

            [InputMapping(1)]
            public String Database;

            public Input(string server, string database)
            {
                this.Server = server;
                this.Database = database;
            }
        }

        /// <summary>
        /// Output results.
        /// </summary>
        public struct Output
            {
                /// <summary>
                /// Index 2 follows the two inputs; changing the input count means renumbering this.
                /// </summary>
                [OutputMapping(2, SqlDbType.Bit)]
            public Boolean Exists;
        }

        /// <summary>
        /// The variables that will be used within the Transact SQL Stored Procedure that is written for this .NET
        /// stored procedure.
        /// </summary>
        public enum Variables
                {
            [Variable(Direction.Input)]
            Server,

            [Variable(Direction.Input)]
            Database,

            [Variable(Direction.Output)]
            Exists
        }

        /// <summary>
        /// The .NET stored procedure entry point for checking whether an Application Management's management database
        /// exists for the given SQL Server instance name and database name.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string server,
            string database,
            out Boolean exists)
            {
            // check client version compatibility
            CheckVersion(clientVersion);
            // False is the value the caller gets if the output variable is not read back.
            exists = false;

            // Both columns must match with plain equality, so a NULL server or database never
            // matches and gives 0. Case and trailing-space matching follow the column collation.
            string sqlText = Build(
                "IF EXISTS(SELECT 1 FROM", typeof(ManagementDatabase),
                "WHERE", ManagementDatabase.Server, "=", Variables.Server,
                    "AND", ManagementDatabase.Database, "=", Variables.Database, ")",
                "SET", Variables.Exists, "=", "1",
                "ELSE",
                "SET", Variables.Exists, "=", "0");

            // return the SqlCommand object containing the T-SQL text for the stored procedure and the database
            // connection; and we can extend this later to support detecting whether or not we're operating in unit
            // testing
            using (SqlCommand command = CreateCommand(sqlText))
            {
                command.Parameters.AddRange(Parameters(new Input(server, database)));

                // execute the SQL query
                SqlContext.Pipe.ExecuteAndSend(command);

                // The IF/ELSE always sets the variable to 1 or 0, so the value read here is never
                // NULL.
                SqlHelper.GetValue(command, Variables.Exists, ref exists);
                }
            }
        }
    }
