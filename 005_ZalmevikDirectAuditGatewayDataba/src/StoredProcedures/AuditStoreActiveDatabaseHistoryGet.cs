/*
 * Reports when a database, identified by Guid, became active in an audit store and when that
 * period ended, together with how many activation rows it has there. A single SELECT assigns the
 * start time from the Guid's own history rows and takes the end time from the store's first
 * activation after the Guid's latest one; @@ROWCOUNT then gives the row count. The stored
 * procedure binds store Id and Guid through the Input struct, runs the batch in the caller's
 * context and reads Count first. The two times are read back only when Count is above zero. The
 * output order values follow the Variables positions 2 to 4.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Get the active time range of a set history
    /// </summary>
    public class AuditStoreActiveDatabaseHistoryGet : GatewayStoredProcedure<AuditStoreActiveDatabaseHistoryGet,
        AuditStoreActiveDatabaseHistoryGet.Input,
        AuditStoreActiveDatabaseHistoryGet.Output, 
        AuditStoreActiveDatabaseHistoryGet.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,

            [Variable(Direction.Input)]
            Guid,

            [Variable(Direction.Output)]
            ActiveStartTime,

            [Variable(Direction.Output)]
            ActiveEndTime,

            [Variable(Direction.Output)]
            Count,
        }

        public struct Input
        {
            [InputMapping(order: 0)]
            public int AuditStoreId;

            [InputMapping(order: 1)]
            public Guid Guid;

            public Input(
                int auditStoreId,
                Guid guid)
            {
                this.AuditStoreId = auditStoreId;
                this.Guid = guid;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Start and end are mapped as SQL datetime, which cannot hold values below
            /// SqlDateTime.MinValue; this is why the defaults below use that value rather than
            /// DateTime.MinValue.
            /// </summary>
            [OutputMapping(order: 2, type: System.Data.SqlDbType.DateTime)]
            public DateTime ActiveStartTime;

            [OutputMapping(order: 3, type: System.Data.SqlDbType.DateTime)]
            public DateTime ActiveEndTime;

            /// <summary>
            /// Count holds the number of history rows matched for this Guid and store, not a flag.
            /// </summary>
            [OutputMapping(order: 4, type: System.Data.SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int auditStoreId,
            Guid guid,
            out DateTime activeStartTime,
            out DateTime activeEndTime,
            out int count)
        {
            CheckVersion(clientVersion);

            // These defaults are what the caller receives when the Guid has no history in the
            // store, because the time outputs are then never read back.
            count = 0;
            // SqlDateTime.MinValue.Value is the smallest datetime SQL Server accepts, so it serves
            // as the "no time" marker.
            activeStartTime = activeEndTime = SqlDateTime.MinValue.Value;

            // The outer SELECT walks the Guid's rows in ascending ActiveTime order, so the start
            // variable keeps the latest activation. The subquery finds the earliest ActiveTime in
            // the same store that is later than that latest activation, which is when another
            // activation followed. With rows A at t1, B at t2, A at t3 and B at t4, querying A
            // gives Count 2, start t3 and end t4. When nothing follows t3, the end variable is
            // NULL in SQL.
            string expression = Build(
                                "SELECT",
                                Variables.ActiveStartTime,
                                "=",
                                Tables.AuditStoreActiveDatabaseHistory.ActiveTime,
                                ",",
                                Variables.ActiveEndTime,
                                "=",
                                "(",
                                "SELECT TOP 1",
                                Tables.AuditStoreActiveDatabaseHistory.ActiveTime,
                                "FROM",
                                typeof(Tables.AuditStoreActiveDatabaseHistory),
                                "WHERE",
                                Tables.AuditStoreActiveDatabaseHistory.ActiveTime,
                                ">",
                                "(",
                                "SELECT MAX(",
                                Tables.AuditStoreActiveDatabaseHistory.ActiveTime,
                                ")",
                                "FROM",
                                typeof(Tables.AuditStoreActiveDatabaseHistory),
                                "WHERE",
                                Tables.AuditStoreActiveDatabaseHistory.Guid,
                                "=",
                                Variables.Guid,
                                "AND",
                                Tables.AuditStoreActiveDatabaseHistory.AuditStoreId,
                                "=",
                                Variables.AuditStoreId,
                                ")",
                                "AND",
                                Tables.AuditStoreActiveDatabaseHistory.AuditStoreId,
                                "=",
                                Variables.AuditStoreId,
                                "ORDER BY",
                                Tables.AuditStoreActiveDatabaseHistory.ActiveTime,
                                "ASC",
                                ")",
                                "FROM",
                                typeof(Tables.AuditStoreActiveDatabaseHistory),
                                "WHERE",
                                Tables.AuditStoreActiveDatabaseHistory.Guid,
                                "=",
                                Variables.Guid,
                                "AND",
                                Tables.AuditStoreActiveDatabaseHistory.AuditStoreId,
                                "=",
                                Variables.AuditStoreId,
                                "ORDER BY",
                                Tables.AuditStoreActiveDatabaseHistory.ActiveTime,
                                "ASC",
                                "SET",
                                Variables.Count,
                                "=@@ROWCOUNT");

            using (SqlCommand command = CreateCommand(expression))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, guid)));
                SqlContext.Pipe.ExecuteAndSend(command);

                // Count is read first because it alone tells whether the time variables were ever
                // assigned.
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // With zero matched rows the SELECT assigned nothing, so the time outputs keep
                // their SqlDateTime.MinValue defaults instead of being read from unassigned
                // variables.
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.ActiveStartTime, ref activeStartTime);
                    SqlHelper.GetValue(command, Variables.ActiveEndTime, ref activeEndTime);
                }
            }
        }
    }
}
