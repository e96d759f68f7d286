/*
 * Five gateway procedures each act on one audit store database chosen by databaseId: tracing on,
 * tracing off, trace status, trace file list, and export of one trace file's rows. Each one checks
 * the client version, opens a connection from GetAuditStoreDatabaseConnectionString, runs one
 * command named after its operation, and sends any SqlException to RaiseError. Enable, disable,
 * file listing and export also call CanManageAuditStoreDatabaseTrace first and raise an
 * unauthorized error before the connection string is looked up. Status comes back through output
 * parameters, while file lists and exports go to the caller as result sets through the SQL CLR
 * pipe.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using static Zalmevik.DirectAudit.Common.SqlClr.SqlTrace;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Runs the TraceEnable command on the chosen audit store database and returns nothing, so its
    /// Output struct is empty.
    /// </summary>
    public class AuditStoreDatabaseTraceEnable
        : GatewayStoredProcedure<AuditStoreDatabaseTraceEnable, AuditStoreDatabaseTraceEnable.Input, AuditStoreDatabaseTraceEnable.Output, AuditStoreDatabaseTraceEnable.Variables>
    {
        /// <summary>
        ///  This command doesn't record the audit trail in Gateway database.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Index 0 pairs with databaseId, the argument that follows clientVersion, and
            /// Variables lists DatabaseId as an input under the same name.
            /// </summary>
            [InputMapping(0)]
            public int DatabaseId;
            public Input(int databaseId)
            {
                this.DatabaseId = databaseId;
            }
        }

        [Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int databaseId)
        {
            CheckVersion(clientVersion);

            // The permission check runs before the connection string is looked up and before any
            // connection opens.
            if (!CanManageAuditStoreDatabaseTrace(databaseId))
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseTraceEnable stored procedure.");

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();
                    // No value from TraceEnable is read, so ExecuteNonQuery is enough and no
                    // parameters are added.
                    using (SqlCommand cmd = CreateCommand(con, "TraceEnable", true))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId
        }
        /// <summary>
        /// There are no output values, but the empty struct still fills the Output slot in the base
        /// class's generic arguments.
        /// </summary>
        public struct Output { }
    }

    /// <summary>
    /// Follows the same steps as AuditStoreDatabaseTraceEnable and differs only in the TraceDisable
    /// command and the text of the error message.
    /// </summary>
    public class AuditStoreDatabaseTraceDisable
        : GatewayStoredProcedure<AuditStoreDatabaseTraceDisable, AuditStoreDatabaseTraceDisable.Input, AuditStoreDatabaseTraceDisable.Output, AuditStoreDatabaseTraceDisable.Variables>
    {
        /// <summary>
        ///  This command doesn't record the audit trail in Gateway database.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public int DatabaseId;
            public Input(int databaseId)
            {
                this.DatabaseId = databaseId;
            }
        }

        [Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int databaseId)
        {
            CheckVersion(clientVersion);

            if (!CanManageAuditStoreDatabaseTrace(databaseId))
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseTraceDisable stored procedure.");

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();
                    using (SqlCommand cmd = CreateCommand(con, "TraceDisable", true))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId
        }
        public struct Output { }
    }

    /// <summary>
    /// Reads the trace id of the audit store database and whether tracing is on, using two output
    /// parameters.
    /// </summary>
    public class AuditStoreDatabaseTraceGetStatus
        : GatewayStoredProcedure<AuditStoreDatabaseTraceGetStatus, AuditStoreDatabaseTraceGetStatus.Input, AuditStoreDatabaseTraceGetStatus.Output, AuditStoreDatabaseTraceGetStatus.Variables>
    {
        /// <summary>
        ///   This command doesn't record the audit trail in Gateway database.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public int DatabaseId;
            public Input(int databaseId)
            {
                this.DatabaseId = databaseId;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Indices 1 and 2 come after DatabaseId at 0 and keep the order of the traceId and
            /// enabled out arguments.
            /// </summary>
            [OutputMapping(1, SqlDbType.Int)]
            public int TraceId;
            [OutputMapping(2, SqlDbType.Bit)]
            public bool Enabled;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,
            [Variable(Direction.Output)]
            TraceId,
            [Variable(Direction.Output)]
            Enabled
        }

        [Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int databaseId, out int traceId, out bool enabled)
        {
            CheckVersion(clientVersion);

            // Both out arguments are set before the try so that they are also assigned on the path
            // through the catch block.
            traceId = 0;
            enabled = false;
            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();
                    using (SqlCommand cmd = CreateCommand(con, "TraceGetStatus", true))
                    {
                        // @TraceId and @Enabled are output parameters, and their values can be
                        // read only after ExecuteNonQuery returns.
                        cmd.Parameters.Add(new SqlParameter("@TraceId", SqlDbType.Int) { Direction = ParameterDirection.Output });
                        cmd.Parameters.Add(new SqlParameter("@Enabled", SqlDbType.Bit) { Direction = ParameterDirection.Output });
                        cmd.ExecuteNonQuery();
                        // Each value is looked up by its Variables entry and copied into the
                        // matching out argument.
                        SqlHelper.GetValue(cmd, Variables.TraceId, ref traceId);
                        SqlHelper.GetValue(cmd, Variables.Enabled, ref enabled);
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }
    }

    /// <summary>
    /// Lists the audit store database's trace files as a result set, which Output describes as
    /// column 0 of TraceGetFilesResultset.
    /// </summary>
    public class AuditStoreDatabaseTraceGetFiles
        : GatewayStoredProcedure<AuditStoreDatabaseTraceGetFiles, AuditStoreDatabaseTraceGetFiles.Input, AuditStoreDatabaseTraceGetFiles.Output, AuditStoreDatabaseTraceGetFiles.Variables >
    {
        /// <summary>
        ///   This command doesn't record the audit trail in Gateway database.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public int DatabaseId;
            public Input(int databaseId)
            {
                this.DatabaseId = databaseId;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(TraceGetFilesResultset), 0)]
            public string TraceFile;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId
        }

        [Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int databaseId)
        {
            CheckVersion(clientVersion);
            if (!CanManageAuditStoreDatabaseTrace(databaseId))
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseTraceGetFiles stored procedure.");

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();
                    using (SqlCommand cmd = CreateCommand(con, "TraceGetFiles", true))
                    {
                        // The reader is opened inside the connection's using block, so it is
                        // closed before the connection is disposed.
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // Pipe.Send forwards the reader's rows to the client that called this
                            // CLR procedure, so nothing is returned through parameters.
                            Microsoft.SqlServer.Server.SqlContext.Pipe.Send(reader);
                        }
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }
    }

    /// <summary>
    /// Exports rows from one named trace file in the audit store database, filtered by a time range
    /// and by optional lists of login names and host names.
    /// </summary>
    public class AuditStoreDatabaseTraceExport : GatewayStoredProcedure<AuditStoreDatabaseTraceExport, AuditStoreDatabaseTraceExport.Input, AuditStoreDatabaseTraceExport.Output, AuditStoreDatabaseTraceExport.Variables>
    {
        /// <summary>
        ///   This command doesn't record the audit trail in Gateway database.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public int DatabaseId;
            /// <summary>
            /// Indices 0 to 5 follow the order of the StoredProcedure arguments after
            /// clientVersion.
            /// </summary>
            [InputMapping(1)]
            public string TraceFile;
            [InputMapping(2)]
            public DateTime FromDateTime;
            [InputMapping(3)]
            public DateTime ToDateTime;
            [InputMapping(4)]
            public string SessionLoginNames;
            [InputMapping(5)]
            public string HostNames;
            public Input(int databaseId, string traceFile, DateTime fromDateTime, DateTime toDateTime, string sessionLoginNames, string hostNames)
            {
                this.DatabaseId = databaseId;
                this.TraceFile = traceFile;
                this.FromDateTime = fromDateTime;
                this.ToDateTime = toDateTime;
                this.SessionLoginNames = sessionLoginNames;
                this.HostNames = hostNames;
            }
        }

        /// <summary>
        /// All entries are inputs, because the exported rows come back as a result set and not as
        /// output variables.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,
            [Variable(Direction.Input)]
            TraceFile,
            [Variable(Direction.Input)]
            FromDateTime,
            [Variable(Direction.Input)]
            ToDateTime,
            [Variable(Direction.Input)]
            SessionLoginNames,
            [Variable(Direction.Input)]
            HostNames
        }
        
        // Export trace file in audit store database. 
        // If the trace file is not found, Error will be thrown.
        // For empty trace file, empty result will be returned back.
        // Client side can check returned column info to know it is an empty trace file.
        [Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int databaseId, string traceFile, 
            DateTime fromDateTime, DateTime toDateTime, string sessionLoginNames, string hostNames)
        {
            CheckVersion(clientVersion);
            if (!CanManageAuditStoreDatabaseTrace(databaseId))
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseTraceExport stored procedure.");

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();
                    using (SqlCommand cmd = CreateCommand(con, "TraceExport", true))
                    {
                        // The SqlParameter(name, value) constructor infers the SQL type from the
                        // value, so the two DateTime bounds go over as date-time parameters and
                        // traceFile goes as text.
                        cmd.Parameters.Add(new SqlParameter("@TraceFile", traceFile) { Direction = ParameterDirection.Input });
                        cmd.Parameters.Add(new SqlParameter("@FromDateTime", fromDateTime) { Direction = ParameterDirection.Input });
                        cmd.Parameters.Add(new SqlParameter("@ToDateTime", toDateTime) { Direction = ParameterDirection.Input });
                        // A parameter whose Value is null is not sent at all, so a missing login
                        // or host list is passed as DBNull to reach the command as SQL NULL. The
                        // cast to object lets both sides of ?? share one type.
                        cmd.Parameters.Add(new SqlParameter("@SessionLoginNames", sessionLoginNames ?? (object)DBNull.Value) { Direction = ParameterDirection.Input });
                        cmd.Parameters.Add(new SqlParameter("@HostNames", hostNames ?? (object)DBNull.Value) { Direction = ParameterDirection.Input });

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // The result set goes to the client as it is, even when it has no
                            // rows.
                            Microsoft.SqlServer.Server.SqlContext.Pipe.Send(reader);
                        }
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }
        /// <summary>
        /// Empty because the export returns no output variables.
        /// </summary>
        public struct Output { }
    }
}
