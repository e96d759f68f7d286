using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This class is the "Collector List" stored procedure for Audit Store Databases in version 2.1 <para/>
    ///
    /// Collector List StoredProcedure:<para/>
    /// Get the active collectors in the enterprise
    /// </summary>
    public class AuditStoreDatabaseCollectorListV2_1 :
        GatewayStoredProcedure<AuditStoreDatabaseCollectorListV2_1, AuditStoreDatabaseCollectorListV2_1.Input,
            AuditStoreDatabaseCollectorListV2_1.Output, AuditStoreDatabaseCollectorListV2_1.Variables>
    {
        /// <summary>
        /// This enumeration lists the variables representing the arguments in the parameter attributes.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Audit store database Id
            /// </summary>
            [Variable(Direction.Input)] DatabaseId,
        }

        /// <summary>
        /// The structure below maps the stored procedure's input parameters.<para/>
        /// These items are instantiated in ADO.NET code and copied to the stored procedure at runtime.<para/>
        /// The InputMapping attribute takes the stored procedure's parameter's ordinal position.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Audit store database Id
            /// </summary>
            [InputMapping(0)] public int DatabaseId;

            /// <summary>
            /// Input constuctor
            /// </summary>
            /// <param name="databaseId">Audit store database Id</param>
            public Input(int databaseId)
            {
                // Only field of the input; its ordinal 0 must stay in step with the first
                // parameter the procedure takes after the client version.
                DatabaseId = databaseId;
            }
        }

        /// <summary>
        /// The structure below maps the stored procedure's output parameters.<para/>
        /// These items are returned by the ADO.NET layer to the caller.<para/>
        /// The ColumnMapping attributes are used to map the stored procedure results layout.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Collector machine's SID
            /// </summary>
            [ColumnMapping] public byte[] CollectorSid;

            /// <summary>
            /// Collector name
            /// </summary>
            [ColumnMapping] public string CollectorName;

            /// <summary>
            /// IP address which the collector is running on
            /// </summary>
            [ColumnMapping] public string IPAddress;

            /// <summary>
            /// Export port number
            /// </summary>
            [ColumnMapping] public int PortNumber;

            /// <summary>
            /// Periodic update interval in milliseconds
            /// </summary>
            [ColumnMapping] public int UpdateInterval;

            /// <summary>
            /// Startup time of the collector
            /// </summary>
            [ColumnMapping] public DateTime StartupTime;

            /// <summary>
            /// Last update time reported by the collector
            /// </summary>
            [ColumnMapping] public DateTime LastUpdateTime;

            /// <summary>
            /// The current time of the collector
            /// </summary>
            [ColumnMapping] public DateTime CurrentTime;

            /// <summary>
            /// State of collector
            /// </summary>
            [ColumnMapping] public CollectorState State;

            /// <summary>
            /// State description of collector
            /// </summary>
            [ColumnMapping] public string StateDescription;

            /// <summary>
            /// Collector version
            /// </summary>
            [ColumnMapping] public string CollectorVersion;

            /// <summary>
            /// Audit Store database version
            /// </summary>
            [ColumnMapping] public string AuditStoreDBVersion;
        }

        /// <summary>
        /// Collector List Stored Procedure
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public new static void StoredProcedure(string clientVersion, int databaseId)
        {
            // The client version is checked before any connection is opened, so a mismatched
            // caller is turned away without reaching the audit store database.
            CheckVersion(clientVersion);

            try
            {
                // The database id picks which audit store database to connect to; this procedure
                // itself never queries the management database for collectors.
                var connectionString = GetAuditStoreDatabaseConnectionString(databaseId);

                // The connection is disposed when the block ends, including when a SqlException
                // escapes from Open or Execute.
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // The command text names the version 2.1 procedure in the audit store
                    // database; the Output struct here carries the two extra version columns, so
                    // its field order must match that procedure's result set.
                    using (var command = CreateCommand(connection, "CollectorListV2_1", true))
                    {
                        // Execute passes the result rows on to the caller as they come, so nothing
                        // is buffered or reshaped here.
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is turned into a raised error; any other exception type leaves
                // this method unchanged.
                RaiseError(exception);
            }
        }
    }
}
