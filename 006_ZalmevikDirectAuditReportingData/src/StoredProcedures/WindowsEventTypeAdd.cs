/*
 * Upserts one row of the WindowsEventType reference table by id and reports the affected row
 * count. After the client version is checked, Build assembles a batch that inserts the id and name
 * when no row has that id and otherwise updates the existing name. Its final statement copies
 * @@ROWCOUNT into Count. Parameters are produced from Input and adjusted per column with
 * DefineReferenceTableColumn. SqlHelper.GetValue then reads Count back once ExecuteAndSend has run
 * the batch. Ids are bytes, as in SessionType and SessionReviewType.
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
    public class WindowsEventTypeAdd : ReportingStoredProcedure<WindowsEventTypeAdd, WindowsEventTypeAdd.Input, WindowsEventTypeAdd.Output, WindowsEventTypeAdd.Variables>
    {
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion, byte id, string name, out int count)
        {
            CheckVersion(clientVersion);

            // C# requires this assignment because count is passed by ref to GetValue.
            count = 0;

            // For example, with id 7, a missing id leads to INSERT and an existing id leads to
            // UPDATE of Name only. The trailing SET must immediately follow END so that @@ROWCOUNT
            // reflects that branch.
            string sql = Build(
                "IF NOT EXISTS(SELECT", WindowsEventType.Id,
                    "FROM", typeof(WindowsEventType),
                    "WHERE", WindowsEventType.Id, "=", Variables.Id, ")",
                "BEGIN",
                  "INSERT INTO", typeof(WindowsEventType),
                  "(", List(WindowsEventType.Id, WindowsEventType.Name), ") VALUES(",
                        List(Variables.Id, Variables.Name), ")",
                "END ELSE",
                "BEGIN",
                    "UPDATE", typeof(WindowsEventType),
                    "SET", List(ToSql(WindowsEventType.Name, "=", Variables.Name)),
                    "WHERE", WindowsEventType.Id, "=", Variables.Id,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // The Id parameter is shaped first by the inner call, and the Name parameter
                // second by the outer call, each against its matching WindowsEventType column.
                cmd.Parameters.AddRange(
                    SqlHelper.DefineReferenceTableColumn(
                        SqlHelper.DefineReferenceTableColumn(
                            Parameters(new Input(id, name)),
                            Variables.Id, WindowsEventType.Id),
                        Variables.Name, WindowsEventType.Name));
                SqlContext.Pipe.ExecuteAndSend(cmd);
                // This reads the output variable filled by the batch, so it depends on
                // ExecuteAndSend having completed first.
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// The byte Id allows values from 0 to 255. Mapping indexes 0 and 1 match Variables.Id and
        /// Variables.Name.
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
        /// Slot 2 matches Variables.Count.
        /// </summary>
        public struct Output
        {
            [OutputMapping(2, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// The values act as slot indexes shared with the mapping attributes, so they must stay in
        /// step with Input and Output.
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
