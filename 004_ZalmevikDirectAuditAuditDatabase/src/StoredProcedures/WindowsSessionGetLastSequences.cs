/*
 * Reports the highest sequence number stored for one session in two places, the WashData table and
 * the WashEvent table, as two int out values. A single batch holds two SELECT statements, each
 * assigning its own output parameter. After the batch runs through the pipe, both values are
 * copied back with SqlHelper.GetValue. Because each maximum is wrapped in ISNULL, a session with
 * no rows in a table reports 0 for that table.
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
    /// A class that runs the WindowsSessionGetLastSequences stored procedure.
    /// This procedure gets the last sequence number used from the session data and from the session alert tables.
    /// @param SessionId	The session identification.
    /// @returns			A record that contains the last sequence number used from data table.
    /// @returns			A record that contains the last sequence number used from events table.
    /// </summary>
    public class WindowsSessionGetLastSequences : AuditDatabaseStoredProcedure<WindowsSessionGetLastSequences, WindowsSessionGetLastSequences.Input, WindowsSessionGetLastSequences.Output, WindowsSessionGetLastSequences.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]		SessionId,
            [Variable(Direction.Output)]	DataLastSequence,
            [Variable(Direction.Output)]	EventLastSequence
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

        /// <summary>
        /// The positions 1 and 2 match DataLastSequence and EventLastSequence in Variables, and
        /// both map to SQL int like the output parameters declared below.
        /// </summary>
        public struct Output
        {
            [OutputMapping(1, SqlDbType.Int)]
            public int DataLastSequence;

            [OutputMapping(2, SqlDbType.Int)]
            public int EventLastSequence;
        }

        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid sessionId, out int dataLastSequence, out int eventLastSequence)
        {
            CheckVersion(clientVersion);

            // Example: if WashData holds sequence numbers 1, 2 and 5 for the session and WashEvent
            // holds none, @DataLastSequence becomes 5 and @EventLastSequence becomes 0, since MAX
            // over no rows is NULL and ISNULL turns it into 0. The two tables are queried
            // independently of each other.
            string cllsql = @" SELECT @DataLastSequence = ISNULL(MAX(" + AuditDatabaseFields.WashData.SequenceNumber + "), 0) FROM " + AuditDatabaseTables.WashData
				     + " WHERE " + AuditDatabaseFields.WashData.SessionId + " = @SessionId"
				     + " SELECT @EventLastSequence = ISNULL(MAX(" + AuditDatabaseFields.WashEvent.SequenceNumber + "), 0) FROM " + AuditDatabaseTables.WashEvent
				     + " WHERE " + AuditDatabaseFields.WashEvent.SessionId + " = @SessionId";

            using (SqlCommand cmd = CreateCommand(cllsql))
            {
                cmd.Parameters.AddRange(new[]
                {
                    InputParameter("@SessionId",typeof(Guid), sessionId),
				    OutputParameter("@DataLastSequence", SqlDbType.Int),
				    OutputParameter("@EventLastSequence", SqlDbType.Int)
                });
                
                SqlContext.Pipe.ExecuteAndSend(cmd);

                // Both outs are set to 0 first so they are assigned before being passed by ref,
                // which agrees with the 0 the SQL reports for a table with no rows for the
                // session.
                dataLastSequence = 0;
                eventLastSequence = 0;
                SqlHelper.GetValue(cmd, Variables.DataLastSequence, ref dataLastSequence);
                SqlHelper.GetValue(cmd, Variables.EventLastSequence, ref eventLastSequence);
            }
        }
        #endregion
    }
}
