/*
 * Overwrites every editable column of one Alert row, chosen by Id, for callers allowed to manage
 * alerts, and reports how many rows the UPDATE changed. The batch sets Name, Query, Template,
 * Type, CreatedBy, CreatedOn, Enabled and EventID from the same-named variables, then stores
 * @@ROWCOUNT in Count right after. Parameters are built from an Input value, and each
 * column-writing parameter is paired with its Alert column through
 * SqlHelper.DefineReferenceTableColumn. The resulting array is attached to the command before it
 * runs, and Count is read back into the out parameter.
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
    public class AlertUpdate : GatewayStoredProcedure<AlertUpdate, AlertUpdate.Input, AlertUpdate.Output, AlertUpdate.Variables>
    {
        #region Stored Procedure

        /// <summary>
        /// No column is optional. All eight are written on every call, so callers must pass the
        /// current value of any field they do not mean to change.
        /// </summary>
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int id,
            string name,
            string query,
            string template,
            byte type,
            string createdBy,
            System.DateTime createdOn,
            bool enabled,
            int eventID,
            out int count)
        {
            // Check version
            CheckVersion(clientVersion);

            // Authorize this user, sp must be executed using user context
            if (CanManageAlerts == false)
                RaiseUnauthorizedException(
                    "You have no permission to execute AlertUpdate stored procedure.");

            // Build command
            var commandText = Build(
                    "UPDATE", typeof(Alert),
                    "SET", List(
                        ToSql(Alert.Name, "=", Variables.Name),
                        ToSql(Alert.Query, "=", Variables.Query),
                        ToSql(Alert.Template, "=", Variables.Template),
                        ToSql(Alert.Type, "=", Variables.Type),
                        ToSql(Alert.CreatedBy, "=", Variables.CreatedBy),
                        ToSql(Alert.CreatedOn, "=", Variables.CreatedOn),
                        ToSql(Alert.Enabled, "=", Variables.Enabled),
                        ToSql(Alert.EventID, "=", Variables.EventID)
                    ),
                    "WHERE", Alert.Id, "=", Variables.Id,
                    "SET", Variables.Count, "=@@ROWCOUNT"
                );

            // Get request data
            using (var command = CreateCommand(commandText))
            {
                // Add parameters
                var parameters = Parameters(new Input(
                        id,
                        name,
                        query,
                        template,
                        type,
                        createdBy,
                        createdOn,
                        enabled,
                        eventID
                ));

                // Bind parameters to the columns they update
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.Name, Alert.Name);
                // Each call's result replaces parameters, so every pairing must go through this
                // reassignment to reach the command. Id is not paired because it is only compared
                // in the WHERE clause.
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.Query, Alert.Query);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.Template, Alert.Template);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.Type, Alert.Type);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.CreatedBy, Alert.CreatedBy);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.CreatedOn, Alert.CreatedOn);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.Enabled, Alert.Enabled);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.EventID, Alert.EventID);

                // The array is added only after the last pairing, so the command receives it as it
                // stands after all eight calls.
                command.Parameters.AddRange(parameters);

                // Run command
                SqlContext.Pipe.ExecuteAndSend(command);

                // Get output
                count = 0;
                // count is the UPDATE's @@ROWCOUNT; for example, it is 0 when no Alert row has the
                // given Id.
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
        #endregion // StoredProcedure

        /// <summary>
        /// The field order and InputMapping indices 0–8 follow the constructor's parameter order
        /// and the Variables values. Changing one means changing the others in step.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public int Id;
            [InputMapping(1)]
            public string Name;
            [InputMapping(2)]
            public string Query;
            [InputMapping(3)]
            public string Template;
            [InputMapping(4)]
            public byte Type;
            [InputMapping(5)]
            public string CreatedBy;
            [InputMapping(6)]
            public System.DateTime CreatedOn;
            [InputMapping(7)]
            public bool Enabled;
            [InputMapping(8)]
            public int EventID;

            /// <summary>
            /// Assigns all nine fields, as a struct constructor must before it returns.
            /// </summary>
            public Input(int id, string name, string query, string template, byte type, string createdBy, System.DateTime createdOn, bool enabled, int eventID)
            {
                Id = id;
                Name = name;
                Query = query;
                Template = template;
                Type = type;
                CreatedBy = createdBy;
                CreatedOn = createdOn;
                Enabled = enabled;
                EventID = eventID;
            }
        }

        /// <summary>
        /// Count maps to index 9, right after the nine inputs, which matches Variables.Count.
        /// </summary>
        public struct Output
        {
            [OutputMapping(9, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Each member's numeric value is the index used by InputMapping or OutputMapping. Id
        /// through EventID are inputs 0–8, and Count is the only output, at 9.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id = 0,
            [Variable(Direction.Input)]
            Name = 1,
            [Variable(Direction.Input)]
            Query = 2,
            [Variable(Direction.Input)]
            Template = 3,
            [Variable(Direction.Input)]
            Type = 4,
            [Variable(Direction.Input)]
            CreatedBy = 5,
            [Variable(Direction.Input)]
            CreatedOn = 6,
            [Variable(Direction.Input)]
            Enabled = 7,
            [Variable(Direction.Input)]
            EventID = 8,
            [Variable(Direction.Output)]
            Count = 9,
        }
    }
}
