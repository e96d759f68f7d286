/*
 * Adds a row to the SessionType reference table, or updates the name of an existing row with the
 * same id, and returns the row count. CheckVersion runs first. Build then produces one batch with
 * an IF NOT EXISTS branch that chooses INSERT or UPDATE, followed by a SET that copies @@ROWCOUNT
 * into Count. The Input value supplies the parameters, which DefineReferenceTableColumn refines
 * for the Id and Name columns. Once the batch has executed, GetValue copies Count into the out
 * parameter.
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
    public class SessionTypeAdd : ReportingStoredProcedure<SessionTypeAdd, SessionTypeAdd.Input, SessionTypeAdd.Output, SessionTypeAdd.Variables>
    {
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion, byte id, string name, out int count)
        {
            CheckVersion(clientVersion);

            // Needed so count is definitely assigned before the ref call to GetValue.
            count = 0;

            // For example, with id 2, the first call inserts the row. A repeat call with a new
            // name takes the UPDATE branch and renames it. Count captures @@ROWCOUNT directly
            // after whichever branch ran.
            string sql = Build(
                "IF NOT EXISTS(SELECT", SessionType.Id,
                    "FROM", typeof(SessionType),
                    "WHERE", SessionType.Id, "=", Variables.Id, ")",
                "BEGIN",
                  "INSERT INTO", typeof(SessionType),
                  "(", List(SessionType.Id, SessionType.Name), ") VALUES(",
                        List(Variables.Id, Variables.Name), ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(SessionType),
                    "SET", List(ToSql(SessionType.Name, "=", Variables.Name)),
                    "WHERE", SessionType.Id, "=", Variables.Id,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // The nesting applies column definitions in order: the inner call handles Id and
                // the outer call handles Name.
                cmd.Parameters.AddRange(
                    SqlHelper.DefineReferenceTableColumn(
                        SqlHelper.DefineReferenceTableColumn(
                            Parameters(new Input(id, name)),
                            Variables.Id, SessionType.Id),
                        Variables.Name, SessionType.Name));
                SqlContext.Pipe.ExecuteAndSend(cmd);
                // Count is available only after execution, so this read must follow
                // ExecuteAndSend.
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// The byte Id limits session type ids to 0 through 255. Mapping indexes 0 and 1 match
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

        /// <summary>
        /// Index 2 ties this field to Variables.Count.
        /// </summary>
        public struct Output
        {
            [OutputMapping(2, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// The member values serve as shared slot indexes for Input and Output, so changing them
        /// breaks the mapping.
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
