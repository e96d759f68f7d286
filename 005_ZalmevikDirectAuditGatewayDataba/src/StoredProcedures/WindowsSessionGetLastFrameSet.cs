/*
 * Returns the most recent frame of a Windows session as a single-row result. The SQL CLR entry
 * point checks the client version and the caller's replay permission, then opens a connection to
 * the audit store named by auditDatabaseId. It runs a TOP(1) query over WashData ordered by
 * descending SequenceNumber, so the highest sequence number wins even if that row has an earlier
 * TimeStamp than another. Output maps the three returned columns and Variables numbers the fields
 * that Input's attributes bind to; an empty session gives an empty result.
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
    /// WindowsSessionGetLastFrameSet Stored Procedure
    /// </summary>
    public class WindowsSessionGetLastFrameSet : GatewayStoredProcedure<WindowsSessionGetLastFrameSet,
                                                                     WindowsSessionGetLastFrameSet.Input,
                                                                     WindowsSessionGetLastFrameSet.Output,
                                                                     WindowsSessionGetLastFrameSet.Variables>
    {
        [SqlProcedure(Name = "WindowsSessionGetLastFrameSet")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            CheckVersion(clientVersion);

            // Both the session and the audit database take part in the permission check, which
            // runs before the audit store connection string is resolved.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // get the latest frame(by sequence number) in this session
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
            " DESC ";

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    // The connection is opened here and closed by the using block before control
                    // reaches the catch below.
                    connection.Open();

                    using (SqlCommand command = CreateCommand(connection, statement))
                    {
                        command.Parameters.AddRange(new SqlParameter[]
                            {
                                InputParameter("@SessionId", typeof (Guid), sessionId),
                                InputParameter("@AuditDatabaseId", typeof (int), auditDatabaseId)
                            });

                        // With SequentialAccess the reader must take columns in select-list order,
                        // so SystemTime, TimeStamp and the binary Data must stay in that order in
                        // the statement.
                        Execute(command, CommandBehavior.SequentialAccess);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Other exception types are not caught here and propagate to the caller.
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
        /// Values 0 and 1 are the indices used by Input's InputMapping attributes; changing them
        /// rebinds the fields.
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
