/*
 * Renames one AuditStoreDatabase row, found by Id, and returns how many rows the UPDATE touched.
 * The caller must pass CanModifyAuditStoreDatabaseName for that Id. The name variable is then
 * bound together with its reference column, and Count is read back. Unlike the add and remove
 * procedures, a rename does not call SetInstallationLastUpdate.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseNameUpdate : GatewayStoredProcedure<AuditStoreDatabaseNameUpdate, AuditStoreDatabaseNameUpdate.Input, AuditStoreDatabaseNameUpdate.Output, AuditStoreDatabaseNameUpdate.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,

            [Variable(Direction.Input)]
            Name,

            [Variable(Direction.Output)]
            Count
        }

        public struct Input
        {
            [InputMapping((int) Variables.Id)]
            public int Id;

            [InputMapping((int) Variables.Name)]
            public string Name;

            public Input(int id, string name)
            {
                Id = id;
                Name = name;
            }
        }

        public struct Output
        {
            [OutputMapping((int) Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int id, string name, out int count)
        {
            CheckVersion(clientVersion);

            // Permission is checked for the specific row being renamed, before the SQL is built.
            if (!CanModifyAuditStoreDatabaseName(id))
            {
                RaiseUnauthorizedException(
                    "You have no permission to execute AuditStoreDatabaseNameUpdate stored procedure.");
            }

            count = 0;
            // @@ROWCOUNT counts the rows matched by the WHERE. Count is therefore 1 for an
            // existing Id even when the new name equals the old one, and 0 for an unknown Id.
            String sql = Build(
                "UPDATE", typeof (AuditStoreDatabase),
                "SET", AuditStoreDatabase.Name, "=", Variables.Name,
                "WHERE", AuditStoreDatabase.Id, "=", Variables.Id,
                "SET", Variables.Count, "=@@ROWCOUNT"
                );

            using (SqlCommand command = CreateCommand(sql))
            {
                // Name is paired with the AuditStoreDatabase.Name column, as in the add procedure,
                // before the parameters are attached to the command.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(
                    Parameters(new Input(id, name)),
                    Variables.Name, AuditStoreDatabase.Name));

                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
    }
}
