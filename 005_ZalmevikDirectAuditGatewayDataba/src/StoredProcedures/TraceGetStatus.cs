namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using System.Security.Principal;

    /// <summary>
    /// Stored procedure to get the trace status.
    /// </summary>
    public class TraceGetStatus : GatewayStoredProcedure<TraceGetStatus, TraceGetStatus.Input, TraceGetStatus.Output, TraceGetStatus.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">Version of the gateway process calling this procedure.</param>
        /// <param name="traceId">The ID of the current trace.</param>
        /// <param name="enabled">Indicates if tracing is enabled.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, out int traceId, out bool enabled)
        {
            // Reading status needs no trace permission, unlike enable, disable, export and file
            // listing.
            CheckVersion(clientVersion);

            // Both outputs come straight from SqlTrace, with no default assigned here.
            SqlTrace.GetStatus(out traceId, out enabled);
        }

        /// <summary>
        /// Define the stored procedure output parameters
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Output: [TraceId] of type [int].
            /// </summary>
            [OutputMapping(0, SqlDbType.Int)]
            public int TraceId;

            /// <summary>
            /// Output: [Enabled] of type [bit].
            /// </summary>
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Enabled;

        }

        /// <summary>
        /// Identifies the variables that are used by the stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Mapping: <c>@TraceId</c> (<see cref="System.Data.SqlDbType.Int"/>).<para/>
            /// Direction: <c>Output</c>.
            /// </summary>
            [Variable(Direction.Output)]
            TraceId,

            /// <summary>
            /// Mapping: <c>@Enabled</c> (<see cref="System.Data.SqlDbType.Bit"/>).<para/>
            /// Direction: <c>Output</c>.
            /// </summary>
            [Variable(Direction.Output)]
            Enabled,
        }
        public struct Input { }
    }
}
