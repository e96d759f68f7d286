using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This class is the "Collector" stored procedure in version 2.1.<para/>
    ///
    /// Collector StoredProcedure:<para/>
    /// Get the information of certain collector
    /// </summary>
    public class AuditStoreDatabaseCollectorGetV2_1 :
        GatewayStoredProcedure<AuditStoreDatabaseCollectorGetV2_1, AuditStoreDatabaseCollectorGetV2_1.Input,
            AuditStoreDatabaseCollectorGetV2_1.Output, AuditStoreDatabaseCollectorGetV2_1.Variables>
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

            /// <summary>
            /// Collector machine's SID
            /// </summary>
            [Variable(Direction.Input)] CollectorSid,

            /// <summary>
            /// Collector name
            /// </summary>
            [Variable(Direction.Output)] CollectorName,

            /// <summary>
            /// IP address which the collector is running on
            /// </summary>
            [Variable(Direction.Output)] IPAddress,

            /// <summary>
            /// Export port number
            /// </summary>
            [Variable(Direction.Output)] PortNumber,

            /// <summary>
            /// Periodic update interval in milliseconds
            /// </summary>
            [Variable(Direction.Output)] UpdateInterval,

            /// <summary>
            /// Startup time of the collector
            /// </summary>
            [Variable(Direction.Output)] StartupTime,

            /// <summary>
            /// Last update time reported by the collector(UTC)
            /// </summary>
            [Variable(Direction.Output)] LastUpdateTime,

            /// <summary>
            /// The current time of the collector(UTC)
            /// </summary>
            [Variable(Direction.Output)] CurrentTime,

            /// <summary>
            /// State of collector
            /// </summary>
            [Variable(Direction.Output)] State,

            /// <summary>
            /// State description of collector
            /// </summary>
            [Variable(Direction.Output)] StateDescription,

            /// <summary>
            /// Collector version
            /// </summary>
            [Variable(Direction.Output)] CollectorVersion,

            /// <summary>
            /// Audit Store database version
            /// </summary>
            [Variable(Direction.Output)] AuditStoreDBVersion,

            /// <summary>
            /// Count of the number of collectors with given SID
            /// </summary>
            [Variable(Direction.Output)] Count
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
            /// Collector machine's SID
            /// </summary>
            [InputMapping(1)] public byte[] CollectorSid;

            /// <summary>
            /// Input constructor
            /// </summary>
            /// <param name="databaseId">Audit store database Id</param>
            /// <param name="collectorSid">Collector machine's SID</param>
            public Input(int databaseId, byte[] collectorSid)
            {
                // Ordinal 0 is the database id and ordinal 1 the SID, matching the Variables
                // order.
                DatabaseId = databaseId;
                // The SID array is stored as given.
                CollectorSid = collectorSid;
            }
        }

        /// <summary>
        /// The structure below maps the stored procedure's output parameters.<para/>
        /// These items are returned by the ADO.NET layer to the caller.<para/>
        /// The OutputMapping attributes are used to map the stored procedure results layout.<para/>
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Collector name
            /// </summary>
            [OutputMapping(2, SqlDbType.NVarChar, 255)] public string CollectorName;

            /// <summary>
            /// IP address which the collector is running on
            /// </summary>
            [OutputMapping(3, SqlDbType.NVarChar, 30)] public string IPAddress;

            /// <summary>
            /// Export port number
            /// </summary>
            [OutputMapping(4, SqlDbType.Int)] public int PortNumber;

            /// <summary>
            /// Periodic update interval in milliseconds
            /// </summary>
            [OutputMapping(5, SqlDbType.Int)] public int UpdateInterval;

            /// <summary>
            /// Startup time of the collector(local)
            /// </summary>
            [OutputMapping(6, SqlDbType.DateTime)] public DateTime StartupTime;

            /// <summary>
            /// Last update time reported by the collector(local)
            /// </summary>
            [OutputMapping(7, SqlDbType.DateTime)] public DateTime LastUpdateTime;

            /// <summary>
            /// The current time of the collector(local)
            /// </summary>
            [OutputMapping(8, SqlDbType.DateTime)] public DateTime CurrentTime;

            /// <summary>
            /// State of collector
            /// </summary>
            [OutputMapping(9, SqlDbType.TinyInt)] public CollectorState State;

            /// <summary>
            /// State description of collector
            /// </summary>
            [OutputMapping(10, SqlDbType.NVarChar, 255)] public string StateDescription;

            /// <summary>
            /// Collector version
            /// </summary>
            [OutputMapping(11, SqlDbType.NVarChar, 255)] public string CollectorVersion;

            /// <summary>
            /// Audit Store database version
            /// </summary>
            [OutputMapping(12, SqlDbType.NVarChar, 255)] public string AuditStoreDBVersion;

            /// <summary>
            /// Count of the number of collectors with given SID
            /// </summary>
            [OutputMapping(13, SqlDbType.Int)] public int Count;
        }

        /// <summary>
        /// Collector Stored Procedure
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public new static void StoredProcedure(string clientVersion, int databaseId, byte[] collectorSid,
            out string name, out string ipAddress, out int portNumber, out int updateInterval, out DateTime StartupTime,
            out DateTime lastUpdateTime, out DateTime currentTime, out byte state, out string stateDescription,
            out string collectorVersion, out string auditStoreDBVersion, out int count)
        {
            // Checked before the out parameters are set; C# requires every out parameter to be
            // assigned before a normal return, so a failed check must end by throwing.
            CheckVersion(clientVersion);

            // Count starts at 0 so a caller that sees 0 knows no collector matched and the other
            // outputs hold only these defaults.
            count = 0;
            name = string.Empty;
            ipAddress = string.Empty;
            portNumber = 0;
            updateInterval = 0;
            // SqlDateTime.MinValue is used instead of DateTime.MinValue because SQL datetime
            // cannot hold dates before 1753; DateTime.MinValue would fall outside that range when
            // sent back.
            StartupTime = SqlDateTime.MinValue.Value;
            lastUpdateTime = SqlDateTime.MinValue.Value;
            currentTime = SqlDateTime.MinValue.Value;
            // State 0 is only the default sent back when no collector is found; it is not read
            // from the database.
            state = 0;
            stateDescription = "";
            collectorVersion = "";
            auditStoreDBVersion = "";

            // Defaults are all set before the try block, so they are what the caller receives if
            // RaiseError handles a SqlException and the method returns.
            try
            {
                var connectionString = GetAuditStoreDatabaseConnectionString(databaseId);

                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (var command = CreateCommand(connection, "CollectorGetV2_1", true))
                    {
                        // The SID is the only input sent to the inner procedure; the database id
                        // is used only to choose the connection.
                        command.Parameters.Add(new SqlParameter("@CollectorSid", collectorSid));
                        // Output parameter names, types and sizes must match the inner procedure's
                        // declaration; the NVarChar lengths here (255, and 30 for the IP address)
                        // cap what can come back.
                        var param = new SqlParameter("@CollectorName", SqlDbType.NVarChar, 255);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@IPAddress", SqlDbType.NVarChar, 30);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@PortNumber", SqlDbType.Int);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@UpdateInterval", SqlDbType.Int);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@StartupTime", SqlDbType.DateTime);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@LastUpdateTime", SqlDbType.DateTime);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@CurrentTime", SqlDbType.DateTime);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        // TinyInt holds 0 to 255, which is why the state is returned as a byte
                        // rather than as CollectorState.
                        param = new SqlParameter("@State", SqlDbType.TinyInt);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@StateDescription", SqlDbType.NVarChar, 255);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@CollectorVersion", SqlDbType.NVarChar, 255);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        param = new SqlParameter("@AuditStoreDBVersion", SqlDbType.NVarChar, 255);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);
                        // Count reports how many collectors share the given SID; it is the last
                        // parameter added and the first value read back.
                        param = new SqlParameter("@Count", SqlDbType.Int);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);

                        // ExecuteNonQuery is enough because every value comes back through output
                        // parameters, not a result set.
                        command.ExecuteNonQuery();

                        // Count is read first because the other outputs are only meaningful when a
                        // collector was found.
                        SqlHelper.GetValue(command, Variables.Count, ref count);

                        // With no match the remaining output parameters are left unread, so the
                        // caller keeps the defaults set above instead of DBNull values.
                        if (count > 0)
                        {
                            // Each read is keyed by a Variables member, so the enum order has to
                            // line up with the output parameters added above.
                            SqlHelper.GetValue(command, Variables.CollectorName, ref name);
                            SqlHelper.GetValue(command, Variables.IPAddress, ref ipAddress);
                            SqlHelper.GetValue(command, Variables.PortNumber, ref portNumber);
                            SqlHelper.GetValue(command, Variables.UpdateInterval, ref updateInterval);
                            SqlHelper.GetValue(command, Variables.StartupTime, ref StartupTime);
                            SqlHelper.GetValue(command, Variables.LastUpdateTime, ref lastUpdateTime);
                            SqlHelper.GetValue(command, Variables.CurrentTime, ref currentTime);
                            // Read into a byte to match the TinyInt parameter; any mapping to
                            // CollectorState is left to the caller.
                            SqlHelper.GetValue(command, Variables.State, ref state);
                            SqlHelper.GetValue(command, Variables.StateDescription, ref stateDescription);
                            SqlHelper.GetValue(command, Variables.CollectorVersion, ref collectorVersion);
                            SqlHelper.GetValue(command, Variables.AuditStoreDBVersion, ref auditStoreDBVersion);
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlExceptions are converted; the out parameters still hold the defaults, or
                // the values read so far if the failure came after execution.
                RaiseError(ex);
            }
        }
    }
}
