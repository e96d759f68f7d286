/*
 * Reads three reporting synchronization settings (interval, interval unit and schedule) from the
 * system properties in one generated T-SQL batch. It returns them as output parameters, together
 * with a count that shows whether all three were found. Build joins BuildGetSystemProperty
 * fragments with SET statements that add each fragment's @@ROWCOUNT into the Count variable. The
 * batch runs through SqlContext.Pipe.ExecuteAndSend, and afterwards SqlHelper.GetValue reads each
 * output back by its Variables member.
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
    public class ReportingSyncFrequencyGet : GatewayStoredProcedure<
        ReportingSyncFrequencyGet,
        ReportingSyncFrequencyGet.Input,
        ReportingSyncFrequencyGet.Output,
        ReportingSyncFrequencyGet.Variables>
    {
        // This struct defines the output parameters
        public struct Output
        {
            /// <summary>
            /// These literal indexes 0 to 3 must equal the ordinals of Interval, IntervalUnit,
            /// Schedule and Count in Variables. If that enum is reordered, fields get paired with
            /// the wrong parameters.
            /// </summary>
            [OutputMapping(0, SqlDbType.Int)]
            public int Interval;

            [OutputMapping(1, SqlDbType.Int)]
            public int IntervalUnit;

            [OutputMapping(2, SqlDbType.Int)]
            public int Schedule;

            [OutputMapping(3, SqlDbType.Int)]
            public int Count;
        }

        // This enum defines all the variables used
        // This maps 1 to 1 to the Input and Output structures
        // I.e. Input.Version -> Variables.Version, Output.Version -> Variables.Version
        public enum Variables
        {
            [Variable(Direction.Output)] Interval,
            [Variable(Direction.Output)] IntervalUnit,
            [Variable(Direction.Output)] Schedule,
            [Variable(Direction.Output)] Count,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion,
             out int interval,
             out int intervalUnit,
             out int schedule,
             out int count)
        {
            CheckVersion(clientVersion);

            // Generate the stored procedure
            string storedProcedure = Build(
                BuildGetSystemProperty(SystemPropertyItem.ReportingSyncInterval, Variables.Interval, null),
                "SET", Variables.Count, "= @@ROWCOUNT",
                BuildGetSystemProperty(SystemPropertyItem.ReportingSyncIntervalUnit, Variables.IntervalUnit, null),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildGetSystemProperty(SystemPropertyItem.ReportingSyncSchedule, Variables.Schedule, null),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT");

            // Create and execute the command
            using (SqlCommand command = CreateCommand(storedProcedure))
            {
                command.Parameters.AddRange(Parameters(default(Input)));
                // ExecuteAndSend runs the batch and forwards any results to the client. Output
                // parameter values can only be read once this call has finished.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Retrieve the output parameters
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);

                // These defaults are returned whenever a setting is missing; every out parameter
                // must be assigned before the method returns.
                interval = 0;
                intervalUnit = 0;
                schedule = 0;

                // Unpack Output parameters only if all settings are present in the Reporting database
                if (count == 3)
                {
                    // Values are unpacked only when the three @@ROWCOUNT values add up to 3. For
                    // example, if the schedule property is absent, count is 1 + 1 + 0 = 2, all
                    // three values stay 0, and 2 is returned as the count.
                    SqlHelper.GetValue(command, Variables.Interval, ref interval);
                    SqlHelper.GetValue(command, Variables.IntervalUnit, ref intervalUnit);
                    SqlHelper.GetValue(command, Variables.Schedule, ref schedule);

                    // A total of 3 is reduced to 1; any other total is returned unchanged.
                    count = 1;
                }
            }
        }
        public struct Input { }
    }
}
