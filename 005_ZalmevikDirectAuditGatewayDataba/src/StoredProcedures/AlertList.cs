/*
 * Streams every row of the Alert table to the calling client through the SQL context pipe, after
 * the client version check, with no parameters and no permission check. Output describes the row
 * shape by mapping its fields to Alert columns 0 to 8. Input and Variables stay empty because the
 * query takes no values.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class AlertList : GatewayStoredProcedure<AlertList, AlertList.Input, AlertList.Output, AlertList.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);
#pragma warning disable 0618
            // Warning 0618, which reports use of an obsolete member, is silenced around both the
            // SQL build and the command creation, so those lines compile without it.
            string sql = Build("SELECT", AllColumns, "FROM", typeof(Tables.Alert));
#pragma warning restore 0618

#pragma warning disable 0618
            using (SqlCommand cmd = CreateCommand(sql))
            {
                 // ExecuteAndSend writes the selected rows straight to the client as a result set,
                 // so no values are read back here.
                 Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(cmd);
            }
#pragma warning restore 0618
        }

        public struct Output
        {
            [ColumnMapping(typeof(Tables.Alert), 0)]
            public int Id;
            [ColumnMapping(typeof(Tables.Alert), 1)]
            public string Name;
            [ColumnMapping(typeof(Tables.Alert), 2)]
            public string Query;
            [ColumnMapping(typeof(Tables.Alert), 3)]
            public string Template;
            [ColumnMapping(typeof(Tables.Alert), 4)]
            public Byte Type;
            [ColumnMapping(typeof(Tables.Alert), 5)]
            public string CreatedBy;
            [ColumnMapping(typeof(Tables.Alert), 6)]
            public DateTime CreatedOn;
            [ColumnMapping(typeof(Tables.Alert), 7)]
            public bool Enabled;
            [ColumnMapping(typeof(Tables.Alert), 8)]
            public int EventID;
        }
        public struct Input { }
        public enum Variables { }
    }
}
