/*
 * Turns off SqlTrace tracing after the client version check. All the work is in SqlTrace.Disable;
 * the empty Input, Output and Variables types only fill the base class's type parameters.
 */
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class TraceDisable:
        AuditDatabaseStoredProcedure<TraceDisable, TraceDisable.Input, TraceDisable.Output, TraceDisable.Variables>
    {
        public struct Input { } public struct Output { } public enum Variables { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            SqlTrace.Disable();
        }
    }
}
