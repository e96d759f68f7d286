using System.Data;
using System.Data.SqlClient;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures {
    /// <summary>
    /// Add a new Collector State Type.
    /// </summary>
    public class CollectorStateTypeAdd : ReportingStoredProcedure<CollectorStateTypeAdd, CollectorStateTypeAdd.Input, CollectorStateTypeAdd.Output, CollectorStateTypeAdd.Variables> {
        /// <summary>
        /// Add a new Collector State Type.
        /// </summary>
        /// <param name="clientVersion">Optional.</param>
        /// <param name="id">Required.  Collector State Type ID.</param>
        /// <param name="name">Required.  Collector State Type Name.</param>
        /// <param name="count">Required.  Updated Count.</param>
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, byte id, string name, out int count) {
            // Reject an unsupported client before touching CollectorStateType.
            ReportingStoredProcedure<CollectorStateTypeAdd, CollectorStateTypeAdd.Input, CollectorStateTypeAdd.Output,
                CollectorStateTypeAdd.Variables>.CheckVersion(clientVersion);

            // Initialize outputs
            count = 0;

            /*
                IF NOT EXISTS(SELECT Id FROM CollectorStateType WHERE Id = @Id)
                BEGIN
                    INSERT INTO CollectorStateType (Id, Name) VALUES(@Id, @Name)
                END ELSE
                BEGIN
                    UPDATE CollectorStateType SET [Name] = @Name WHERE Id = @Id
                END
                SET @Count = @@ROWCOUNT
             */
            string sql = Build(
                "IF NOT EXISTS(SELECT", CollectorStateType.Id, "FROM", typeof(CollectorStateType), "WHERE", CollectorStateType.Id, "=", Variables.Id, ")",
                "BEGIN",
                    "INSERT INTO", typeof(CollectorStateType), "(", List(CollectorStateType.Id, CollectorStateType.Name), ") VALUES(", List(Variables.Id, Variables.Name), ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(CollectorStateType),
                    "SET", List(ToSql(CollectorStateType.Name, "=", Variables.Name)),
                    "WHERE", CollectorStateType.Id, "=", Variables.Id,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT"
            );

            // Count ends as 1 after either an insert or a rename, since @@ROWCOUNT is taken from
            // whichever branch ran; it does not tell the caller which branch that was.
            using( SqlCommand command = CreateCommand(sql) ) {
                // The inner call binds Id to CollectorStateType.Id and the outer binds Name to
                // CollectorStateType.Name, so parameter types come from the table definition.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(
                                                SqlHelper.DefineReferenceTableColumn(Parameters(new Input(id, name)),
                                                        Variables.Id, CollectorStateType.Id), Variables.Name, CollectorStateType.Name)); 
                
                // Existence check and insert are not one atomic step, so a concurrent add of the
                // same id can still fail on the insert.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Reads the output parameter back into count once the batch has run.
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// A byte id limits this table to ids 0 through 255.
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
        /// These positions must agree with the InputMapping and OutputMapping indexes above.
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
