/*
 * Inserts or renames one row of the SessionReviewType reference table and reports how many rows
 * the statement changed. After the version check, Build assembles a T-SQL batch from table columns
 * and Variables members. It inserts the id and name when the id is absent and otherwise updates
 * the name. It then copies @@ROWCOUNT into the Count variable. Parameters comes from an Input
 * value, and DefineReferenceTableColumn refines each parameter against its column. After
 * execution, SqlHelper.GetValue reads Count back into the out parameter. Variables values 0 to 2
 * line up with the InputMapping and OutputMapping indexes.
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
    public class SessionReviewTypeAdd : ReportingStoredProcedure<SessionReviewTypeAdd, SessionReviewTypeAdd.Input, SessionReviewTypeAdd.Output, SessionReviewTypeAdd.Variables>
    {
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion, byte id, string name, out int count)
        {
            CheckVersion(clientVersion);

            // C# requires count to be definitely assigned before it is passed by ref to GetValue
            // below.
            count = 0;

            // For example, with id 4, if no row has Id 4 a new row is inserted, and otherwise the
            // existing row's Name is overwritten. Either branch touches one row, so Count is
            // normally 1. The SET must directly follow the IF/ELSE block so that @@ROWCOUNT still
            // refers to that insert or update.
            string sql = Build(
                "IF NOT EXISTS(SELECT", SessionReviewType.Id,
                    "FROM", typeof(SessionReviewType),
                    "WHERE", SessionReviewType.Id, "=", Variables.Id, ")",
                "BEGIN",
                  "INSERT INTO", typeof(SessionReviewType),
                  "(", List(SessionReviewType.Id, SessionReviewType.Name), ") VALUES(",
                        List(Variables.Id, Variables.Name), ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(SessionReviewType),
                    "SET", List(ToSql(SessionReviewType.Name, "=", Variables.Name)),
                    "WHERE", SessionReviewType.Id, "=", Variables.Id,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // The inner DefineReferenceTableColumn call pairs Variables.Id with the Id column.
                // Its result feeds the outer call, which pairs Variables.Name with the Name
                // column, so both parameters are shaped before being added.
                cmd.Parameters.AddRange(
                    SqlHelper.DefineReferenceTableColumn(
                        SqlHelper.DefineReferenceTableColumn(
                            Parameters(new Input(id, name)),
                            Variables.Id, SessionReviewType.Id),
                        Variables.Name, SessionReviewType.Name));
                SqlContext.Pipe.ExecuteAndSend(cmd);
                // Count is an output variable and is only populated after the command has
                // executed, so this must stay after ExecuteAndSend.
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// Id is a byte, so review type ids range from 0 to 255. Its mapping indexes 0 and 1 match
        /// Variables.Id and Variables.Name.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public byte Id;
            [InputMapping(1)]
            public string Name;

            public Input(byte id, string name)
            {
                Id = id;
                Name = name;
            }
        }

        public struct Output
        {
            [OutputMapping(2, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// These members are used both in the SQL text and as parameter slots, so renumbering them
        /// breaks the mappings in Input and Output.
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
