/*
 * Exposes a SQL CLR stored procedure that returns the embedded database version as a one-row
 * result set with a single Version column, not as an output parameter.
 */
using System;
using System.Security.Principal;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class DatabaseVersionGet : GatewayStoredProcedure<DatabaseVersionGet, DatabaseVersionGet.Input, DatabaseVersionGet.Output, DatabaseVersionGet.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure()
        {
            // The version constant is formatted into a quoted SQL literal, so the caller receives
            // it as a string column rather than a typed value.
            string sql = string.Format("SELECT '{0}' AS Version", SqlHelper.EMBEDDED_DB_VERSION);

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // ExecuteAndSend runs the query and streams its single row straight back to the
                // caller through the pipe, and the using block disposes the command afterwards.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        /// <summary>
        /// Struct for holding Stored Procedure's output
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Result column 0 maps to Version through the shared version result set type.
            /// </summary>
            [Zalmevik.DirectAudit.Common.SqlClr.ColumnMapping(typeof(Zalmevik.DirectAudit.Common.SqlClr.DatabaseVersion.DatabaseVersionGetResultset), 0)]
            public string Version;
        }
        public struct Input { }
        public enum Variables { }
    }
}
