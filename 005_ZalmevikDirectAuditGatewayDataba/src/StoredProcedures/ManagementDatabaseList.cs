namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using Tables;

    /// <summary>
    /// Returns a list of application management databases that are associated with the vault database from which this
    /// stored procedure was invoked.
    /// </summary>
    [Obsolete]
    public class ManagementDatabaseList : GatewayStoredProcedure<ManagementDatabaseList, ManagementDatabaseList.Input, ManagementDatabaseList.Output, ManagementDatabaseList.Variables>
    {
        /// <summary>
        /// Output results.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Holds unique ID for the row.
            /// </summary>
            [ColumnMapping(typeof(ManagementDatabase), 0)]
            public int Id;

            /// <summary>
            /// The unique Guid
            /// </summary>
            [ColumnMapping(typeof(ManagementDatabase), 1)]
            public Guid Guid;

            /// <summary>
            /// Gets or sets the SQL Server instance name that hosts the Application Management's database.
            /// </summary>
            [ColumnMapping(typeof(ManagementDatabase), 2)]
            public string Server;

            /// <summary>
            /// Gets or sets the SQL Server instance database name that the vault will connect to when working with
            /// Instance Manager.
            /// </summary>
            [ColumnMapping(typeof(ManagementDatabase), 3)]
            public string Database;
        }

        /// <summary>
        /// The .NET stored procedure entry point for getting list of Application Management's management databases. 
        /// Deprecated; use ManagementDatabaseListV1 instead
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion)
        {
            // check client version compatibility
            CheckVersion(clientVersion);

            // AllColumns comes from this class's Output struct, so the result set has columns 0 to
            // 3 only and leaves out AdditionalConnectionParameters; older clients depend on that
            // shape.
            string sqlText = Build(
                "SELECT", AllColumns,
                "FROM", typeof(ManagementDatabase));

            // return the SqlCommand object containing the T-SQL text
            // for the stored procedure and the database connection
            // and we can extend this later to support detecting
            // whether or not we're operating in unit testing
            using (SqlCommand command = CreateCommand(sqlText))
            {
                // execute the SQL query
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        public struct Input { }
        public enum Variables { }
    }
}
