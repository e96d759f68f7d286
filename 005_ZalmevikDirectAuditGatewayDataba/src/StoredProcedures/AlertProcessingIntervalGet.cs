/*
 * Reads the alert processing interval and its unit from the system properties in one batch, and
 * returns them only when both are found. Each property read is followed at once by a SET on the
 * Count variable from @@ROWCOUNT, so Count ends up as the number of the two reads that returned a
 * row. The stored procedure then turns that total into a 0/1 result and fills the interval outputs
 * only when both were found.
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
    public partial class AlertProcessingIntervalGet : GatewayStoredProcedure<AlertProcessingIntervalGet, AlertProcessingIntervalGet.Input, AlertProcessingIntervalGet.Output, AlertProcessingIntervalGet.Variables>
    {
        #region Stored Procedure

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion, 
            out int interval,
            out int intervalUnit,
            out int count)
        {
            // Check version
            CheckVersion(clientVersion);

            // Build command
            // name=value -> string pair
            var commandText = Build(
                BuildGetSystemProperty(SystemPropertyItem.AlertProcessingInterval, Variables.Interval,null), "SET", Variables.Count, "= @@ROWCOUNT",
                BuildGetSystemProperty(SystemPropertyItem.AlertProcessingIntervalUnit, Variables.IntervalUnit, null), "SET", Variables.Count, "=",
                Variables.Count, "+ @@ROWCOUNT"
             );


            // @@ROWCOUNT reflects only the statement just before it, so each SET on Count must
            // stay directly after its property read. Moving either one would count the wrong
            // statement.
            using (var command = CreateCommand(commandText))
            {
                //  Add parameters
                command.Parameters.AddRange(Parameters(new Input()));

                SqlContext.Pipe.ExecuteAndSend(command);

                //  Get output
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);

                // Both outputs are zeroed first, so the caller gets 0 for each when the properties
                // are incomplete.
                interval = 0;
                intervalUnit = 0;

                // Example: if both properties are present, Count is 1 + 1 = 2, so both values are
                // read and count becomes 1. If only one is present, Count is 1, the else branch
                // reports 0, and interval and intervalUnit stay 0.
                if (count == 2)
                {

                    SqlHelper.GetValue(command, Variables.Interval, ref interval);
                    SqlHelper.GetValue(command, Variables.IntervalUnit, ref intervalUnit);
                    count = 1;
                }
                else
                {
                    count = 0;
                }
            }
        }
        #endregion // StoredProcedure

        public struct Output
        {
            [OutputMapping(0, SqlDbType.Int)]
            public int Interval;
            [OutputMapping(1, SqlDbType.Int)]
            public int IntervalUnit;
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Each member's value matches an OutputMapping index on Output: Interval is 0,
        /// IntervalUnit is 1 and Count is 2.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Output)]
            Interval = 0,
            [Variable(Direction.Output)]
            IntervalUnit = 1,
            [Variable(Direction.Output)]
            Count = 2,
        }
        /// <summary>
        /// Empty because the batch takes no input values, though Parameters still receives an
        /// instance of it.
        /// </summary>
        public struct Input { }
    }
}
