/*
 * Records one review status for a session in the table mapped by UStatus and reports how many rows
 * were inserted. Build assembles the SQL text from the table type, a column list and a matching
 * variable list, then adds a SET of the Count variable to @@rowcount. The command parameters come
 * from an Input value built from the procedure arguments, and Count is read back after the command
 * has run through the SQL pipe.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class Version1SessionInsertStatus
        : AuditDatabaseStoredProcedure<Version1SessionInsertStatus, Version1SessionInsertStatus.Input, Version1SessionInsertStatus.Output, Version1SessionInsertStatus.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            /// <summary>
            /// Status is a SessionStatus enum in this struct, while the procedure receives it as a
            /// byte.
            /// </summary>
            [InputMapping((int)Variables.Status)]
            public SessionStatus Status;

            [InputMapping((int)Variables.Time)]
            public DateTime Time;

            [InputMapping((int)Variables.AuditorSid)]
            public string AuditorSid;

            public Input(Guid sessionId, SessionStatus status, DateTime time, string auditorSid)
            {
                SessionId = sessionId;
                Status = status;
                Time = time;
                AuditorSid = auditorSid;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] SessionId,
            [Variable(Direction.Input)] Status,
            [Variable(Direction.Input)] Time,
            [Variable(Direction.Input)] AuditorSid,
            [Variable(Direction.Output)] Count,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, byte status, DateTime time, string auditorSid, out int count)
        {
            CheckVersion(clientVersion);

            // count is set first so it is definitely assigned for the ref call to GetValue below.
            count = default(int);

            string sql = Build
                (
                "INSERT INTO", typeof (UStatus), "(", List(UStatus.Session_Id, UStatus.Auditor, UStatus.State, UStatus.Time), ")",
                "VALUES (", List(Variables.SessionId, Variables.AuditorSid, Variables.Status, Variables.Time), ");",
                "SET", Variables.Count, "=@@rowcount"
                );

            using (SqlCommand command = CreateCommand(sql))
            {
                // Parameters turns the Input value into the command's parameters, so the byte
                // status is cast to SessionStatus to fit the Input field.
                command.Parameters.AddRange(Parameters(new Input(
                    sessionId, (SessionStatus)status, time, auditorSid
                    )));

                SqlContext.Pipe.ExecuteAndSend(command);

                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
    }
}
