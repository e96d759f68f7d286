/*
 * Adds one row to the AuditStoreDatabase table for a given audit store and reports the new row's
 * identity and the number of rows inserted. The client version and the caller's right to manage
 * the audit store are checked first. The SQL text is then built from table column names and
 * Variables members, and the Input struct supplies the parameter values. The command runs with its
 * results sent back through the SQL pipe, and output values are read back from the command
 * afterwards. The installation's last-update marker is set only when a row was actually inserted.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseAddV1 : GatewayStoredProcedure<
        AuditStoreDatabaseAddV1,
        AuditStoreDatabaseAddV1.Input,
        AuditStoreDatabaseAddV1.Output,
        AuditStoreDatabaseAddV1.Variables>
    {
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            /* IN */ string clientVersion,
            /* IN */ int auditStoreId,
            /* IN */ Guid guid,
            /* IN */ string name,
            /* IN */ string server,
            /* IN */ string database,
            /* IN */ string additionalConnectionParameters,
            /* IN */ int type,
            /* OUT */ out int id,
            /* OUT */ out int count)
        {
            // Version and permission checks come before any SQL is built or run. The permission is
            // judged for the same auditStoreId that is written into the new row, so the check
            // covers the store the row will belong to.
            CheckVersion(clientVersion);
            if (!CanManageAuditStore(auditStoreId))
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseAddV1 stored procedure.");

            // Defaults for the out parameters. id stays 0 whenever no row was inserted, because it
            // is only read back when count is positive.
            id = 0;
            count = 0;

            // Builds one batch: the INSERT, then two SETs. The column list and the VALUES list
            // must stay in the same order, because values are matched to columns by position. SET
            // Count=@@ROWCOUNT must come directly after the INSERT, because @@ROWCOUNT is reset by
            // every statement. If it were swapped with the SCOPE_IDENTITY() line, Count would
            // report the 1 row affected by that SET instead of the insert. SCOPE_IDENTITY() gives
            // the identity value generated by the insert in this scope.
            string commandText = StoredProcedure<AuditStoreDatabaseAddV1, AuditStoreDatabaseAddV1.Input, AuditStoreDatabaseAddV1.Output, AuditStoreDatabaseAddV1.Variables>.Build(
                "INSERT INTO", typeof(AuditStoreDatabase), "(", List(
                    AuditStoreDatabase.AuditStoreId,
                    AuditStoreDatabase.Guid,
                    AuditStoreDatabase.Name,
                    AuditStoreDatabase.Server,
                    AuditStoreDatabase.Database,
                    AuditStoreDatabase.AdditionalConnectionParameters,
                    AuditStoreDatabase.Type),
                ")",
                "VALUES", "(", List(
                    Variables.AuditStoreId,
                    Variables.Guid,
                    Variables.Name,
                    Variables.Server,
                    Variables.Database,
                    Variables.AdditionalConnectionParameters,
                    Variables.Type),
                ")",
                "SET", Variables.Count, "=@@ROWCOUNT",
                "SET", Variables.Id, "=SCOPE_IDENTITY()"
            );

            using (var command = CreateCommand(commandText))
            {
                // Parameter values come from an Input built in its constructor's argument order.
                // The four string variables are also tied to their AuditStoreDatabase columns,
                // while the int and Guid variables are not.
                command.Parameters.AddRange(
                    Parameters(new Input(
                        auditStoreId,
                        guid,
                        name,
                        server,
                        database,
                        additionalConnectionParameters,
                        type))
                    .DefineReferenceTableColumn(Variables.Name, AuditStoreDatabase.Name)
                    .DefineReferenceTableColumn(Variables.Server, AuditStoreDatabase.Server)
                    .DefineReferenceTableColumn(Variables.Database, AuditStoreDatabase.Database)
                    .DefineReferenceTableColumn(Variables.AdditionalConnectionParameters, AuditStoreDatabase.AdditionalConnectionParameters)
                );

                // Runs the batch and sends any results to the calling client. The output variables
                // hold values only after this call, so reading them must follow it.
                Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(command);

                // Count is read first so that reading the id can be skipped when nothing was
                // inserted. For example, a count of 1 leads to id being read, while a count of 0
                // leaves id at 0.
                command.GetValue(Variables.Count, ref count);
                if (count > 0)
                    command.GetValue(Variables.Id, ref id);
            }

            // The installation marker is updated after the command has been disposed, and only for
            // an insert that added a row.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }

        /// <summary>
        /// Holds the parameter values. Each field is linked to a Variables member through that
        /// member's integer value in its InputMapping attribute.
        /// </summary>
        public struct Input
        {
            [InputMapping((int)Variables.AuditStoreId)]
            public int AuditStoreId;
            [InputMapping((int)Variables.Guid)]
            public Guid Guid;
            [InputMapping((int)Variables.Name)]
            public string Name;
            [InputMapping((int)Variables.Server)]
            public string Server;
            [InputMapping((int)Variables.Database)]
            public string Database;
            [InputMapping((int)Variables.AdditionalConnectionParameters)]
            public string AdditionalConnectionParameters;
            [InputMapping((int)Variables.Type)]
            public int Type;

            public Input(int auditStoreId, Guid guid, string name, string server, string database, string additionalConnectionParameters, int type)
            {
                this.AuditStoreId = auditStoreId;
                this.Guid = guid;
                this.Name = name;
                this.Server = server;
                this.Database = database;
                this.AdditionalConnectionParameters = additionalConnectionParameters;
                this.Type = type;
            }
        }

        /// <summary>
        /// Describes the two output variables as SQL int values, matching the Id and Count
        /// variables that the batch sets.
        /// </summary>
        public struct Output
        {
            [OutputMapping((int)Variables.Id, SqlDbType.Int)]
            public int Id;
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Names every variable used in the SQL text. Input members are supplied from Input, and
        /// output members are read back after execution; Id and Count are the only outputs.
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
            AdditionalConnectionParameters,
            [Variable(Direction.Input)]
            Type,
            [Variable(Direction.Output)]
            Id,
            [Variable(Direction.Output)]
            Count
        }
    }
}
