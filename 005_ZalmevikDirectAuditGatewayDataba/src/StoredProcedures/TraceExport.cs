namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;

    /// <summary>
    /// Stored procedure to export trace.
    /// </summary>
    public class TraceExport : GatewayStoredProcedure<TraceExport, TraceExport.Input, TraceExport.Output, TraceExport.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">Version of the gateway process calling this procedure.</param>
        /// <param name="traceFile">Trace file name to export.</param>
        /// <param name="fromDateTime">Export trace from this date/time.</param>
        /// <param name="toDateTime">Export trace upto this date/time.</param>
        /// <param name="sessionLoginNames">The DirectAudit login name pattern.</param>
        /// <param name="hostNames">The host name pattern.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string traceFile, DateTime fromDateTime, DateTime toDateTime, string sessionLoginNames, string hostNames)
        {
            // The version is checked before the permission test, matching the other trace
            // procedures.
            CheckVersion(clientVersion);

            // Exported trace content can include session and host details, so the caller must hold
            // the trace-management permission.
            if (!CanManageTrace())
            {
                RaiseUnauthorizedException("You have no permission to execute TraceExport stored procedure.");
            }

            // The date range and the login and host patterns are passed through unchanged; any
            // filtering or validation of them happens inside SqlTrace.Export.
            SqlTrace.Export(traceFile, fromDateTime, toDateTime, sessionLoginNames, hostNames);
        }

        /// <summary>
        /// Define the stored procedure input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Input: [TraceFile] of type [nvarchar](544).
            /// </summary>
            [InputMapping(0)]
            public string TraceFile;

            /// <summary>
            /// Input: [FromDateTime] of type [datetime].
            /// </summary>
            [InputMapping(1)]
            public DateTime FromDateTime;

            /// <summary>
            /// Input: [ToDateTime] of type [datetime].
            /// </summary>
            [InputMapping(2)]
            public DateTime ToDateTime;

            /// <summary>
            /// Input: [SessionLoginNames] of type [nvarchar](max).
            /// </summary>
            [InputMapping(3)]
            public string SessionLoginNames;

            /// <summary>
            /// Input: [HostNames] of type [nvarchar](max).
            /// </summary>
            [InputMapping(4)]
            public string HostNames;

            /// <summary>
            /// Initializes a new instance of the <see cref="Input"/> structure.
            /// </summary>
            public Input(string traceFile, DateTime fromDateTime, DateTime toDateTime, string sessionLoginNames, string hostNames)
            {
                // Field order matches the InputMapping positions 0 to 4, which fix the parameter
                // order.
                this.TraceFile = traceFile;
                this.FromDateTime = fromDateTime;
                this.ToDateTime = toDateTime;
                this.SessionLoginNames = sessionLoginNames;
                this.HostNames = hostNames;
            }
        }
       /// <summary>
        /// Identifies the variables that are used by the stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Mapping: <c>@TraceFile</c> (<see cref="System.Data.SqlDbType.NVarChar"/>) of size <c>544</c>.<para/>
            /// Direction: <c>Input</c>.
            /// </summary>
            [Variable(Direction.Input)]
            TraceFile,
            /// <summary>
            /// Mapping: <c>@FromDateTime</c> (<see cref="System.Data.SqlDbType.DateTime"/>).<para/>
            /// Direction: <c>Input</c>.
            /// </summary>
            [Variable(Direction.Input)]
            FromDateTime,

            /// <summary>
            /// Mapping: <c>@ToDateTime</c> (<see cref="System.Data.SqlDbType.DateTime"/>).<para/>
            /// Direction: <c>Input</c>.
            /// </summary>
            [Variable(Direction.Input)]
            ToDateTime,
            /// <summary>
            /// Mapping: <c>@SessionLoginNames</c> (<see cref="System.Data.SqlDbType.NVarChar"/>).<para/>
            /// Direction: <c>Input</c>.
            /// </summary>
            [Variable(Direction.Input)]
            SessionLoginNames,
            /// <summary>
            /// Mapping: <c>@HostNames</c> (<see cref="System.Data.SqlDbType.NVarChar"/>).<para/>
            /// Direction: <c>Input</c>.
            /// </summary>
            [Variable(Direction.Input)]
            HostNames
        }
        public struct Output { }
    }
}
