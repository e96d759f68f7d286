/*
 * Exports traced activity to a file, filtered by a time window, by session login names and by host
 * names. The procedure only checks the client version and hands its five arguments to
 * SqlTrace.Export in the order received. The Input struct mirrors those arguments so a caller can
 * build them, and each field is mapped by ordinal to the matching Variables member.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class TraceExport:
        AuditDatabaseStoredProcedure<TraceExport, TraceExport.Input, TraceExport.Output, TraceExport.Variables>
    {
        public struct Output { }
        public struct Input
        {
            [InputMapping((int)Variables.TraceFile)]
            public string TraceFile;

            [InputMapping((int)Variables.FromDateTime)]
            public DateTime FromDateTime;

            [InputMapping((int)Variables.ToDateTime)]
            public DateTime ToDateTime;

            [InputMapping((int)Variables.SessionLoginNames)]
            public string SessionLoginNames;

            [InputMapping((int)Variables.HostNames)]
            public string HostNames;

            /// <summary>
            /// The constructor sets all five fields, as a C# struct constructor must; its argument
            /// order matches the Variables order.
            /// </summary>
            public Input(string traceFile, DateTime fromDateTime, DateTime toDateTime, string sessionLoginNames, string hostNames)
            {
                TraceFile = traceFile;
                FromDateTime = fromDateTime;
                ToDateTime = toDateTime;
                SessionLoginNames = sessionLoginNames;
                HostNames = hostNames;
            }
        }

        public enum Variables
        {
            /// <summary>
            /// The member order here gives the ordinals that the InputMapping attributes cast to,
            /// so inserting or reordering members shifts every mapping after it.
            /// </summary>
            [Variable(Direction.Input)] TraceFile,
            [Variable(Direction.Input)] FromDateTime,
            [Variable(Direction.Input)] ToDateTime,
            [Variable(Direction.Input)] SessionLoginNames,
            [Variable(Direction.Input)] HostNames
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, string traceFile, DateTime fromDateTime, DateTime toDateTime, string sessionLoginNames, string hostNames)
        {
            CheckVersion(clientVersion);

            // The arguments pass through unchanged; this method does no null or range check before
            // the call.
            SqlTrace.Export(traceFile, fromDateTime, toDateTime, sessionLoginNames, hostNames);
        }
    }
}
