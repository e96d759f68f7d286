/*
 * Writes three reporting synchronization settings into the system properties in one generated
 * T-SQL batch, and reports whether each write affected a row. The client version is checked first,
 * then CanManageReporting gates the call before any SQL is built. Build joins
 * BuildSetSystemProperty fragments with SET statements that add each fragment's @@ROWCOUNT into
 * the Count variable. The Input struct carries the three argument values into the command
 * parameters, and Count is read back after SqlContext.Pipe.ExecuteAndSend.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class ReportingSyncFrequencySet : GatewayStoredProcedure<
        ReportingSyncFrequencySet,
        ReportingSyncFrequencySet.Input,
        ReportingSyncFrequencySet.Output,
        ReportingSyncFrequencySet.Variables>
    {
        // This enum defines all the variables used
        // This maps 1 to 1 to the Input and Output structures
        // I.e. Input.Version -> Variables.Version, Output.Version -> Variables.Version
        public enum Variables
        {
            [Variable(Direction.Input)] Interval,
            [Variable(Direction.Input)] IntervalUnit,
            [Variable(Direction.Input)] Schedule,
            /// <summary>
            /// Count is the only output. Inside the batch it collects row counts; afterwards it is
            /// reduced to a 1-or-0 flag.
            /// </summary>
            [Variable(Direction.Output)] Count,
        }

        // This struct defines the input parameters
        public struct Input
        {
            [InputMapping((int) Variables.Interval)]
            public int Interval;

            [InputMapping((int) Variables.IntervalUnit)]
            public int IntervalUnit;

            [InputMapping((int) Variables.Schedule)]
            public int Schedule;

            public Input(int interval, int intervalUnit, int schedule)
            {
                Interval = interval;
                IntervalUnit = intervalUnit;
                Schedule = schedule;
            }
        }

        // This struct defines the output parameters
        public struct Output
        {
            [OutputMapping((int) Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion,
                                           int interval,
                                           int intervalUnit,
                                           int schedule,
                                           out int count)
        {
            // Runs before the permission check and before any SQL is generated.
            CheckVersion(clientVersion);

            // Reporting database management is restricted.
            if (!CanManageReporting)
            {
                // Reached only when CanManageReporting is false, before any batch is built or
                // executed.
                RaiseUnauthorizedException("You have no permission to execute ReportingSyncFrequencySet stored procedure.");
            }

            // Generate the stored procedure
            string storedProcedure = Build(
                BuildSetSystemProperty(SystemPropertyItem.ReportingSyncInterval, Variables.Interval, null),
                "SET", Variables.Count, "= @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.ReportingSyncIntervalUnit, Variables.IntervalUnit, null),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.ReportingSyncSchedule, Variables.Schedule, null),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT");

            // Create and execute the command
            using (SqlCommand command = CreateCommand(storedProcedure))
            {
                // A new Input built from the method arguments supplies values for the Interval,
                // IntervalUnit and Schedule variables that the generated batch refers to.
                command.Parameters.AddRange(
                    Parameters(new Input(interval, intervalUnit, schedule))
                );
                SqlContext.Pipe.ExecuteAndSend(command);

                // Retrieve the output parameters
                count = 0;
                // Count holds the sum of the three @@ROWCOUNT values, and the next line turns it
                // into a flag. If each write affects one row, the sum is 3 and 1 is returned; a
                // sum of 2 returns 0. The Get procedure instead returns the raw sum whenever it is
                // not 3.
                SqlHelper.GetValue(command, Variables.Count, ref count);

                // 1 if all settings were updated, 0 otherwise
                count = count == 3 ? 1 : 0;
            }
        }
    }
}
