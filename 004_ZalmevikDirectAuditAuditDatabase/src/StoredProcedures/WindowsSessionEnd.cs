/*
 * Marks one session as finished by setting its end time and switching its state to
 * SessionState.Completed in a single UPDATE on the Session table, after the client version check.
 * The same batch reports how many rows changed through an output parameter. A count of zero means
 * no session row has that id, and the method then raises the missing-session error instead of
 * returning quietly.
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
    /// A class that runs the WindowsSessionEnd stored procedure.
    /// This procedure ends a session by updating the session record.
    /// </summary>
    public class WindowsSessionEnd : AuditDatabaseStoredProcedure<WindowsSessionEnd, WindowsSessionEnd.Input, WindowsSessionEnd.Output, WindowsSessionEnd.Variables>
    {
        public struct Output { }
        public enum Variables
        {
            [Variable(Direction.Input)]		SessionId,
            [Variable(Direction.Input)]		EndTime
        }

        public struct Input
        {
            #region Public Fields

            [InputMapping(0)]
            public Guid SessionId;

			[InputMapping(1)]
			public DateTime EndTime;
			#endregion
			#region Constructor
			
			public Input(Guid sessionId, DateTime endTime)
            {
                SessionId = sessionId;
                EndTime = endTime;
            }
			
			#endregion
        }
        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid sessionId, DateTime endTime)
        {
            CheckVersion(clientVersion);

            int rowCount = 0;
			
			// Completed goes into the SQL text as a number, because ToString("D") writes the
			// enum's underlying value; the id and end time are passed as parameters. SET @Count =
			// @@ROWCOUNT must come right after the UPDATE, since @@ROWCOUNT reflects only the
			// statement just before it.
			string cllsql = " UPDATE " + AuditDatabaseTables.Session
			+ " SET " + AuditDatabaseFields.Session.EndTime + " = @EndTime, "
			+ AuditDatabaseFields.Session.State + " = " + ((int)SessionState.Completed).ToString("D")
			+ " WHERE " +  AuditDatabaseFields.Session.SessionId + " = @SessionId"
			+ " SET @Count =@@ROWCOUNT ";
			

			using (SqlCommand cmd = CreateCommand(cllsql))
			{
				cmd.Parameters.AddRange(new[]
				{
					InputParameter("@SessionId",typeof(Guid), sessionId),
					InputParameter("@EndTime",typeof(DateTime), endTime),
					new SqlParameter("@Count",SqlDbType.Int){Direction = ParameterDirection.Output}
				});
				SqlContext.Pipe.ExecuteAndSend(cmd);
				// The batch always assigns @Count, so the cast to int sees a number: 0 when no row
				// matched, 1 when one session row was updated.
				rowCount= (int)cmd.Parameters["@Count"].Value;
			}

			if (rowCount == 0)
			{
				RaiseMissingSessionRecordException();
			}
				
		}
        #endregion
    }
}
