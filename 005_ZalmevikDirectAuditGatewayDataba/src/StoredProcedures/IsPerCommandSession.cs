/*
 * Reports whether an audit session is per-command by inspecting its first recorded argument. The
 * stored procedure checks the client version, then reads the Arg value with sequence 0 for the
 * session from the Argument table of the audit store chosen by auditDatabaseId. It sets perCommand
 * to true when that value does not contain "zalmevikda". A session with no such argument row
 * raises an exception instead of setting the flag.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class IsPerCommandSession : GatewayStoredProcedure<IsPerCommandSession, IsPerCommandSession.Input, IsPerCommandSession.Output, IsPerCommandSession.Variables>
    {
        /// <summary>
        /// Matched with string.Contains, which is case-sensitive. An argument "xzalmevikday"
        /// contains it and gives perCommand false, while "ZALMEVIKDA" does not and gives true.
        /// </summary>
        private static readonly String commandSessionIdentifier = "zalmevikda"; 

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public int AuditDatabaseId;

            public Input(Guid sessionId, int auditDatabaseId)
            {
                
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId = 0,
            [Variable(Direction.Input)]
            AuditDatabaseId,
            /// <summary>
            /// PerCommand is index 2, matching OutputMapping(2, SqlDbType.Bit) on Output. It comes
            /// back through the procedure's out parameter rather than a result column.
            /// </summary>
            [Variable(Direction.Output)]
            PerCommand
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.Bit)]
            public bool PerCommand;
        }

        [SqlProcedure(Name = "IsPerCommandSession")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, out bool perCommand)
        {
            CheckVersion(clientVersion);

            // Sequence 0 selects the session's first argument, and TOP 1 keeps a single row if
            // several match.
            string sql = Build("SELECT TOP 1",
                         Argument.Arg, "FROM", typeof(Argument),
                         "WHERE", Argument.SessionId, "=", sessionId, "AND", Argument.Sequence,"=","0"
                     );
            String connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
            using (SqlConnection localConnection = new SqlConnection(connectionString))
            {
                localConnection.Open();
                string firstArg = "";
               
                    using (var cmd = CreateCommand(localConnection, sql))
                    {
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                // The cast expects a string; a NULL Arg comes back as DBNull and
                                // makes the cast throw.
                                firstArg = (string) rdr[0];
                            }
                            else
                            {
                                // A missing row ends the procedure with this exception, which
                                // carries the session ID, and perCommand is never assigned on this
                                // path.
                                throw new Exception(string.Format("Cannot find Argument for session :{0}", sessionId));
                            }
                        }
                        perCommand = !(firstArg.Contains(commandSessionIdentifier));
                    }

                }
            }
    }
}
