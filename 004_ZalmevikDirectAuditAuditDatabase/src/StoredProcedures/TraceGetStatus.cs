/*
 * Returns the state of SqlTrace tracing as two output values: an integer trace id and an enabled
 * flag. After the client version check, SqlTrace.GetStatus fills both out arguments directly. The
 * Output struct maps them to the TraceId and Enabled variables as SQL int and bit.
 */
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class TraceGetStatus:
        AuditDatabaseStoredProcedure<TraceGetStatus, TraceGetStatus.Input, TraceGetStatus.Output, TraceGetStatus.Variables>
    {
        public struct Input { }
        public struct Output
        {
            [OutputMapping(Variables.TraceId, System.Data.SqlDbType.Int)]
            public int TraceId;

            [OutputMapping(Variables.Enabled, System.Data.SqlDbType.Bit)]
            public bool Enabled;
        }

        public enum Variables
        {
            [Variable(Direction.Output)] TraceId,
            [Variable(Direction.Output)] Enabled
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, out int traceId, out bool enabled)
        {
            CheckVersion(clientVersion);

            // GetStatus assigns both out parameters itself, so no default assignment is needed
            // here, unlike the procedures that read values back with SqlHelper.GetValue.
            SqlTrace.GetStatus(out traceId, out enabled); 
        }
    }
}
