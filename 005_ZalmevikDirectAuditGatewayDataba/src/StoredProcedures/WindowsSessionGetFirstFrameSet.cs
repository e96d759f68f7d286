/*
 * Returns the first recorded frame of a Windows session as a single-row result. The SQL CLR entry
 * point checks the client version and the caller's replay permission. It then opens a connection
 * to the audit store database chosen by auditDatabaseId and runs a TOP(1) query over WashData,
 * ordered by ascending SequenceNumber. The row goes out through Execute, with Output's column
 * mappings describing SystemTime, TimeStamp and Data, and Variables numbering the fields that
 * Input's attributes bind to. A session with no WashData rows gives an empty result rather than an
 * error.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// WindowsSessionGetFirstFrameSet Stored Procedure
    /// </summary>
    public class WindowsSessionGetFirstFrameSet : GatewayStoredProcedure<WindowsSessionGetFirstFrameSet,
                                                                     WindowsSessionGetFirstFrameSet.Input,
                                                                     WindowsSessionGetFirstFrameSet.Output,
                                                                     WindowsSessionGetFirstFrameSet.Variables>
    {

        [SqlProcedure(Name = "WindowsSessionGetFirstFrameSet")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            CheckVersion(clientVersion);

            // The permission check uses both the session and the audit database, and runs before
            // any connection to the audit store is made.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // get the oldest frame(by sequence number) in this session
            string statement =
            " SELECT TOP(1) " +
            "  [WashData].[SystemTime] " +
            ",  [WashData].[TimeStamp] " +
            ",  [WashData].[Data] " +
            "  FROM  [WashData] " +
            " WITH (NOLOCK) " +
            " WHERE  [WashData].[SessionId] " +
            " =  @SessionId " +
            " ORDER BY  [WashData].[SequenceNumber] " +
            " ASC ";

            try
            {
                // The connection string is resolved per audit database, so the same session id is
                // looked up in whichever store auditDatabaseId names.
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                // The using block closes the connection before control reaches the catch below, so
                // RaiseError never sees an open connection.
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand command = CreateCommand(connection, statement))
                    {
                        command.Parameters.AddRange(new SqlParameter[]
                            {
                                InputParameter("@SessionId", typeof (Guid), sessionId),
                                InputParameter("@AuditDatabaseId", typeof (int), auditDatabaseId)
                            });

                        // With SequentialAccess the reader must take columns in select-list order,
                        // so the binary Data column stays last, after the two long values.
                        Execute(command, CommandBehavior.SequentialAccess);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is routed through RaiseError; any other exception thrown above
                // propagates unchanged.
                RaiseError(exception);
            }

        }

        /// <summary>
        /// InputParameters TVP,  version field is not mapped to this Input class
        /// </summary>
        public struct Input
        {
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;

            public Input(Guid sessionId, int auditDatabaseId)
            {
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Output fields
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// System clock time when this frame set's header was written.
            /// This field is used for time rate measurement in video playing.
            /// </summary>
            [ColumnMapping(typeof(WashData), (int)WashData.SystemTime)]
            public long SystemTime;

            /// <summary>
            /// Marshalled time stamp based on a per second tick counter
            /// of when this frame set's header was written
            /// </summary>
            [ColumnMapping(typeof(WashData), (int)WashData.TimeStamp)]
            public long TimeStamp;

            /// <summary>
            /// The frame data
            /// </summary>
            [ColumnMapping(typeof(WashData), (int)WashData.Data)]
            public System.Data.SqlTypes.SqlBytes Data;
        }

        /// <summary>
        /// Ordinals 0 and 1 are the indices used by Input's InputMapping attributes, so renumbering
        /// a member here changes which Input field it binds to.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId = 0,
            [Variable(Direction.Input)]
            AuditDatabaseId = 1,
        }
    }
}
