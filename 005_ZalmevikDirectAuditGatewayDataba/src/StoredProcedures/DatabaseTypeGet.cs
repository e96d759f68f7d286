/*
 * Exposes a SQL CLR stored procedure that reports a database type through one integer output
 * parameter, which is always set to 0. The Output struct maps that value to parameter position 0
 * as SQL int, and the Variables enum declares it as an output. Input is empty because the
 * procedure takes no arguments.
 */
using System;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class DatabaseTypeGet : GatewayStoredProcedure<DatabaseTypeGet, DatabaseTypeGet.Input, DatabaseTypeGet.Output, DatabaseTypeGet.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            out int type)
        {
            // The out parameter must be assigned on every path; the constant 0 is the only value
            // this procedure ever reports.
            type = 0;
        }

        /// <summary>
        /// Struct for holding Stored Procedure's output
        /// </summary>
        public struct Output
        {
            [Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(0, SqlDbType.Int)]
            public int Type;
        }

        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Type,
        }
        public struct Input { }
    }
}
