/*
 * Turns on SqlTrace tracing after the client version check, passing options that exclude the
 * SqlLoginAdd procedure by its class name.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;
using SqlTraceOptions = Zalmevik.DirectAudit.Common.SqlClr.SqlTrace.SqlTraceOptions;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class TraceEnable:
        AuditDatabaseStoredProcedure<TraceEnable, TraceEnable.Input, TraceEnable.Output, TraceEnable.Variables>
    {
        public struct Input { } public struct Output { } public enum Variables { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            SqlTraceOptions options = new SqlTraceOptions();
            // typeof(...).Name keeps the excluded name in step with the class if it is renamed;
            // SqlLoginAdd writes its own masked trace entry instead.
            options.ExcludedObjectNames = new[] { typeof(SqlLoginAdd).Name };

            SqlTrace.Enable(options);
        }
    }
}
