/*
 * Returns the events of one Windows session whose TimeStamp is later than a given value, with the
 * desktop name and role, ordered by sequence number. It follows the same steps as the other event
 * procedures: version check, replay permission check, query assembly, then a connection to the
 * audit store chosen by auditDatabaseId. It adds a Timestamp variable and input field. It reuses
 * WindowsSessionGetEventsV2_1.Output as its row type rather than defining its own.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class WindowsSessionGetEventsWithTimestamp : GatewayStoredProcedure<WindowsSessionGetEventsWithTimestamp, 
        WindowsSessionGetEventsWithTimestamp.Input, WindowsSessionGetEventsV2_1.Output, WindowsSessionGetEventsWithTimestamp.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,

            [Variable(Direction.Input)]
            AuditDatabaseId,

            /// <summary>
            /// Timestamp is the third variable; it lines up with InputMapping 2 below and is the
            /// value the WHERE clause compares against.
            /// </summary>
            [Variable(Direction.Input)]
            Timestamp,

        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;

            [InputMapping(1)]
            public int AuditDatabaseId;

            [InputMapping(2)]
            public Int64 Timestamp;

            /// <summary>
            /// All three fields are set, so the struct handed to Parameters carries the session,
            /// the database id and the timestamp bound.
            /// </summary>
            public Input(Guid sessionId, int auditDatabaseId, Int64 timestamp)
            {
                this.AuditDatabaseId = auditDatabaseId;
                this.SessionId = sessionId;
                this.Timestamp = timestamp;
            }
        }

        [StoredProcedure(ExecuteBy = "user",
                         ExecuteAs = WellKnownSidType.LocalSystemSid)]
        [SqlProcedure(Name = "WindowsSessionGetEventsWithTimestamp")]
        public static void StoredProcedure(String clientVersion, Guid sessionId, Int32 auditDatabaseId, Int64 timestamp)
        {
            // First we must check the version to see if a stored procedure update is needed.
            CheckVersion(clientVersion);

            // Next we must determine if the caller is authorized to replay this session.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // The select list is AllColumns followed by DesktopName and RoleUsed, the last two
            // fields of the shared V2_1 Output. The comparison is strictly greater: with timestamp
            // 5000, an event stamped exactly 5000 is left out and one stamped 5001 is returned,
            // still ordered by SequenceNumber rather than by time.
            String sql = Build( 
                "SELECT",
                    AllColumns,
                    ",[DesktopInfo].[DesktopName],[DesktopInfo].[RoleUsed]",
                "FROM",
                    typeof(WashEvent),
                    "LEFT OUTER JOIN ", typeof(DesktopInfo), "WITH (NOLOCK)",
                    "ON [WashEvent].[DesktopGuid] = [DesktopInfo].[DesktopGuid]",
                "WHERE",
                    "[WashEvent].[SessionId]", "=", Variables.SessionId, "AND", 
                    WashEvent.TimeStamp,">",Variables.Timestamp,
                "ORDER BY",
                    "[WashEvent].[SequenceNumber]"
            );

            try
            {
                String connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        // The Input passed here carries the timestamp as well, so the @Timestamp
                        // used in the WHERE clause gets a value.
                        command.Parameters.AddRange(
                            Parameters(new Input(sessionId, auditDatabaseId,timestamp))
                        );

                        Execute(command);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is caught and passed to RaiseError; other exceptions
                // propagate.
                RaiseError(e);
            }
        }
    }
}
