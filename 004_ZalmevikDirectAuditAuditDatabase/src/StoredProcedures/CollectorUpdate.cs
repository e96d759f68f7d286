/*
 * Records a collector's reported status in the Collector table, inserting a row for a new
 * CollectorSid or updating the existing one, and hands the affected row count back as an output
 * parameter. The stored procedure first checks the client version and fixes the update time to the
 * current UTC moment. It may also derive the startup time from a reported uptime. It then builds
 * one SQL batch with Build and binds the Input struct's fields as parameters lined up with the
 * Variables enum. Finally it runs the batch and reads the Count variable back out of the command.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Net;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using StoredProcedureAttribute = Zalmevik.DirectAudit.Common.SqlClr.StoredProcedureAttribute;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    [Obsolete("19.39.0.0")]
    public class CollectorUpdate : AuditDatabaseStoredProcedure<CollectorUpdate, CollectorUpdate.Input, CollectorUpdate.Output, CollectorUpdate.Variables>
    {
        /// <summary>
        /// Ordinals 0 through 8 pair with the first nine Variables members. The constructor fills
        /// every field so the struct can be handed to Parameters in one step.
        /// </summary>
        public struct Input
        {
            [InputMapping(ordinal: 0)]
            public byte[] CollectorSid;
            [InputMapping(ordinal: 1)]
            public string CollectorName;
            [InputMapping(ordinal: 2)]
            public string IPAddress;
            [InputMapping(ordinal: 3)]
            public int PortNumber;
            [InputMapping(ordinal: 4)]
            public int UpdateInterval;
            [InputMapping(ordinal: 5)]
            public DateTime StartupTime;
            /// <summary>
            /// Nullable because uptime is optional; when it is null, the StartupTime sent by the
            /// caller is kept.
            /// </summary>
            [InputMapping(ordinal: 6)]
            public long? UpTimeTicks;
            [InputMapping(ordinal: 7)]
            public CollectorState State;
            [InputMapping(ordinal: 8)]
            public string StateDescription;

            public Input(byte[] collectorSid, string collectorName, string ipAddress, int portNumber, int updateInterval, DateTime startupTime, long? upTimeTicks, CollectorState state, string stateDescription)
            {
                CollectorSid = collectorSid;
                CollectorName = collectorName;
                IPAddress = ipAddress;
                PortNumber = portNumber;
                UpdateInterval = updateInterval;
                StartupTime = startupTime;
                UpTimeTicks = upTimeTicks;
                State = state;
                StateDescription = stateDescription;
            }
        }

        public struct Output
        {
            [OutputMapping(ordinal: 9, dataType: System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Names the SQL variables used in the batch: the first nine are inputs mirroring Input's
        /// fields, and Count is the single output.
        /// </summary>
        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] CollectorSid,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] CollectorName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] IPAddress,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] PortNumber,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] UpdateInterval,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] StartupTime,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] UpTimeTicks,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] State,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Input)] StateDescription,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Direction.Output)] Count
        }

        /// <summary>
        /// upTimeTicks may be omitted, in which case it arrives as SQL NULL. state comes in as a
        /// byte and is cast to CollectorState when Input is built.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, 
            byte[] collectorSid, string collectorName, string ipAddress, int portNumber, int updateInterval, DateTime startupTime, [StoredProcedureParameter(HasDefaultValue = true, DefaultValue = null)]SqlInt64 upTimeTicks, byte state, string stateDescription,
            out int count)
        {
            CheckVersion(clientVersion);

            // Taken once so that the stored LastUpdateTime and the derived startup time come from
            // the same instant.
            var lastUpdateTime = DateTime.UtcNow;
            if (!upTimeTicks.IsNull)
            {
                // A reported uptime overrides the startupTime sent by the caller. For example,
                // with upTimeTicks of 36,000,000,000 (one hour at 100 ns per tick) and
                // lastUpdateTime of 12:00 UTC, startupTime becomes 11:00 UTC.
                startupTime = lastUpdateTime - TimeSpan.FromTicks(upTimeTicks.Value);
            }

            // The two time values go to Build directly rather than as Variables members. The
            // UPDATE branch leaves CollectorSid untouched because it is the key both branches
            // test. The final SET copies the row count of whichever branch ran into the Count
            // output variable.
            string code = Build(
                "IF NOT EXISTS(SELECT", Collector.CollectorSid, "FROM", typeof(Collector), "WHERE", Collector.CollectorSid, "=", Variables.CollectorSid, ")", "BEGIN",
                    "INSERT INTO", typeof(Collector), "(", List(Collector.CollectorSid, Collector.CollectorName, Collector.IPAddress, Collector.PortNumber, Collector.UpdateInterval, Collector.StartupTime, Collector.LastUpdateTime, Collector.State, Collector.StateDescription), ") VALUES(",
                        List(
                            Variables.CollectorSid, 
                            Variables.CollectorName,
                            Variables.IPAddress,
                            Variables.PortNumber,
                            Variables.UpdateInterval,
                            startupTime,
                            lastUpdateTime,
                            Variables.State,
                            Variables.StateDescription),
                    ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(Collector), "SET",
                        List(
                        ToSql(
                            Collector.CollectorName, "=", Variables.CollectorName),
                        ToSql(
                            Collector.IPAddress, "=", Variables.IPAddress),
                        ToSql(
                            Collector.PortNumber, "=", Variables.PortNumber),
                        ToSql(
                            Collector.UpdateInterval, "=", Variables.UpdateInterval),
                        ToSql(
                            Collector.LastUpdateTime, "=", lastUpdateTime),
                        ToSql(
                            Collector.StartupTime, "=", startupTime),
                        ToSql(
                            Collector.State, "=", Variables.State),
                        ToSql(
                            Collector.StateDescription, "=", Variables.StateDescription)),
                    "WHERE", Collector.CollectorSid, "=", Variables.CollectorSid,
                "END", "SET", Variables.Count, "=@@ROWCOUNT"
                );

            using (var command = CreateCommand(code))
            {
                // The parameter array from Input passes through DefineReferenceTableColumn twice,
                // linking the CollectorName and StateDescription variables to the Collector
                // columns of the same name. Input receives the possibly derived startupTime, since
                // that variable was reassigned above.
                command.Parameters.AddRange(
                    SqlHelper.DefineReferenceTableColumn(
                        SqlHelper.DefineReferenceTableColumn(
                        Parameters(new Input(collectorSid, collectorName, ipAddress, portNumber, updateInterval, startupTime, upTimeTicks.IsNull ? (long?)null : upTimeTicks.Value, (CollectorState)state, stateDescription)),
                        Variables.CollectorName, Collector.CollectorName),
                    Variables.StateDescription, Collector.StateDescription));
                SqlContext.Pipe.ExecuteAndSend(command);
                // An out parameter must be assigned before it can be passed by ref. It stays 0 if
                // GetValue leaves it unchanged.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
    }
}
