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
    /// Returns the application management database with the given ID that is associated with the vault database from
    /// which this stored procedure was invoked.
    /// </summary>
    public class ManagementDatabaseGetByIdV1 : GatewayStoredProcedure<ManagementDatabaseGetByIdV1, ManagementDatabaseGetByIdV1.Input, ManagementDatabaseGetByIdV1.Output, ManagementDatabaseGetByIdV1.Variables>
    {
        /// <summary>
        /// Input parameters
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The ID is mapped at index 0, ahead of the outputs numbered 1 to 5.
            /// </summary>
            [InputMapping(0)]
            public Int32 Id;

            public Input(int id)
            {
                this.Id = id;
        }
            }

        /// <summary>
        /// Output results.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Holds the Guid of this application management database
            /// </summary>
            [OutputMapping(1, SqlDbType.UniqueIdentifier)]
            public Guid Guid;

            /// <summary>
            /// Holds the name of the SQL server that hosts the application management database.
            /// </summary>
            [OutputMapping(2, SqlDbType.NVarChar, 255)]
            public string Server;

            /// <summary>
            /// Holds the name of the SQL server database.
            /// </summary>
            [OutputMapping(3, SqlDbType.NVarChar, 255)]
            public string Database;

            /// <summary>
            /// Holds the SQL connection string parameters that will be appended to SQL connection strings for
            /// connections to management database.
            /// </summary>
            [OutputMapping(4, SqlDbType.NVarChar, 1024)]
            public string AdditionalConnectionParameters;

            /// <summary>
            /// Count is placed last at index 5, after the column added in this version.
            /// </summary>
            [OutputMapping(5, SqlDbType.Int)]
            public Int32 Count;
        }

        /// <summary>
        /// The variables that will be used within the Transact SQL Stored Procedure that is written for this .NET
        /// stored procedure.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,

            [Variable(Direction.Output)]
            Guid,

            [Variable(Direction.Output)]
            Server,

            [Variable(Direction.Output)]
            Database,

            [Variable(Direction.Output)]
            AdditionalConnectionParameters,

            [Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// The .NET stored procedure entry point for getting the SQL Server instance name and database name that are
        /// associated with an Application Management's management database given its unique ID.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int id,
            out Guid guid,
            out string server,
            out string database,
            out string additionalConnectionParameters,
            out int count)
        {
            // check client version compatibility
            CheckVersion(clientVersion);

            // Every out value gets an empty default so that a lookup with no match still returns
            // assigned, non-null values.
            count = 0;
            guid = Guid.Empty;
            server = String.Empty;
            database = String.Empty;
            additionalConnectionParameters = string.Empty;

            // The SET must directly follow the SELECT so that @@ROWCOUNT counts the rows it
            // matched. If Id is unique, Count is 0 or 1.
            string sqlText = Build(
                "SELECT",
                    List(
                        ToSql(Variables.Guid, "=", ManagementDatabase.Guid),
                        ToSql(Variables.Server, "=", ManagementDatabase.Server),
                        ToSql(Variables.Database, "=", ManagementDatabase.Database),
                        ToSql(Variables.AdditionalConnectionParameters, "=", ManagementDatabase.AdditionalConnectionParameters)),
                   "FROM", typeof(ManagementDatabase),
                   "WHERE", ManagementDatabase.Id, "=", Variables.Id,
                   "SET", Variables.Count, "=@@ROWCOUNT");

            // return the SqlCommand object containing the T-SQL text for the stored procedure and the database
            // connection; and we can extend this later to support detecting whether or not we're operating in unit
            // testing
            using (SqlCommand command = CreateCommand(sqlText))
            {
                command.Parameters.AddRange(Parameters(new Input(id)));

                // execute the SQL query
                SqlContext.Pipe.ExecuteAndSend(command);

                // Count is read before the column values so that NULL outputs for a missing ID
                // never overwrite the defaults.
                SqlHelper.GetValue(command, Variables.Count, ref count);
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Guid, ref guid);
                    SqlHelper.GetValue(command, Variables.Server, ref server);
                    SqlHelper.GetValue(command, Variables.Database, ref database);
                    // This column is only read back when a row matched; otherwise the caller gets
                    // an empty string, not NULL.
                    SqlHelper.GetValue(command, Variables.AdditionalConnectionParameters, ref additionalConnectionParameters);
                }
            }
        }
    }
}
