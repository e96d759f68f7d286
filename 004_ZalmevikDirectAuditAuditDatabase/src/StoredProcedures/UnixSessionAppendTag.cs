/*
 * Appends a tag string to the Tag column of a Unix session's raw data row whose Sequence is 0. The
 * UPDATE uses .WRITE with a NULL offset, which in SQL Server adds the text to the end of the
 * existing value instead of replacing it. The command runs through the caller's SQL pipe, so its
 * results go straight back.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public partial class UnixSessionAppendTag : AuditDatabaseStoredProcedure<UnixSessionAppendTag, UnixSessionAppendTag.Input, UnixSessionAppendTag.Output, UnixSessionAppendTag.Variables>
    {
        public struct Output { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, string tag)
        {
            CheckVersion(clientVersion);
            // This is written into the SQL text as a literal rather than a parameter, so only the
            // row with sequence 0 is touched.
            int initialSequence = 0;

            string sql = " UPDATE " + AuditDatabaseTables.RawData + " WITH (ROWLOCK)"
                       + " SET " + Tables.RawData.Tag.ToString() + ".WRITE( " + Variables.Tag.ArgumentName() + ", NULL, 0)"
                       + " WHERE " + Tables.RawData.SessionId.ColumnName() + " = " + Variables.SessionId.ArgumentName()
                         + " AND " + Tables.RawData.Sequence.ColumnName() + " = " +  String.Format(" {0} ", initialSequence);

            using (SqlCommand command = CreateCommand(sql))
            {
                // The literal names @SessionId and @Tag have to be the ones the SQL text gets from
                // the Variables ArgumentName calls, or the statement would refer to undeclared
                // variables. If no row matches, nothing changes and no error is raised here.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(new SqlParameter[] { InputParameter("@SessionId", typeof(Guid), sessionId),  InputParameter("@Tag", typeof(string), tag) }, Variables.Tag, -1));
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public string Tag;

            public Input(Guid sessionId, string tag)
            {
                this.SessionId = sessionId;
                this.Tag = tag;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            Tag,
        }
    }
}
