using System.Data;
using System.Data.SqlClient;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures {
    /// <summary>
    /// Add a new Agent State Type.
    /// </summary>
    public class AgentStateTypeAdd : ReportingStoredProcedure<AgentStateTypeAdd, AgentStateTypeAdd.Input, AgentStateTypeAdd.Output, AgentStateTypeAdd.Variables> {
        /// <summary>
        /// Add a new Agent State Type.
        /// </summary>
        /// <param name="clientVersion">Optional.</param>
        /// <param name="id">Required.  Agent State Type ID.</param>
        /// <param name="name">Required.  Agent State Type Name.</param>
        /// <param name="count">Required.  Updated Count.</param>
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, byte id, string name, out int count) {
            // Version check comes first so nothing is written for a rejected client.
            ReportingStoredProcedure<AgentStateTypeAdd, AgentStateTypeAdd.Input, AgentStateTypeAdd.Output,
                AgentStateTypeAdd.Variables>.CheckVersion(clientVersion);

            // Initialize outputs
            count = 0;

            /*
                IF NOT EXISTS(SELECT Id FROM AgentStateType WHERE Id = @Id)
                BEGIN
                    INSERT INTO AgentStateType (Id, Name) VALUES(@Id, @Name)
                END ELSE
                BEGIN
                    UPDATE AgentStateType SET [Name] = @Name WHERE Id = @Id
                END
                SET @Count = @@ROWCOUNT
             */
            string sql = Build(
                "IF NOT EXISTS(SELECT", AgentStateType.Id, "FROM", typeof(AgentStateType), "WHERE", AgentStateType.Id, "=", Variables.Id, ")",
                "BEGIN",
                    "INSERT INTO", typeof(AgentStateType), "(", List(AgentStateType.Id, AgentStateType.Name), ") VALUES(", List(Variables.Id, Variables.Name), ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(AgentStateType),
                    "SET", List(ToSql(AgentStateType.Name, "=", Variables.Name)),
                    "WHERE", AgentStateType.Id, "=", Variables.Id,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT"
            );

            // Whichever branch runs, @@ROWCOUNT reflects the insert or the update, so Count is
            // normally 1 for both a new and a renamed entry, and 0 only if the update found no
            // row.
            using( SqlCommand command = CreateCommand(sql) ) {
                // Both parameters are tied to their reference table columns, Id first and then
                // Name, so their SQL types follow AgentStateType rather than the C# types.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(
                                                SqlHelper.DefineReferenceTableColumn(Parameters(new Input(id, name)),
                                                        Variables.Id, AgentStateType.Id), Variables.Name, AgentStateType.Name)); 
                
                // The existence test and the insert are separate statements, so two callers with
                // the same new id can both reach the insert.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Count is copied out after execution; it was preset to zero above so it is
                // assigned on every path that reaches here.
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// Id is a byte, so valid ids run from 0 to 255.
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
        /// Enum values are the parameter positions shared with the mapping attributes; keep them in
        /// step.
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
