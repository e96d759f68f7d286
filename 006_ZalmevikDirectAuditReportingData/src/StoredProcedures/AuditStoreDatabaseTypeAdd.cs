using System.Data;
using System.Data.SqlClient;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures {
    /// <summary>
    /// Add a new Audit Store Database Type.
    /// </summary>
    public class AuditStoreDatabaseTypeAdd : ReportingStoredProcedure<AuditStoreDatabaseTypeAdd, AuditStoreDatabaseTypeAdd.Input, AuditStoreDatabaseTypeAdd.Output, AuditStoreDatabaseTypeAdd.Variables> {
        /// <summary>
        /// Add a new Audit Store Database Type.
        /// </summary>
        /// <param name="clientVersion">Optional.</param>
        /// <param name="id">Required.  Audit Store Database Type ID.</param>
        /// <param name="name">Required.  Audit Store Database Type Name.</param>
        /// <param name="count">Required.  Updated Count.</param>
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, byte id, string name, out int count) {
            // Version is validated before the upsert so an unsupported client changes nothing.
            ReportingStoredProcedure<AuditStoreDatabaseTypeAdd, AuditStoreDatabaseTypeAdd.Input, AuditStoreDatabaseTypeAdd.Output,
                AuditStoreDatabaseTypeAdd.Variables>.CheckVersion(clientVersion);

            // Initialize outputs
            count = 0;

            /*
                IF NOT EXISTS(SELECT Id FROM AuditStoreDatabaseType WHERE Id = @Id)
                BEGIN
                    INSERT INTO AuditStoreDatabaseType (Id, Name) VALUES(@Id, @Name)
                END ELSE
                BEGIN
                    UPDATE AuditStoreDatabaseType SET [Name] = @Name WHERE Id = @Id
                END
                SET @Count = @@ROWCOUNT
             */
            string sql = Build(
                "IF NOT EXISTS(SELECT", AuditStoreDatabaseType.Id, "FROM", typeof(AuditStoreDatabaseType), "WHERE", AuditStoreDatabaseType.Id, "=", Variables.Id, ")",
                "BEGIN",
                    "INSERT INTO", typeof(AuditStoreDatabaseType), "(", List(AuditStoreDatabaseType.Id, AuditStoreDatabaseType.Name), ") VALUES(", List(Variables.Id, Variables.Name), ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(AuditStoreDatabaseType),
                    "SET", List(ToSql(AuditStoreDatabaseType.Name, "=", Variables.Name)),
                    "WHERE", AuditStoreDatabaseType.Id, "=", Variables.Id,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT"
            );

            // The Count output reflects only the final insert or update, so it reads 1 for both
            // adding and renaming; an update that matches nothing gives 0.
            using( SqlCommand command = CreateCommand(sql) ) {
                // Both parameters take their definitions from AuditStoreDatabaseType columns, Id
                // bound by the inner call and Name by the outer one.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(
                                                SqlHelper.DefineReferenceTableColumn(Parameters(new Input(id, name)),
                                                        Variables.Id, AuditStoreDatabaseType.Id), Variables.Name, AuditStoreDatabaseType.Name)); 
                
                // Because the existence check and the insert are separate, two sessions adding the
                // same unused id together can collide on the insert.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Copies @Count back after execution; the earlier zero assignment covers the case
                // where it yields nothing.
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// The byte id caps database type ids at 255.
        /// </summary>
        public struct Input {
            [InputMapping(0)]
            public byte Id;
            [InputMapping(1)]
            public string Name;

            public Input(byte id, string name) {
                Id = id;
                Name = name;
            }
        }

        public struct Output {
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Keep these values equal to the mapping indexes, since they pick the parameter for each
        /// field.
        /// </summary>
        public enum Variables {
            [Variable(Direction.Input)]
            Id = 0,
            [Variable(Direction.Input)]
            Name = 1,
            [Variable(Direction.Output)]
            Count = 2,
        }
    }
}
