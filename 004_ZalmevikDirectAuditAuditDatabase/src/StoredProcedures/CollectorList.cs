/*
 * Returns every row of the Collector table to the calling client as one result set. Once the
 * client version passes CheckVersion, the procedure uses Build to assemble a SELECT of nine
 * Collector columns plus the server's current UTC time. It runs the query and streams the rows
 * straight back through the SQL CLR pipe. The Output struct describes the shape of that result
 * column by column.
 */
using System;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using StoredProcedureAttribute = Zalmevik.DirectAudit.Common.SqlClr.StoredProcedureAttribute;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    [Obsolete("19.39.0.0")]
    public class CollectorList : AuditDatabaseStoredProcedure<CollectorList, CollectorList.Input, CollectorList.Output, CollectorList.Variables>
    {
        public struct Input { } public enum Variables { }
        /// <summary>
        /// Fields are declared in the same order as the SELECT list, so each field lines up with
        /// one result column. The second attribute argument numbers the Collector column that field
        /// reads.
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
            /// <summary>
            /// No table is named here because this column comes from GETUTCDATE() in the query, not
            /// from Collector.
            /// </summary>
            [ColumnMapping]
            public DateTime CurrentTime;
            [ColumnMapping(typeof(Collector), 7)]
            public CollectorState State;
            [ColumnMapping(typeof(Collector), 8)]
            public string StateDescription;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            var code = Build(
                    "SELECT",
                        List(Collector.CollectorSid, Collector.CollectorName, Collector.IPAddress,
                            Collector.PortNumber,
                            Collector.UpdateInterval, Collector.StartupTime, Collector.LastUpdateTime, "GETUTCDATE()",
                            Collector.State, Collector.StateDescription),
                    "FROM", typeof(Collector));

            using (var command = CreateCommand(code))
            {
                // Input has no fields, so this adds whatever Parameters derives from an empty
                // struct; the SELECT itself refers to no variables.
                command.Parameters.AddRange(Parameters(new Input()));
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
