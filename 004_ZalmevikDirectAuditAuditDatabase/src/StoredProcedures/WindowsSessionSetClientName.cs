/*
 * Stores the client workstation name on the Session table row found by session id. The version
 * check runs first, then one parameterized UPDATE is built and run through the SQL pipe. Unlike
 * the end and state procedures it reads no row count, so an id that matches no session changes
 * nothing and raises no error, and a repeat call replaces the stored name.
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
    /// A class that runs the WindowsSessionSetClientName stored procedure.
    /// This procedure updates a session record with the client machine name.
    /// @param SessionId	The session identification.
    /// @param ClientName	The name of the client workstation.
    /// </summary>
    public class WindowsSessionSetClientName : AuditDatabaseStoredProcedure<WindowsSessionSetClientName, WindowsSessionSetClientName.Input, WindowsSessionSetClientName.Output, WindowsSessionSetClientName.Variables>
    {
        public struct Output { }
        public enum Variables
        {
            [Variable(Direction.Input)]		SessionId,
            [Variable(Direction.Input)]		ClientName
        }

        public struct Input
        {
            #region Public Fields

            [InputMapping(0)]
            public Guid SessionId;

			[InputMapping(1)]
			public string ClientName;
			#endregion
			#region Constructor

			public Input(Guid sessionId, string clientName)
            {
                SessionId = sessionId;
                ClientName = clientName;
            }
			
			#endregion
        }

        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid sessionId, string clientName)
        {
            CheckVersion(clientVersion);

            string cllsql = " UPDATE " + AuditDatabaseTables.Session
            + " SET " + AuditDatabaseFields.Session.ClientName + " = @ClientName"
            + " WHERE " + AuditDatabaseFields.Session.SessionId + " = @SessionId";

            using (SqlCommand cmd = CreateCommand(cllsql))
            {
                // The parameter array is handed to SqlHelper.DefineReferenceTableColumn together
                // with Variables.ClientName and the length 255, and what that call returns is what
                // gets added to the command.
                cmd.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(new[]
                {
                    InputParameter("@SessionId",typeof(Guid), sessionId),
                    InputParameter("@ClientName", typeof(string), clientName)
                }, Variables.ClientName, 255));
                
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }
        #endregion
    }
}
