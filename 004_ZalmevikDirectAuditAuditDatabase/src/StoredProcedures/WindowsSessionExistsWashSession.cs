/*
 * Answers whether a session id has a row in the WashSession table, returning the answer as a bool
 * out value. The check is one IF EXISTS batch that sets a bit output parameter, run through the
 * SQL pipe and then read back with SqlHelper.GetValue. It looks only at WashSession, not at the
 * Session table that the end and state procedures update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// A class that runs the WindowsSessionExistWashSession stored procedure.
    /// This procedure checks to see if a session exists.
    /// @param SessionId	The session identification.
    /// @returns			The result of the existing check.
    /// </summary>
    public class WindowsSessionExistsWashSession : AuditDatabaseStoredProcedure<WindowsSessionExistsWashSession, WindowsSessionExistsWashSession.Input, WindowsSessionExistsWashSession.Output, WindowsSessionExistsWashSession.Variables>
    {
        public enum Variables 
        {
            [Variable(Direction.Input)]		SessionId,
            [Variable(Direction.Output)]	Exists
        }

        public struct Input
        {
            #region Public Fields

            [InputMapping(0)]
            public Guid SessionId;
			#endregion
			#region Constructor
			
			public Input(Guid sessionId)
            {
                SessionId = sessionId;
            }
			
			#endregion
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Exists;
        }

        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid sessionId, out bool exists)
        {
            CheckVersion(clientVersion);

            // Both branches of the IF assign @Exists, so the output is always 1 or 0 and never
            // left NULL, whether the table holds zero, one or several rows for the id.
            string cllsql = @" IF EXISTS(SELECT 1 FROM " + AuditDatabaseTables.WashSession + " WHERE " + AuditDatabaseFields.WashSession.SessionId + " = @SessionId" + " ) SET @Exists = 1 ELSE SET @Exists = 0 ";

            using (SqlCommand cmd = CreateCommand(cllsql))
            {
                cmd.Parameters.AddRange(new[]
                {
                    InputParameter("@SessionId",typeof(Guid), sessionId),
                    OutputParameter("@Exists", SqlDbType.Bit)
                });
                SqlContext.Pipe.ExecuteAndSend(cmd);

                // exists has to be assigned before it can be passed by ref; false is also the
                // value the caller keeps if GetValue does not overwrite it.
                exists = false;
                SqlHelper.GetValue(cmd, Variables.Exists, ref exists);
            }
        }
        #endregion
    }
}
