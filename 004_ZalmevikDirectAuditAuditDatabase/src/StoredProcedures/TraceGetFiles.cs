/*
 * Reports the trace files known to SqlTrace after the client version check. SqlTrace.GetTraceFiles
 * does the work, and the Output struct maps TraceFile to column 0 of the
 * SqlTrace.TraceGetFilesResultset layout.
 */
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class TraceGetFiles:
        AuditDatabaseStoredProcedure<TraceGetFiles, TraceGetFiles.Input, TraceGetFiles.Output, TraceGetFiles.Variables>
    {
        public struct Input { } public enum Variables { }
        public struct Output
        {
            [ColumnMapping(typeof(SqlTrace.TraceGetFilesResultset), 0)]
            public string TraceFile;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            SqlTrace.GetTraceFiles();
        }
    }
}
