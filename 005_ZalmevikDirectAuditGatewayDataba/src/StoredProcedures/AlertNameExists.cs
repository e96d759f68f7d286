/*
 * Answers whether an alert with a given name is already stored. One T-SQL batch tests the Alert
 * table for a row whose Name equals the Name variable and sets the Exists variable to 1 or 0. The
 * stored procedure then reads that variable back into its out parameter. The Input, Output and
 * Variables types describe the parameters by index, so Variables.Name (0) pairs with
 * InputMapping(0) and Variables.Exists (1) pairs with OutputMapping(1).
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;

using Zalmevik.DirectAudit.GatewayDatabase;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AlertNameExists : GatewayStoredProcedure<AlertNameExists, AlertNameExists.Input, AlertNameExists.Output, AlertNameExists.Variables>
    {
        #region Stored Procedure

        /// <summary>
        /// The check is an equality test on Name, so the answer is true as soon as one matching row
        /// exists, however many rows share that name.
        /// </summary>
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string name,
            out bool exists)
        {
            // Check version
            CheckVersion(clientVersion);

            // Build command
            var commandText = Build(
                "IF EXISTS(SELECT", Alert.Name,
                "FROM", typeof(Alert),
                "WHERE", Alert.Name, "=", Variables.Name, ")",
                "SET", Variables.Exists, "=", "1", "ELSE",
                "SET", Variables.Exists, "=", "0"
            );

            // Get request data
            using (var command = CreateCommand(commandText))
            {
                // Add parameters
                command.Parameters.AddRange(Parameters(new Input(name)));

                // Run command
                SqlContext.Pipe.ExecuteAndSend(command);

                // Get output
                exists = false;
                // exists is set to false first because a ref argument must be definitely assigned.
                // False is also what the caller gets if GetValue leaves it unchanged.
                SqlHelper.GetValue(command, Variables.Exists, ref exists);
            }
        }
        #endregion // StoredProcedure

        public struct Input
        {
            [InputMapping(0)]
            public string Name;

            public Input(string name)
            {
                Name = name;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Exists;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Name = 0,
            [Variable(Direction.Output)]
            Exists = 1,
        }
    }
}
