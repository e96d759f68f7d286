/*
 * Writes a session's bitmap color map, as raw bytes, into the WashSession row with the given
 * session id. After the version check, one UPDATE taking the id and the byte array as parameters
 * is run through the SQL pipe. No row count is read, so an unknown id leaves the table unchanged
 * without an error, and calling it again for the same id overwrites the earlier color map.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// A class that runs the WindowsSessionSetColorMap stored procedure.
    /// This procedure updates a session record with the session bitmap color map.
    /// @param SessionId	The session identification.
    /// @param ColorMap		The session bitmap color map.
    /// </summary>
    public class WindowsSessionSetColorMap : AuditDatabaseStoredProcedure<WindowsSessionSetColorMap, WindowsSessionSetColorMap.Input, WindowsSessionSetColorMap.Output, WindowsSessionSetColorMap.Variables>
    {
        public struct Output { }
        public enum Variables
        {
            [Variable(Direction.Input)]		SessionId,
            [Variable(Direction.Input)]		ColorMap
        }

        public struct Input
        {
            #region Public Fields

            [InputMapping(0)]
            public Guid SessionId;

			[InputMapping(1)]
			public byte[] ColorMap;
			#endregion
			#region Constructor
			
			public Input(Guid sessionId, byte[] colorMap)
            {
                SessionId = sessionId;
                ColorMap = colorMap;
            }
			
			#endregion
        }

        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid sessionId, byte[] colorMap)
        {
            CheckVersion(clientVersion);

            // Only the table and column names are joined into the text; the id and the byte array
            // go in as parameters bound below.
            string cllsql = @" UPDATE " + AuditDatabaseTables.WashSession
                + " SET " + AuditDatabaseFields.WashSession.ColorMap + " = @ColorMap"
                + " WHERE " + AuditDatabaseFields.WashSession.SessionId + " = @SessionId";

            using (SqlCommand cmd = CreateCommand(cllsql))
            {
                cmd.Parameters.AddRange(new[]
                {
                    InputParameter("@SessionId",typeof(Guid), sessionId),
                    InputParameter("@ColorMap", typeof(byte[]), colorMap)
                });
                
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }
        #endregion
    }
}
