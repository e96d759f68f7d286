/*
 * Reports through an out flag whether a Session row exists for the given session id. The batch
 * sets the @Exists bit parameter to 1 or 0 with IF EXISTS, and the command is executed through the
 * caller's pipe. The value is then copied from the command's parameters into the out argument.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionExists : AuditDatabaseStoredProcedure<UnixSessionExists, UnixSessionExists.Input, UnixSessionExists.Output, UnixSessionExists.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, out bool exists)
        {
            CheckVersion(clientVersion);
            // Both branches assign @Exists, so after the batch it always holds 1 or 0 rather than
            // being left unset.
            string sql = "IF EXISTS(SELECT" + " 1 FROM " + AuditDatabaseTables.Session
                       + " WHERE " + Tables.Session.SessionId.ColumnName() + " = " + Variables.SessionId.ArgumentName() + " )"
                       + " SET " + Variables.Exists.ArgumentName() + " = 1"
                       + " ELSE"
                       + " SET " + Variables.Exists.ArgumentName() + " = 0";
            
            using (SqlCommand command = CreateCommand(sql))
            {
                // Command Parameters
                command.Parameters.AddRange(new SqlParameter[] { InputParameter("@SessionId", typeof(Guid), sessionId),
                                                                 OutputParameter("@Exists", SqlDbType.Bit) });
                SqlContext.Pipe.ExecuteAndSend(command);
                // C# requires a variable to be assigned before it is passed by ref, so exists is
                // set to false first. It stays false if GetValue leaves it unchanged.
                exists = false;

                SqlHelper.GetValue<bool>(command, Variables.Exists, ref exists);
            }

        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;

            public Input(Guid sessionId)
            {
                this.SessionId = sessionId;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Exists;
        }

        public enum Variables
        {
            // Input
            [Variable(Direction.Input)]
            SessionId,

            // Output
            [Variable(Direction.Output)]
            Exists,
        }
    }
}
