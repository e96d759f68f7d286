/*
 * Reports whether a site name is already used by any audit store other than a given one. After the
 * client version check, the stored procedure builds a T-SQL IF EXISTS batch that sets an output
 * variable to 1 or 0. It binds the Input struct as command parameters, runs the batch through the
 * SQL CLR pipe and reads the variable back into the out parameter. Input, Output and Variables
 * give the parameter positions and variable directions used by the base class helpers.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreSiteExists : GatewayStoredProcedure<AuditStoreSiteExists, AuditStoreSiteExists.Input, AuditStoreSiteExists.Output, AuditStoreSiteExists.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int excludeAuditStoreId, string name, out bool exists)
        {
            CheckVersion(clientVersion);
            // The AuditStoreId != ExcludeAuditStoreId term lets a caller check a name while
            // ignoring one store's own rows. For example, if name "A" exists only under store 5,
            // passing 5 gives 0 and passing 6 gives 1.
            string sql = Build(
                "IF EXISTS(SELECT", AuditStoreSite.Name, "FROM", typeof(AuditStoreSite), "WHERE", AuditStoreSite.Name, "=", Variables.Name, "AND", AuditStoreSite.AuditStoreId, "!=", Variables.ExcludeAuditStoreId, ")",
                "SET", Variables.Exists, "=", "1",
                "ELSE",
                "SET", Variables.Exists, "=", "0"
            );

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(excludeAuditStoreId, name)));

                SqlContext.Pipe.ExecuteAndSend(command);

                // The out parameter must be definitely assigned before it can be passed by ref to
                // GetValue.
                exists = false;
                SqlHelper.GetValue(command, Variables.Exists, ref exists);
            }
        }

        public struct Input
        {
            [InputMapping(0)] public int ExcludeAuditStoreId;
            [InputMapping(1)] public string Name;

            public Input(int excludeAuditStoreId, string name)
            {
                ExcludeAuditStoreId = excludeAuditStoreId;
                Name = name;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Position 2 follows the two inputs mapped at 0 and 1.
            /// </summary>
            [OutputMapping(2, SqlDbType.Bit)] public bool Exists;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] ExcludeAuditStoreId,
            [Variable(Direction.Input)] Name,
            [Variable(Direction.Output)] Exists,
        }
    }
}
