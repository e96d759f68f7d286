/*
 * Returns every audit store site row to the caller as a result set with store id, name and type.
 * After the version check, it builds a parameterless SELECT and sends its rows directly through
 * the SQL CLR pipe, so nothing comes back through out parameters.
 */
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class AuditStoreSiteGetAll : GatewayStoredProcedure<AuditStoreSiteGetAll, AuditStoreSiteGetAll.Input, AuditStoreSiteGetAll.Output, AuditStoreSiteGetAll.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            // Rows with higher Type values come first, then ascending store id within a type. For
            // example, (type 1, id 7) precedes (type 0, id 2).
            string sql = Build(
                "SELECT", List(AuditStoreSite.AuditStoreId, AuditStoreSite.Name, AuditStoreSite.Type), "FROM", typeof(AuditStoreSite), "ORDER BY ", AuditStoreSite.Type, "DESC, ", AuditStoreSite.AuditStoreId, "ASC"
            );

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        /// Column positions 0 to 2 match the order of the SELECT list.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(AuditStoreSite), 0)] public int AuditStoreId;
            [ColumnMapping(typeof(AuditStoreSite), 1)] public string Name;
            [ColumnMapping(typeof(AuditStoreSite), 2)] public int Type;
        }
        /// <summary>
        /// Both types are empty because the query takes no parameters and sets no variables.
        /// </summary>
        public struct Input { }
        public enum Variables { }
    }
}
