/*
 * Inserts or renames one row of the SessionStateType reference table and returns the affected row
 * count. After CheckVersion, Build composes a batch that inserts the id and name when the id is
 * not found and otherwise updates the name. The batch then stores @@ROWCOUNT in the Count output
 * variable. Parameters are created from Input and shaped per column by two nested
 * DefineReferenceTableColumn calls. Count is then read back with SqlHelper.GetValue. Unlike the
 * byte-keyed variants, this table's id is an Int16.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;
using Microsoft.SqlServer.Server;
namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    public class SessionStateTypeAdd : ReportingStoredProcedure<SessionStateTypeAdd, SessionStateTypeAdd.Input, SessionStateTypeAdd.Output, SessionStateTypeAdd.Variables>
    {
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion, Int16 id, string name, out int count)
        {
            CheckVersion(clientVersion);

            // Assigned up front because count is passed by ref to GetValue, which C# allows only
            // for a definitely assigned variable.
            count = 0;

            // For example, with id 300, a missing row is inserted and an existing row gets its
            // Name replaced. The final SET reads @@ROWCOUNT immediately after that branch, so
            // nothing may be placed between END and SET.
            string sql = Build(
                "IF NOT EXISTS(SELECT", SessionStateType.Id,
                    "FROM", typeof(SessionStateType),
                    "WHERE", SessionStateType.Id, "=", Variables.Id, ")",
                "BEGIN",
                  "INSERT INTO", typeof(SessionStateType),
                  "(", List(SessionStateType.Id, SessionStateType.Name), ") VALUES(",
                        List(Variables.Id, Variables.Name), ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(SessionStateType),
                    "SET", List(ToSql(SessionStateType.Name, "=", Variables.Name)),
                    "WHERE", SessionStateType.Id, "=", Variables.Id,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // Each DefineReferenceTableColumn call matches one variable to its column. Id is
                // handled first, then Name, on the collection that Parameters built from Input.
                cmd.Parameters.AddRange(
                    SqlHelper.DefineReferenceTableColumn(
                        SqlHelper.DefineReferenceTableColumn(
                            Parameters(new Input(id, name)),
                            Variables.Id, SessionStateType.Id),
                        Variables.Name, SessionStateType.Name));
                SqlContext.Pipe.ExecuteAndSend(cmd);
                // This reads the Count output parameter, which holds a value only after
                // ExecuteAndSend has run the batch.
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// Id is an Int16, which allows -32768 to 32767. Indexes 0 and 1 pair the fields with
        /// Variables.Id and Variables.Name.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public Int16 Id;
            [InputMapping(1)]
            public string Name;

            public Input(Int16 id, string name)
            {
                Id = id;
                Name = name;
            }
        }

        /// <summary>
        /// Output slot 2 corresponds to Variables.Count and is typed as Int.
        /// </summary>
        public struct Output
        {
            [OutputMapping(2, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// The numeric values act as slot indexes shared with Input and Output, so they must stay
        /// 0, 1 and 2.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id = 0,
            [Variable(Direction.Input)]
            Name = 1,
            [Variable(Direction.Output)]
            Count = 2,
            
        }
    }
}
