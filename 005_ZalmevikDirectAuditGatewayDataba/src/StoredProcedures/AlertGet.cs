/*
 * Reads a single Alert row by its Id and returns each of its columns through an out parameter of a
 * SQL CLR stored procedure. After the client version check, every out parameter gets a default.
 * One batch is built: a SELECT that assigns the row's columns to variables, plus a SET that
 * captures @@ROWCOUNT. The Id is bound as the only input, and the batch runs through the SQL
 * context pipe. Column values are copied out only when exactly one row matched, so a missing Id
 * leaves the defaults in place with count 0. Unlike AlertAdd and AlertRemove, no permission check
 * is made here.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System;
using System.Data;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AlertGet : GatewayStoredProcedure<AlertGet, AlertGet.Input, AlertGet.Output, AlertGet.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int id,
            out string name,
            out string query,
            out string template,
            out Byte type,
            out string createdBy,
            out DateTime createdOn,
            out bool enabled,
            out int eventID,
            out int count)
        {
            CheckVersion(clientVersion);
            // The defaults are assigned first because every out parameter must be set before it is
            // passed by ref and before the method returns. They are what the caller gets when no
            // row matches; note that enabled defaults to true, not false.
            count = 0;
            name = string.Empty;
            query = string.Empty;
            template = string.Empty;
            type = 0;
            createdBy = string.Empty;
            createdOn = default(DateTime);
            enabled = true;
            eventID = 0;
            // A SELECT that only assigns variables sends no result set to the client. If no row
            // matches, the variables are left untouched, and @@ROWCOUNT, read right after the
            // SELECT, tells how many rows matched the WHERE on Id.
            string sql = Build("SELECT",
                List(
                    ToSql(Variables.Name, "=", Tables.Alert.Name),
                    ToSql(Variables.Query, "=", Tables.Alert.Query),
                    ToSql(Variables.Template, "=", Tables.Alert.Template),
                    ToSql(Variables.Type, "=", Tables.Alert.Type),
                    ToSql(Variables.CreatedBy, "=", Tables.Alert.CreatedBy),
                    ToSql(Variables.CreatedOn, "=", Tables.Alert.CreatedOn),
                    ToSql(Variables.Enabled, "=", Tables.Alert.Enabled),
                    ToSql(Variables.EventID, "=", Tables.Alert.EventID)),
                "FROM", typeof(Tables.Alert),
                "WHERE", Tables.Alert.Id, "=", Variables.Id,
                "SET", Variables.Count, "=@@ROWCOUNT"); 
            
            using (SqlCommand cmd = CreateCommand(sql))
            {
                cmd.Parameters.AddRange(Parameters(new Input { Id = id }));
                Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(cmd);
                SqlHelper.GetValue<int>(cmd, Variables.Count, ref count);
                // Values are copied out only on an exact single match; with 0 rows, for example an
                // Id that does not exist, every out value keeps its default from above.
                if (count == 1)
                {
                    // Get the name column value.
                    SqlHelper.GetValue<string>(cmd, Variables.Name, ref name);
                    SqlHelper.GetValue<string>(cmd, Variables.Query, ref query);
                    SqlHelper.GetValue<string>(cmd, Variables.Template, ref template);
                    SqlHelper.GetValue<Byte>(cmd, Variables.Type, ref type);
                    SqlHelper.GetValue<string>(cmd, Variables.CreatedBy, ref createdBy);
                    SqlHelper.GetValue<DateTime>(cmd, Variables.CreatedOn, ref createdOn);
                    SqlHelper.GetValue<bool>(cmd, Variables.Enabled, ref enabled);
                    SqlHelper.GetValue<int>(cmd, Variables.EventID, ref eventID);
                }
            }
        }

        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Id,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Name,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Query,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Template,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Type,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            CreatedBy,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            CreatedOn,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Enabled,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            EventID,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Count,
        }
        public struct Input
        {
            [InputMapping(0)]
            public int Id;

            public Input(int id)
            {
                Id = id;
            }
        }
        /// <summary>
        /// The fields are declared out of index order, but each OutputMapping index still equals
        /// the position of the same-named member in Variables, from Name at 1 through Count at 9.
        /// The sizes 128 and 255 and the -1, which is the ADO.NET marker for NVarChar(max), are
        /// declared for the string outputs.
        /// </summary>
        public struct Output
        {
            [OutputMapping(2, System.Data.SqlDbType.NVarChar, -1)]
            public string Query;
            [OutputMapping(3, System.Data.SqlDbType.NVarChar, -1)]
            public string Template;

            [OutputMapping(1, System.Data.SqlDbType.NVarChar, 128)]
            public string Name;
            [OutputMapping(9, System.Data.SqlDbType.Int)]
            public int Count;
            [OutputMapping(4, System.Data.SqlDbType.TinyInt)]
            public Byte Type;
            [OutputMapping(5, System.Data.SqlDbType.NVarChar, 255)]
            public string CreatedBy;
            [OutputMapping(6, System.Data.SqlDbType.DateTime)]
            public DateTime CreatedOn;
            [OutputMapping(7, System.Data.SqlDbType.Bit)]
            public bool Enabled;
            [OutputMapping(8, System.Data.SqlDbType.Int)]
            public int EventID;
        }
    }
}
