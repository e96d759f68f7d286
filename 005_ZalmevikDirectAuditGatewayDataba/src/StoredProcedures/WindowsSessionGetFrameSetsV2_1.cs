/*
 * Returns every frame of a Windows session from a start point onward, each with the name of the
 * desktop it was captured on. The entry point checks the client version and replay permission,
 * then runs a two-step batch against the audit store picked by auditDatabaseId. The batch first
 * finds the timestamp of the latest frame before @StartFrom, then returns all frames from that
 * timestamp on, left-joined to DesktopInfo. It reuses the Input and Variables of
 * WindowsSessionGetFrameSets and declares only its own Output, which adds the desktop name.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// WindowsSessionGetFrameSets_v2_1 Stored Procedure
    /// Also returns the DesktopName of each frame
    /// </summary>
    public class WindowsSessionGetFrameSetsV2_1 : GatewayStoredProcedure<WindowsSessionGetFrameSetsV2_1,
                                                                     WindowsSessionGetFrameSets.Input,
                                                                     WindowsSessionGetFrameSetsV2_1.Output,
                                                                     WindowsSessionGetFrameSets.Variables>
    {

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "WindowsSessionGetFrameSetsV2_1")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, long startFrom)
        {
            CheckVersion(clientVersion);

            // Permission covers both the session and the audit database, and is checked before the
            // audit store connection string is resolved.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // get all frames from the most recent one prior to the start point
            string statement =
            " DECLARE @time BIGINT; " +

            " SELECT TOP(1) " +
            " @time=  [WashData].[TimeStamp] " +
            " FROM  [WashData] " +
            " WITH (NOLOCK) " +
            " WHERE  [WashData].[SessionId] " +
            " =  @SessionId " +
            " AND  [WashData].[TimeStamp] " +
            " <  @StartFrom " +

            " ORDER BY  [WashData].[SequenceNumber] " +
            " DESC " +
            " ,  [WashData].[TimeStamp] " +
            " DESC; " +

            " SET @time = ISNULL(@time,  @StartFrom " +
            " ); " +

            " SELECT   [WashData].[SystemTime] " +
            ",  [WashData].[TimeStamp] " +
            ",  [WashData].[Data] " +
            ",  [DesktopInfo].[DesktopName] " +
            "  FROM  [WashData] " +
            " LEFT OUTER JOIN   [DesktopInfo] " +
            " WITH (NOLOCK) " +
            " ON  [WashData].[DesktopGuid] " +
            " =  [DesktopInfo].[DesktopGuid] " +
            " WHERE  (  [WashData].[SessionId] " +
            " =  @SessionId " +
            " AND  [WashData].[TimeStamp] " +
            " >=@time) " +

            " ORDER BY  [WashData].[SequenceNumber] " +
            " ,  [WashData].[TimeStamp] " +
            " ASC ";


            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, statement))
                    {
                        // Example: take frames with TimeStamp 10, 20, 30, 40 in sequence order and
                        // @StartFrom 25. The first SELECT picks 20, the highest-sequence frame
                        // below 25, so frames 20, 30 and 40 are returned. With @StartFrom 5
                        // nothing lies below it, so ISNULL sets @time to 5 and every frame is
                        // returned.
                        command.Parameters.AddRange(new SqlParameter[]
                            {
                                InputParameter("@SessionId", typeof (Guid), sessionId),
                                InputParameter("@AuditDatabaseId", typeof (int), auditDatabaseId),
                                InputParameter("@StartFrom", typeof (long), startFrom)
                            });
                        // Rows come back ordered by SequenceNumber and then TimeStamp, both
                        // ascending. A frame whose DesktopGuid has no DesktopInfo row still
                        // appears, with a null desktop name. A guid that matches several
                        // DesktopInfo rows repeats the frame once per match.
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is handed to RaiseError; other exception types propagate to
                // the caller.
                RaiseError(exception);
            }

        }

        /// <summary>
        /// Result row layout for this procedure; unlike the Output of WindowsSessionGetFrameSets,
        /// it adds a fourth column taken from DesktopInfo.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(WashData), (int)WashData.SystemTime)]
            public long SystemTime;

            [ColumnMapping(typeof(WashData), (int)WashData.TimeStamp)]
            public long TimeStamp;

            [ColumnMapping(typeof(WashData), (int)WashData.Data)]
            public System.Data.SqlTypes.SqlBytes Data;

            /// <summary>
            /// Null when the frame's DesktopGuid finds no matching DesktopInfo row, because of the
            /// left outer join.
            /// </summary>
            [ColumnMapping(typeof(DesktopInfo), (int)DesktopInfo.DesktopName)]
            public string DeskTopName;
        }
    }
}
