/*
 * Writes the alert processing interval and its unit into the system properties, for callers
 * allowed to manage alerts. The batch runs one property write per value, and each write is
 * followed by a SET that adds that write's @@ROWCOUNT into the Count variable. The stored
 * procedure then turns the total into 1 when both writes touched a row and 0 otherwise. Input
 * carries the two values at indices 0 and 1, which Variables and the mapping attributes share,
 * with Count at 2.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;

using Zalmevik.DirectAudit.GatewayDatabase;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AlertProcessingIntervalSet : GatewayStoredProcedure<AlertProcessingIntervalSet, AlertProcessingIntervalSet.Input, AlertProcessingIntervalSet.Output, AlertProcessingIntervalSet.Variables>
    {
        #region Stored Procedure

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int interval,
            int intervalUnit,
            out int count)
        {
            // Check version
            CheckVersion(clientVersion);

            // The permission check runs after the version check and before the batch is built or
            // executed.
            if (CanManageAlerts == false)
                RaiseUnauthorizedException(
                    "You have no permission to execute AlertProcessingIntervalSet stored procedure.");

            // Build command
            // name=value -> string pair
            var commandText = Build(
                BuildSetSystemProperty(SystemPropertyItem.AlertProcessingInterval, Variables.Interval, null), "SET", Variables.Count, "= @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.AlertProcessingIntervalUnit, Variables.IntervalUnit, null), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT"
              );

            // Each SET on Count must directly follow its write, so that @@ROWCOUNT belongs to that
            // write and not to the previous SET.
            using (var command = CreateCommand(commandText))
            {
                //  Add parameters
                command.Parameters.AddRange(Parameters(new Input(
                        interval,
                        intervalUnit
                        )));

                SqlContext.Pipe.ExecuteAndSend(command);

                //  Get output
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);

                // Example: if both writes affect one row each, the total is 2 and the result is 1.
                // If one write affects no row, the total is 1 and the result is 0, even though the
                // other write has already run in the same batch.
                count = (count == 2) ? 1 : 0;
            }
        }
        #endregion // StoredProcedure

        public struct Input
        {
            [InputMapping(0)]
            public int Interval;
            [InputMapping(1)]
            public int IntervalUnit;

            public Input(int interval, int intervalUnit)
            {
                Interval = interval;
                IntervalUnit = intervalUnit;
            }
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Interval = 0,
            [Variable(Direction.Input)]
            IntervalUnit = 1,
            [Variable(Direction.Output)]
            Count = 2,
        }
    }

}
