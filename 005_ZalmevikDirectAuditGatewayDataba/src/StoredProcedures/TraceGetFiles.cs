namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System.Data.SqlClient;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using System.Security.Principal;

    /// <summary>
    /// Stored procedure to get the list of trace files.
    /// </summary>
    public class TraceGetFiles : GatewayStoredProcedure<TraceGetFiles, TraceGetFiles.Input, TraceGetFiles.Output, TraceGetFiles.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">Version of the gateway process calling this procedure.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            // The file list reveals trace locations, so it needs the same permission as enabling
            // tracing.
            CheckVersion(clientVersion);

            if (!CanManageTrace())
            {
                RaiseUnauthorizedException("You have no permission to execute TraceGetFiles stored procedure.");
            }

            // The file names go back as a result set shaped by TraceGetFilesResultset, with one
            // path per row, not through output parameters.
            SqlTrace.GetTraceFiles();
        }
        /// <summary>
        /// Define the stored procedure output parameters
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Output: [TraceFile] of type [nvarchar](544).
            /// </summary>
            [ColumnMapping(typeof(SqlTrace.TraceGetFilesResultset), 0)]
            public string TraceFile;
        }
        public struct Input { }
        public enum Variables { }
    }
}
