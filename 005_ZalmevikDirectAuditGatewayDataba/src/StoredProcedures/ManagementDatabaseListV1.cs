namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using Tables;

    /// <summary>
    /// Returns all application management databases that are associated with the vault database from which this
    /// stored procedure was invoked.
    /// 
    /// Replaces deprecated ManagementDatabaseList
    /// </summary>
    public class ManagementDatabaseListV1 : GatewayStoredProcedure<ManagementDatabaseListV1, ManagementDatabaseListV1.Input, ManagementDatabaseListV1.Output, ManagementDatabaseListV1.Variables>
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

            /// <summary>
            /// Gets or sets the SQL Server connection string that will vault use when working with
            /// Instance Manager.
            /// </summary>
            [ColumnMapping(typeof(ManagementDatabase), 4)]
            public string AdditionalConnectionParameters;
        }

        /// <summary>
        /// The .NET stored procedure entry point for getting list of Application Management's management databases. 
        /// Replaces deprecated ManagementDatabaseList.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion)
        {
            // check client version compatibility
            CheckVersion(clientVersion);

            // The same statement text as ManagementDatabaseList, but AllColumns now covers five
            // mapped columns, including AdditionalConnectionParameters. Rows come back in no set
            // order, and an empty table gives an empty result set, not an error.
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
