/*
 * Records the bitmap pixel format, a 16-bit integer, on the WashSession row of one session. The
 * version check runs first, then one parameterized UPDATE keyed by session id is executed through
 * the SQL pipe. Like the color map procedure it reads no row count, so an id with no WashSession
 * row changes nothing and reports nothing, while a repeat call replaces the stored value.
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
    /// A class that runs the WindowsSessionSetPixelFormat stored procedure.
    /// This procedure updates a session record with the session bitmap pixel format.
    /// @param SessionId	The session identification.
    /// @param PixelFormat	The session bitmap pixel format.
    /// </summary>
    public class WindowsSessionSetPixelFormat : AuditDatabaseStoredProcedure<WindowsSessionSetPixelFormat, WindowsSessionSetPixelFormat.Input, WindowsSessionSetPixelFormat.Output, WindowsSessionSetPixelFormat.Variables>
    {
        public struct Output { }
        public enum Variables
        {
            [Variable(Direction.Input)]		SessionId,
            [Variable(Direction.Input)]		PixelFormat
        }

        public struct Input
        {
            #region Public Fields

            [InputMapping(0)]
            public Guid SessionId;

			[InputMapping(1)]
			public Int16 PixelFormat;
			#endregion
			#region Constructor
			
			public Input(Guid sessionId, Int16 pixelFormat)
            {
                SessionId = sessionId;
                PixelFormat = pixelFormat;
            }
			
			#endregion
        }

        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid sessionId, Int16 pixelFormat)
        {
            CheckVersion(clientVersion);

            // The value is bound with typeof(Int16), the same type as the method argument and the
            // Input field, so no conversion happens before it reaches the column.
            string cllsql = @" UPDATE " + AuditDatabaseTables.WashSession
                + " SET " + AuditDatabaseFields.WashSession.PixelFormat + " = @PixelFormat"
                + " WHERE " + AuditDatabaseFields.WashSession.SessionId + " = @SessionId";

            using (SqlCommand cmd = CreateCommand(cllsql))
            {
                cmd.Parameters.AddRange(new[]
                {
                    InputParameter("@SessionId",typeof(Guid), sessionId),
                    InputParameter("@PixelFormat", typeof(Int16), pixelFormat)
                });
                
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }
        #endregion
    }
}
