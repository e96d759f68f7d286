using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This class is the "Collector List" stored procedure.<para/>
    ///
    /// Collector List StoredProcedure:<para/>
    /// Get the active collectors in the enterprise
    /// </summary>
    public class AuditStoreDatabaseCollectorList :
        GatewayStoredProcedure<AuditStoreDatabaseCollectorList, AuditStoreDatabaseCollectorList.Input,
            AuditStoreDatabaseCollectorList.Output, AuditStoreDatabaseCollectorList.Variables>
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
                // Same single input as the version 2.1 list; ordinal 0 maps to databaseId, the
                // parameter after clientVersion.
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
        }

        /// <summary>
        /// Collector List Stored Procedure
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public new static void StoredProcedure(string clientVersion, int databaseId)
        {
            // Version check comes first, outside the try block, so its failure is not routed
            // through RaiseError.
            CheckVersion(clientVersion);

            try
            {
                // The database id selects the target audit store database.
                var connectionString = GetAuditStoreDatabaseConnectionString(databaseId);

                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // Runs the older "CollectorList" procedure; its columns map to this Output
                    // struct, which has no version fields, unlike the 2.1 list.
                    using (var command = CreateCommand(connection, "CollectorList", true))
                    {
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // SqlExceptions from connecting or executing are raised back to the caller as
                // errors rather than returned as an empty result.
                RaiseError(exception);
            }
        }
    }
}
