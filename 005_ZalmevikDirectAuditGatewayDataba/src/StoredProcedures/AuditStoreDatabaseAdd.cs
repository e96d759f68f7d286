/*
 * Adds one row to the AuditStoreDatabase table and reports how many rows were inserted and the
 * identity value the insert produced. The stored procedure first checks the client version and the
 * caller's right to manage the given audit store. It then builds an INSERT whose column list and
 * value list run in the same order, binds the six arguments through the Input struct, and reads
 * Count and Id back from the command's output variables. Id is read only when Count is above zero,
 * and SetInstallationLastUpdate runs only after a row was actually inserted.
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
    public class AuditStoreDatabaseAdd : GatewayStoredProcedure<AuditStoreDatabaseAdd, AuditStoreDatabaseAdd.Input, AuditStoreDatabaseAdd.Output, AuditStoreDatabaseAdd.Variables>
    {
        /// <summary>
        /// Each member names one SQL variable used in the batch. Input members are bound from the
        /// arguments, and Output members are read back after the batch runs.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,

            [Variable(Direction.Input)]
            Guid,

            [Variable(Direction.Input)]
            Name,

            [Variable(Direction.Input)]
            Server,

            [Variable(Direction.Input)]
            Database,

            [Variable(Direction.Input)]
            Type,

            [Variable(Direction.Output)]
            Id,

            [Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// Holds the call's arguments and is passed to Parameters. Each field is tied to its
        /// variable through the integer value of the matching Variables member.
        /// </summary>
        public struct Input
        {
            [InputMapping((int) Variables.AuditStoreId)]
            public int AuditStoreId;

            [InputMapping((int) Variables.Guid)]
            public Guid Guid;

            [InputMapping((int) Variables.Name)]
            public string Name;

            [InputMapping((int) Variables.Server)]
            public string Server;

            [InputMapping((int) Variables.Database)]
            public string Database;

            [InputMapping((int) Variables.Type)]
            public int Type;

            public Input(int auditStoreId, Guid guid, string name, string server, string database, int type)
            {
                AuditStoreId = auditStoreId;
                Guid = guid;
                Name = name;
                Server = server;
                Database = database;
                Type = type;
            }
        }

        public struct Output
        {
            [OutputMapping((int) Variables.Id, SqlDbType.Int)]
            public int Id;

            [OutputMapping((int) Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int auditStoreId,
            Guid guid,
            String name,
            String server,
            String database,
            int type,
            out int id,
            out int count
            )
        {
            CheckVersion(clientVersion);

            // Permission is checked against auditStoreId, the store the new row will belong to,
            // before any SQL is built.
            if (!CanManageAuditStore(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseAdd stored procedure.");
            }
            // Both out parameters start at zero and keep that value unless a GetValue call below
            // overwrites them.
            id = 0;
            count = 0;

            // The two lists must keep the same order, because the Nth column receives the Nth
            // variable. Count is set first, because @@ROWCOUNT reflects the statement just before
            // it. SCOPE_IDENTITY() returns the last identity value inserted in this scope, so the
            // SET between them does not change it. For a single-row insert, Count becomes 1 and Id
            // becomes the generated value.
            String sql = Build(
                "INSERT INTO", typeof (AuditStoreDatabase),
                "(", List(
                    AuditStoreDatabase.AuditStoreId,
                    AuditStoreDatabase.Guid,
                    AuditStoreDatabase.Name,
                    AuditStoreDatabase.Server,
                    AuditStoreDatabase.Database,
                    AuditStoreDatabase.Type
                    ), ")",
                "VALUES", "(", List(
                    Variables.AuditStoreId,
                    Variables.Guid,
                    Variables.Name,
                    Variables.Server,
                    Variables.Database,
                    Variables.Type
                    ), ")",
                "SET", Variables.Count, "=@@ROWCOUNT",
                "SET", Variables.Id, "=SCOPE_IDENTITY()"
                );

            using (SqlCommand command = CreateCommand(sql))
            {
                // The innermost Parameters call builds the parameter set from all six inputs. Each
                // DefineReferenceTableColumn call takes the set returned by the call inside it and
                // pairs one string variable (Name, then Server, then Database) with the table
                // column it is written to.
                command.Parameters.AddRange(
                    SqlHelper.DefineReferenceTableColumn(
                        SqlHelper.DefineReferenceTableColumn(
                            SqlHelper.DefineReferenceTableColumn(
                                Parameters(new Input(auditStoreId, guid, name, server, database, type)),
                                Variables.Name, AuditStoreDatabase.Name),
                            Variables.Server, AuditStoreDatabase.Server),
                        Variables.Database, AuditStoreDatabase.Database)
                    );

                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // When nothing was inserted, Id stays 0 and is not read from the command.
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Id, ref id);
                }
            }

            // The installation timestamp is touched only when a row was added.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }
    }
}
