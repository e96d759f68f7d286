namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System.Data.SqlClient;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using System.Security.Principal;

    /// <summary>
    /// Stored procedure to disable client tracing.
    /// </summary>
    public class TraceDisable : GatewayStoredProcedure<TraceDisable, TraceDisable.Input, TraceDisable.Output, TraceDisable.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">Version of the gateway process calling this procedure.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            // Only callers who may manage tracing can switch it off; the version is checked first.
            CheckVersion(clientVersion);

            if (!CanManageTrace())
            {
                RaiseUnauthorizedException("You have no permission to execute TraceDisable stored procedure.");
            }

            // No status is returned; TraceGetStatus reports the result.
            SqlTrace.Disable();
        }
        public struct Input { }
        public struct Output { }
        public enum Variables { }
    }
}
