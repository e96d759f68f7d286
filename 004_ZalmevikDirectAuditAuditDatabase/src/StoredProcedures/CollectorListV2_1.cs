/*
 * Lists every collector the same way CollectorList does, but also returns each collector's
 * CollectorVersion and AuditStoreDBVersion columns. The query is a fixed string rather than one
 * assembled with Build. Because it takes no variables, no parameters are attached before it runs
 * and its rows are sent back to the client through the SQL CLR pipe.
 */
using System;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using StoredProcedureAttribute = Zalmevik.DirectAudit.Common.SqlClr.StoredProcedureAttribute;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class CollectorListV2_1 : AuditDatabaseStoredProcedure<CollectorListV2_1, CollectorListV2_1.Input, CollectorListV2_1.Output, CollectorListV2_1.Variables>
    {
        public struct Input { } public enum Variables { }
        /// <summary>
        /// Field order must track the column order in the SQL string below. There are twelve
        /// columns, with the unnamed GETUTCDATE() value in eighth place for CurrentTime.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(Collector), 0)]
            public byte[] CollectorSid;
            [ColumnMapping(typeof(Collector), 1)]
            public string CollectorName;
            [ColumnMapping(typeof(Collector), 2)]
            public string IPAddress;
            [ColumnMapping(typeof(Collector), 3)]
            public int PortNumber;
            [ColumnMapping(typeof(Collector), 4)]
            public int UpdateInterval;
            [ColumnMapping(typeof(Collector), 5)]
            public DateTime StartupTime;
            [ColumnMapping(typeof(Collector), 6)]
            public DateTime LastUpdateTime;
            [ColumnMapping]
            public DateTime CurrentTime;
            [ColumnMapping(typeof(Collector), 7)]
            public CollectorState State;
            [ColumnMapping(typeof(Collector), 8)]
            public string StateDescription;
            /// <summary>
            /// The column numbers jump from 8 to 10 here, so Collector column 9 is not part of this
            /// result.
            /// </summary>
            [ColumnMapping(typeof(Collector), 10)]
            public string CollectorVersion;
            [ColumnMapping(typeof(Collector), 11)]
            public string AuditStoreDBVersion;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            // Any column added to Output must also be added to this string at the matching
            // position, since nothing generates the string from the Collector mappings.
            var code = 
                " SELECT " +
                "  [Collector].[CollectorSid] ,  [Collector].[CollectorName] ,  [Collector].[IPAddress] ,  [Collector].[PortNumber] ,  [Collector].[UpdateInterval] ,  " +
                "[Collector].[StartupTime] ,  [Collector].[LastUpdateTime] ,  GETUTCDATE() ,  [Collector].[State] ,  [Collector].[StateDescription] ,  [Collector].[CollectorVersion] ,  [Collector].[AuditStoreDBVersion] " +
                "  FROM  [Collector] ";

            using (var command = CreateCommand(code))
                SqlContext.Pipe.ExecuteAndSend(command);
        }
    }
}
