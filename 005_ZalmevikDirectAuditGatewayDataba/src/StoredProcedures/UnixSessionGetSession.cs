/*
 * Reads one Unix session record from the audit store chosen by auditDatabaseId and returns it as
 * at most one row. The procedure first checks the client version and replay permission, then looks
 * up that store's connection string and store type. The store type picks the query text: a joined
 * query over Session and SessionDetail, or a fixed query over USession. Both queries return
 * sixteen columns in the order of the Output fields, and the Input struct supplies the session id
 * that both filter on. The command runs on a connection opened for this call.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using System;
using System.Data.SqlClient;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Get specific Unix Session.
    /// </summary>
    public class UnixSessionGetSession : GatewayStoredProcedure<UnixSessionGetSession, UnixSessionGetSession.Input, UnixSessionGetSession.Output, UnixSessionGetSession.Variables>
    {
        /// <summary>
        /// A stored procedure to get specific Unix Session.
        /// </summary>
        /// <param name="clientVersion">Version information of the calling client</param>
        /// <param name="sessionId">The target session id</param>
        /// <param name="auditDatabaseId">Audit database ID of the audit store</param>
        [SqlProcedure(Name = "UnixSessionGetSession")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            // Check if we are calling matched version
            CheckVersion(clientVersion);

            // Check if we are authorized to replay this audit trail
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                // The permission check comes before the audit store is looked up, so the refusal
                // is raised before any connection to the store is attempted.
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }

            // The try covers the store lookups, building the query and running it; a SqlException
            // from any of these goes to RaiseError.
            try
            {
                // Prepare T-SQL command
                string auditStoreDatabaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                // The store type decides the query shape. WindowsAndUnix stores keep session rows
                // in Session with comments in SessionDetail, while Unix stores keep everything in
                // USession; any other value ends in the exception below.
                AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                string commandString = null;

                if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    #region Build-T-SQL-command
                    // TOP(1) with the session id filter yields at most one row, and none when the
                    // id is not stored. The LEFT JOIN keeps a session that has no SessionDetail
                    // row, and its Comment then comes back NULL. The comment column is aliased
                    // with the USession Comment name to match the Output mapping. NOLOCK reads
                    // without waiting on locks and can see uncommitted rows.
                    string cmd = Build(
                        "SELECT TOP(1)",
                            List(
                                Tables.Session.Zone,
                                Tables.Session.MachineName,
                                Tables.Session.MachineAddress,
                                Tables.Session.MachinePrincipal,
                                Tables.Session.SessionId,
                                Tables.Session.StartTime,
                                Tables.Session.UserName,
                                Tables.Session.UnixName,
                                Tables.Session.DisplayName,
                                Tables.Session.IsAdUser,
                                Tables.Session.Tty,
                                Tables.Session.ClientName,
                                Tables.Session.ClientAddress,
                                Tables.Session.State,
                                Tables.Session.EndTime,
                                ToSql(Tables.SessionDetail.Comment, "AS", Tables.USession.Comment.ToString())),
                        "FROM",
                            typeof(Tables.Session), "WITH (NOLOCK)",
                        "LEFT JOIN",
                            typeof(Tables.SessionDetail), "WITH (NOLOCK)",
                        "ON",
                            Tables.Session.SessionId, "=", Tables.SessionDetail.SessionId,
                        "WHERE",
                            Tables.Session.SessionId, "=", Variables.Session_Id);
                    #endregion

                    commandString = cmd;
                }
                else if (databaseType == AuditStoreDatabaseType.Unix)
                {
                    #region Build-T-SQL-command
                    // Returns the same sixteen columns in the same order as the joined query, read
                    // from USession alone. In that table the session id column is named Id and
                    // Comment is stored on the row itself.
                    const string cmd =
@"SELECT TOP(1)
  [Zone],
  [MachineName],
  [MachineAddress],
  [MachinePrincipal],
  [Id],
  [StartTime],
  [UserName],
  [UnixName],
  [DisplayName],
  [IsAdUser],
  [Tty],
  [ClientName],
  [ClientAddress],
  [State],
  [EndTime],
  [Comment]
FROM
  dbo.[USession] WITH (NOLOCK)
WHERE
  [Id] = @Session_Id";
                    #endregion
                    commandString = cmd;
                }
                else
                {
                    // This is not a SqlException, so it passes the catch below unchanged.
                    throw new Exception("Unknown Audit Store type");
                }

                // The connection string belongs to the selected audit store, and the using block
                // closes the connection whether Execute returns or throws.
                using (SqlConnection conn = new SqlConnection(auditStoreDatabaseConnectionString))
                {
                    conn.Open();

                    // The Input built from sessionId and auditDatabaseId supplies the values for
                    // the Variables that the query text refers to, such as @Session_Id.
                    using (SqlCommand comm = CreateCommand(conn, commandString))
                    {
                        // Add command parameters
                        comm.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId)));

                        // Execute command
                        Execute(comm);
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }

        /// <summary>
        /// Input parameters of the stored procedure.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// InputMapping positions 0 and 1 follow the same order as the Variables members:
            /// Session_Id, then AuditDatabaseId.
            /// </summary>
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public int AuditDatabaseId;

            public Input(Guid sessionId, int auditDatabaseId)
            {
                SessionId = sessionId;
                AuditDatabaseId = auditDatabaseId;
            }

        }

        /// <summary>
        /// Output results of the stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Field order matches the column order of both SELECT lists. A column added to one
            /// query therefore needs a matching field here and in the other query. Zone and
            /// Session_Id are Guids and both addresses are Int64.
            /// </summary>
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Zone)]
            public System.Guid Zone;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName)]
            public string MachineName;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineAddress)]
            public Int64 MachineAddress;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachinePrincipal)]
            public string MachinePrincipal;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id)]
            public System.Guid Session_Id;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime)]
            public DateTime StartTime;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName)]
            public string UserName;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UnixName)]
            public string UnixName;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.DisplayName)]
            public string DisplayName;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.IsAdUser)]
            public bool IsAdUser;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Tty)]
            public string Tty;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.ClientName)]
            public string ClientName;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.ClientAddress)]
            public Int64 ClientAddress;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.State)]
            public int State;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.EndTime)]
            public DateTime EndTime;
            [ColumnMapping(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), (int)Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Comment)]
            public string Comment;

        }

        /// <summary>
        /// Both members are input-only; Session_Id is the variable that both query texts compare
        /// against.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Session_Id,
            [Variable(Direction.Input)]
            AuditDatabaseId,
        }

    }
}
