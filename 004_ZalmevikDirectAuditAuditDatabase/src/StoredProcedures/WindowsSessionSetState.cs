/*
 * Changes the state column of one Session row to a value chosen by the caller, then checks that a
 * row was actually updated. The state arrives as a short and is cast to SessionState for its
 * parameter. The UPDATE is followed by SET @Count = @@ROWCOUNT so the affected count comes back as
 * an output parameter. When that count is zero the missing-session error is raised, as in
 * WindowsSessionEnd.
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
    /// A class that runs the WindowsSessionSetState stored procedure.
    /// This procedure updates the session state of a session record.
    /// @param SessionId	The session identification.
    /// @param State		The new session state.
    /// </summary>
    public class WindowsSessionSetState : AuditDatabaseStoredProcedure<WindowsSessionSetState, WindowsSessionSetState.Input, WindowsSessionSetState.Output, WindowsSessionSetState.Variables>
    {
        public struct Output { }
        public enum Variables
        {
            [Variable(Direction.Input)]		SessionId,
            [Variable(Direction.Input)]		State
        }

        public struct Input
        {
            #region Public Fields
            [InputMapping(0)]
            public Guid SessionId;
			[InputMapping(1)]
			public SessionState State;
			#endregion
			#region Constructor
			
			public Input(Guid sessionId, SessionState state)
            {
                SessionId = sessionId;
                State = state;
            }
			
			#endregion
        }
        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid sessionId, short state)
        {
            CheckVersion(clientVersion);

            int rowCount = 0;
			
			string cllsql = " UPDATE " + AuditDatabaseTables.Session
		    + " SET " + AuditDatabaseFields.Session.State + " = @State"
		    + " WHERE " + AuditDatabaseFields.Session.SessionId + " = @SessionId"
			+ " SET @Count =@@ROWCOUNT ";
			
			using (SqlCommand cmd = CreateCommand(cllsql))
			{
				// Casting a short to SessionState never fails in C#, so a number that names no
				// SessionState member is still bound and written as it is.
				cmd.Parameters.AddRange(new[]
				{
					InputParameter("@SessionId",typeof(Guid), sessionId),
					InputParameter("@State",typeof(SessionState), (SessionState)state),
					new SqlParameter("@Count",SqlDbType.Int){Direction = ParameterDirection.Output}
				});
				SqlContext.Pipe.ExecuteAndSend(cmd);
				// @Count is set right after the UPDATE, so it holds 0 for an unknown session id
				// and 1 when one row changed.
				rowCount= (int)cmd.Parameters["@Count"].Value;
			}

			if(rowCount == 0)
			{
				RaiseMissingSessionRecordException();
			}
				
		}
        #endregion
    }
}
