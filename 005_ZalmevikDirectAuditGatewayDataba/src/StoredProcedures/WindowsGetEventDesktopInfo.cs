/*
 * Returns every recorded event of one Windows session from a chosen audit store database, with the
 * desktop name and role, ordered by sequence number. The procedure first checks the client version
 * and the caller's right to replay the session. It then assembles the query, opens a connection to
 * the audit store picked by auditDatabaseId and runs the command with parameters built from Input.
 * The Output struct describes each result row field by field, in the same order as the select
 * list. Any SqlException from connecting or querying is passed to RaiseError.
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
    public class WindowsGetEventDesktopInfo : GatewayStoredProcedure<WindowsGetEventDesktopInfo, WindowsGetEventDesktopInfo.Input, WindowsGetEventDesktopInfo.Output, WindowsGetEventDesktopInfo.Variables>
    {
        public enum Variables
        {
            /// <summary>
            /// Each Variables member names a query parameter; SessionId is the one that the WHERE
            /// clause below refers to through Build.
            /// </summary>
            [Variable(Direction.Input)]
            SessionId,

            [Variable(Direction.Input)]
            AuditDatabaseId,
        }

        public struct Input
        {
            /// <summary>
            /// InputMapping positions 0 and 1 follow the order of the Variables members, SessionId
            /// then AuditDatabaseId.
            /// </summary>
            [InputMapping(0)]
            public Guid SessionId;

            [InputMapping(1)]
            public int AuditDatabaseId;

            public Input(Guid sessionId, int auditDatabaseId)
            {
                this.AuditDatabaseId = auditDatabaseId;
                this.SessionId = sessionId;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Each ColumnMapping pairs a field with a table and a column ordinal. The fields
            /// follow the select list order: WashEvent columns 1 to 5, 14 and 15, then DesktopInfo
            /// columns 2 and 3.
            /// </summary>
            [ColumnMapping(typeof(WashEvent), 1)]
            public Guid SessionId;

            [ColumnMapping(typeof(WashEvent), 2)]
            public Int32 SequenceNumber;

            [ColumnMapping(typeof(WashEvent), 3)]
            public Int64 SystemTime;

            [ColumnMapping(typeof(WashEvent), 4)]
            public Int64 TimeStamp;

            [ColumnMapping(typeof(WashEvent), 5)]
            public WashEventType Event;

            [ColumnMapping(typeof(WashEvent), 14)]
            public Guid DesktopGuid;

            [ColumnMapping(typeof(WashEvent), 15)]
            public Boolean IsAudit;

            [ColumnMapping(typeof(DesktopInfo), 2)]
            public String DesktopName;

            [ColumnMapping(typeof(DesktopInfo), 3)]
            public String RoleUsed;

        }


        [StoredProcedure(ExecuteBy = "user",
                         ExecuteAs = WellKnownSidType.LocalSystemSid)]
        [SqlProcedure(Name = "WindowsGetEventDesktopInfo")]
        public static void StoredProcedure(String clientVersion, Guid sessionId, Int32 auditDatabaseId)
        {
            // First we must check the version to see if a stored procedure update is needed.
            CheckVersion(clientVersion);

            // Next we must determine if the caller is authorized to replay this session.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                // Reached when the permission check fails, which happens before any connection to
                // the audit store is opened.
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // The left outer join keeps events whose DesktopGuid has no DesktopInfo row and
            // returns them with null DesktopName and RoleUsed. NOLOCK lets the DesktopInfo read go
            // ahead without waiting on locks, at the cost of possibly seeing uncommitted rows.
            // Ordering by SequenceNumber returns events in recorded order.
            String sql = Build( 
                "SELECT",
                    "[WashEvent].[SessionId],",
                    "[WashEvent].[SequenceNumber],",
                    "[WashEvent].[SystemTime],",
                    "[WashEvent].[TimeStamp],",
                    "[WashEvent].[Event],",
                    "[WashEvent].[DesktopGuid],",
                    "[WashEvent].[IsAudit],",
                    "[DesktopInfo].[DesktopName],",
                    "[DesktopInfo].[RoleUsed]",
                "FROM",
                    typeof(WashEvent),
                    "LEFT OUTER JOIN ", typeof(DesktopInfo), "WITH (NOLOCK)",
                    "ON [WashEvent].[DesktopGuid] = [DesktopInfo].[DesktopGuid] ",
                "WHERE",
                    "[WashEvent].[SessionId]", "=", Variables.SessionId,
                "ORDER BY",
                    "[WashEvent].[SequenceNumber]"
            );

            try
            {
                // The connection string depends on auditDatabaseId, so the same session id is
                // looked up in whichever audit store the caller names. The using blocks dispose
                // the connection and command even when Execute throws.
                String connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        command.Parameters.AddRange(
                            Parameters(new Input(sessionId, auditDatabaseId))
                        );

                        Execute(command);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is caught here; any other exception propagates unchanged.
                RaiseError(e);
            }
        }
    }
}
