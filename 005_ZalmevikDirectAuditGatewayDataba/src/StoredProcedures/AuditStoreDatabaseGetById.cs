/*
 * Reads one AuditStoreDatabase row by its Id and returns its columns through out parameters. After
 * the version check, every output is set to a default. A SELECT then assigns each column into its
 * matching output variable, filtered on Id, and Count captures how many rows the SELECT matched.
 * The columns are copied from the command only when Count is above zero, so an unknown Id yields
 * Count 0 with every other output at its default. No permission check is made before the read.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [Obsolete]
    public class AuditStoreDatabaseGetById : GatewayStoredProcedure<AuditStoreDatabaseGetById, AuditStoreDatabaseGetById.Input, AuditStoreDatabaseGetById.Output, AuditStoreDatabaseGetById.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,

            [Variable(Direction.Output)]
            AuditStoreId,

            [Variable(Direction.Output)]
            Guid,

            [Variable(Direction.Output)]
            Server,

            [Variable(Direction.Output)]
            Database,

            [Variable(Direction.Output)]
            Name,

            [Variable(Direction.Output)]
            Type,

            [Variable(Direction.Output)]
            Count
        }

        public struct Input
        {
            [InputMapping((int) Variables.Id)]
            public int Id;

            public Input(int id)
            {
                Id = id;
            }
        }

        /// <summary>
        /// Each mapping gives the SQL type of its output variable. The string mappings also carry a
        /// length: 255 for Server and Database, and 64 for Name.
        /// </summary>
        public struct Output
        {
            [OutputMapping((int) Variables.AuditStoreId, SqlDbType.Int)]
            public int AuditStoreId;

            [OutputMapping((int) Variables.Guid, SqlDbType.UniqueIdentifier)]
            public Guid Guid;

            [OutputMapping((int) Variables.Server, SqlDbType.NVarChar, 255)]
            public String Server;

            [OutputMapping((int) Variables.Database, SqlDbType.NVarChar, 255)]
            public String Database;

            [OutputMapping((int) Variables.Name, SqlDbType.NVarChar, 64)]
            public String Name;

            [OutputMapping((int) Variables.Type, SqlDbType.Int)]
            public int Type;

            [OutputMapping((int) Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int id, out int auditStoreId, out Guid guid, out String server, out String database, out String name, out int type, out int count)
        {
            CheckVersion(clientVersion);

            // These defaults cover the no-match case. For example, if Id 42 is absent, Count reads
            // back as 0 and the caller gets 0, Guid.Empty and empty strings.
            count = 0;
            auditStoreId = 0;
            guid = Guid.Empty;
            server = String.Empty;
            database = String.Empty;
            name = String.Empty;
            type = 0;

            // Each ToSql item becomes a variable-equals-column assignment in the SELECT list, so
            // the statement fills variables instead of returning a result row. @@ROWCOUNT, read
            // right after the SELECT, is the number of rows it matched. When no row matches, T-SQL
            // performs none of the assignments.
            String sql = Build(
                "SELECT",
                List(
                    ToSql(Variables.AuditStoreId, "=", AuditStoreDatabase.AuditStoreId),
                    ToSql(Variables.Guid, "=", AuditStoreDatabase.Guid),
                    ToSql(Variables.Server, "=", AuditStoreDatabase.Server),
                    ToSql(Variables.Database, "=", AuditStoreDatabase.Database),
                    ToSql(Variables.Name, "=", AuditStoreDatabase.Name),
                    ToSql(Variables.Type, "=", AuditStoreDatabase.Type)
                ),
                "FROM", typeof (AuditStoreDatabase),
                "WHERE", AuditStoreDatabase.Id, "=", Variables.Id,
                "SET", Variables.Count, "=@@ROWCOUNT"
                );

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(id)));
                SqlContext.Pipe.ExecuteAndSend(command);

                SqlHelper.GetValue(command, Variables.Count, ref count);
                // Guards the reads, because with no matching row the SELECT never assigned the
                // output variables.
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.AuditStoreId, ref auditStoreId);
                    SqlHelper.GetValue(command, Variables.Guid, ref guid);
                    SqlHelper.GetValue(command, Variables.Server, ref server);
                    SqlHelper.GetValue(command, Variables.Database, ref database);
                    SqlHelper.GetValue(command, Variables.Name, ref name);
                    SqlHelper.GetValue(command, Variables.Type, ref type);
                }
            }
        }
    }
}
