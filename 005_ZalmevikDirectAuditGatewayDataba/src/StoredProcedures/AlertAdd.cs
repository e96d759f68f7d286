/*
 * Inserts one row into the Alert table from a SQL CLR stored procedure and returns the new row's
 * identity and the affected row count through out parameters. StoredProcedure checks the client
 * version and the CanManageAlerts permission, then builds one batch holding an INSERT and two SET
 * statements. It binds the eight inputs as parameters, runs the batch through the SQL context pipe
 * and reads the two output variables back. The Variables enum names every batch variable with its
 * direction, while Input and Output carry the values; their mapping indices equal the positions of
 * the same-named members in Variables.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System;
using System.Data;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AlertAdd : GatewayStoredProcedure<AlertAdd, AlertAdd.Input, AlertAdd.Output, AlertAdd.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string name, string query, string template,
            byte type, string createdBy, DateTime createdOn, bool enabled, int eventID,
            out int id,
            out int count)
        {
            // The version check runs before the permission check and before any SQL is built.
            CheckVersion(clientVersion);
            if (!CanManageAlerts)
            {
                RaiseUnauthorizedException("You have no permission to execute AlertAdd stored procedure.");
            }

            // The batch captures @@ROWCOUNT in the SET directly after the INSERT, because any
            // later statement, such as the SET of Id, would reset it. SCOPE_IDENTITY() then yields
            // the identity created by this INSERT in the current scope, so rows inserted by
            // triggers elsewhere do not change it. The column list and the value list must stay in
            // the same order, Name through EventID, or values land in the wrong columns.
            string sql = Build("INSERT INTO", typeof(Tables.Alert), "(",
                List( Tables.Alert.Name, Tables.Alert.Query, Tables.Alert.Template,
                    Tables.Alert.Type, Tables.Alert.CreatedBy, Tables.Alert.CreatedOn,
                    Tables.Alert.Enabled, Tables.Alert.EventID),
                ") VALUES (",
                List(Variables.Name, Variables.Query, Variables.Template,
                    Variables.Type, Variables.CreatedBy, Variables.CreatedOn, 
                    Variables.Enabled, Variables.EventID),
                ")", "SET", Variables.Count, "=@@ROWCOUNT", "SET", Variables.Id, "=SCOPE_IDENTITY()");
            
            using (SqlCommand cmd = CreateCommand(sql))
            {
                // Input's fields are numbered 0 to 7 in the same order as the value list, and each
                // variable is paired with the Alert column it fills.
                cmd.Parameters.AddRange(
                    Parameters(new Input(name, query, template, type, createdBy, createdOn, enabled, eventID))
                        .DefineReferenceTableColumn(Variables.Name, Tables.Alert.Name)
                        .DefineReferenceTableColumn(Variables.Query, Tables.Alert.Query)
                        .DefineReferenceTableColumn(Variables.Template, Tables.Alert.Template)
                        .DefineReferenceTableColumn(Variables.Type, Tables.Alert.Type)
                        .DefineReferenceTableColumn(Variables.CreatedBy, Tables.Alert.CreatedBy)
                        .DefineReferenceTableColumn(Variables.CreatedOn, Tables.Alert.CreatedOn)
                        .DefineReferenceTableColumn(Variables.Enabled, Tables.Alert.Enabled)
                        .DefineReferenceTableColumn(Variables.EventID, Tables.Alert.EventID));
                Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(cmd);
                // The out parameters are set to 0 here because C# requires them to be assigned
                // before they can be passed by ref to GetValue.
                count = 0;
                id = 0;
                // Count holds the number of rows inserted, 1 for this single-row insert, and Id
                // holds the new identity value.
                SqlHelper.GetValue<int>(cmd, Variables.Count, ref count);
                SqlHelper.GetValue<int>(cmd, Variables.Id, ref id);
            }
        }

        /// <summary>
        /// Order matters: positions 0 to 7 are the inputs and match InputMapping 0 to 7, while Id
        /// and Count at positions 8 and 9 match the OutputMapping indices in Output.
        /// </summary>
        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Name,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Query,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Template,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Type,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            CreatedBy,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            CreatedOn,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Enabled,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            EventID,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Id,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Count,
        }
        public struct Input
        {
            [InputMapping(0)]
            public string Name;
            [InputMapping(1)]
            public string Query;
            [InputMapping(2)]
            public string Template;
            [InputMapping(3)]
            public byte Type;
            [InputMapping(4)]
            public string CreatedBy;
            [InputMapping(5)]
            public DateTime CreatedOn;
            [InputMapping(6)]
            public bool Enabled;
            [InputMapping(7)]
            public int EventID;

            public Input(string name, string query, string template, byte type, string createdBy, DateTime createdOn, bool enabled, int eventID)
            {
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
        public struct Output
        {
            [OutputMapping(8, System.Data.SqlDbType.Int)]
            public int Id;
            [OutputMapping(9, System.Data.SqlDbType.Int)]
            public int Count;
        }
    }
}
