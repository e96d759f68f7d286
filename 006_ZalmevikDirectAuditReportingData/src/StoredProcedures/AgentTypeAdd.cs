using System.Data;
using System.Data.SqlClient;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures {
    /// <summary>
    /// Add a new Agent Type.
    /// </summary>
    public class AgentTypeAdd : ReportingStoredProcedure<AgentTypeAdd, AgentTypeAdd.Input, AgentTypeAdd.Output, AgentTypeAdd.Variables> {
        /// <summary>
        /// Add a new Agent Type.
        /// </summary>
        /// <param name="clientVersion">Optional.</param>
        /// <param name="id">Required.  Agent Type ID.</param>
        /// <param name="name">Required.  Agent Type Name.</param>
        /// <param name="count">Required.  Updated Count.</param>
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, byte id, string name, out int count) {
            // Nothing is written unless the client version passes.
            ReportingStoredProcedure<AgentTypeAdd, AgentTypeAdd.Input, AgentTypeAdd.Output,
                AgentTypeAdd.Variables>.CheckVersion(clientVersion);

            // Initialize outputs
            count = 0;

            /*
                IF NOT EXISTS(SELECT Id FROM AgentType WHERE Id = @Id)
                BEGIN
                    INSERT INTO AgentType (Id, Name) VALUES(@Id, @Name)
                END ELSE
                BEGIN
                    UPDATE AgentType SET [Name] = @Name WHERE Id = @Id
                END
                SET @Count = @@ROWCOUNT
             */
            string sql = Build(
                "IF NOT EXISTS(SELECT", AgentType.Id, "FROM", typeof(AgentType), "WHERE", AgentType.Id, "=", Variables.Id, ")",
                "BEGIN",
                    "INSERT INTO", typeof(AgentType), "(", List(AgentType.Id, AgentType.Name), ") VALUES(", List(Variables.Id, Variables.Name), ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(AgentType),
                    "SET", List(ToSql(AgentType.Name, "=", Variables.Name)),
                    "WHERE", AgentType.Id, "=", Variables.Id,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT"
            );

            // Either the insert or the update sets @@ROWCOUNT, so an existing id is renamed and a
            // new id is added, both reporting 1.
            using( SqlCommand command = CreateCommand(sql) ) {
                // Id and Name are shaped after the AgentType columns, applied inner call first.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(
                                                SqlHelper.DefineReferenceTableColumn(Parameters(new Input(id, name)),
                                                        Variables.Id, AgentType.Id), Variables.Name, AgentType.Name)); 
                
                // The check then insert pair can race when two callers add the same new id at
                // once.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Count stays zero if the batch reports no rows.
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// A byte id means at most 256 distinct agent types.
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
        /// Positions 0 to 2 are shared with the mapping attributes and must stay aligned.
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
