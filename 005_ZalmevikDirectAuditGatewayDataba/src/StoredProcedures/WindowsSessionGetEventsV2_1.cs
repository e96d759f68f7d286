/*
 * Returns the full event rows of one Windows session from a chosen audit store database, joined to
 * the desktop name and role and ordered by sequence number. Each row holds the process, window,
 * module, text and geometry columns. After the version check and the replay permission check, the
 * procedure writes its query text by hand instead of using Build. It names its parameters by
 * prefixing "@" to Variables member names and runs the command on a connection to the audit store
 * chosen by auditDatabaseId. Its Output struct is also the row type of
 * WindowsSessionGetEventsWithTimestamp, so changes here reach that procedure too. A SqlException
 * from any step goes to RaiseError.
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
    public class WindowsSessionGetEventsV2_1 : GatewayStoredProcedure< WindowsSessionGetEventsV2_1, 
        WindowsSessionGetEventsV2_1.Input, WindowsSessionGetEventsV2_1.Output, WindowsSessionGetEventsV2_1.Variables >
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,

            [Variable(Direction.Input)]
            AuditDatabaseId,
        }

        public struct Input
        {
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

        /// <summary>
        /// Fields follow WashEvent column ordinals 1 to 15 in order, then DesktopInfo columns 2 and
        /// 3. WindowsSessionGetEventsWithTimestamp returns its rows through this same struct, so
        /// adding, removing or reordering fields affects both procedures.
        /// </summary>
        public struct Output
        {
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

            [ColumnMapping(typeof(WashEvent), 6)]
            public Int32 Pid;

            [ColumnMapping(typeof(WashEvent), 7)]
            public Int64 WindowId;

            [ColumnMapping(typeof(WashEvent), 8)]
            public String Module;

            [ColumnMapping(typeof(WashEvent), 9)]
            public String Text;

            [ColumnMapping(typeof(WashEvent), 10)]
            public Int32 X;

            [ColumnMapping(typeof(WashEvent), 11)]
            public Int32 Y;

            [ColumnMapping(typeof(WashEvent), 12)]
            public Int32 Width;

            [ColumnMapping(typeof(WashEvent), 13)]
            public Int32 Height;

            [ColumnMapping(typeof(WashEvent), 14)]
            public Guid DesktopGuid;

            /// <summary>
            /// This field is nullable, unlike the Boolean in WindowsGetEventDesktopInfo, so a null
            /// IsAudit value can be carried in the row.
            /// </summary>
            [ColumnMapping(typeof(WashEvent), 15)]
            public Boolean? IsAudit;

            [ColumnMapping(typeof(DesktopInfo), 2)]
            public String DesktopName;

            [ColumnMapping(typeof(DesktopInfo), 3)]
            public String RoleUsed;

        }


        [StoredProcedure(ExecuteBy = "user",
                         ExecuteAs = WellKnownSidType.LocalSystemSid)]
        [SqlProcedure(Name = "WindowsSessionGetEventsV2_1")]
        public static void StoredProcedure(String clientVersion, Guid sessionId, Int32 auditDatabaseId)
        {
            // First we must check the version to see if a stored procedure update is needed.
            CheckVersion(clientVersion);

            // Next we must determine if the caller is authorized to replay this session.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                // Reached before the connection string is looked up, so a caller without replay
                // permission never reaches the audit store.
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // Each fragment starts with spaces because the pieces are joined with no separator;
            // without them tokens would fuse, for example "[DesktopInfo].[RoleUsed]" and "  FROM"
            // would become "[RoleUsed]FROM". The literal "@SessionId" must stay equal to "@" +
            // Variables.SessionId used for the parameter below, so renaming that enum member would
            // break the query.
            String sql =
                " SELECT" +
                // We specify all columns in the view with extensions 
                "  [WashEvent].[SessionId]," +
                " [WashEvent].[SequenceNumber]," +
                " [WashEvent].[SystemTime]," +
                " [WashEvent].[TimeStamp]," +
                " [WashEvent].[Event]," +
                " [WashEvent].[Pid]," +
                " [WashEvent].[WindowId]," +
                " [WashEvent].[Module]," +
                " [WashEvent].[Text]," +
                " [WashEvent].[X]," +
                " [WashEvent].[Y]," +
                " [WashEvent].[Width]," +
                " [WashEvent].[Height]," +
                " [WashEvent].[DesktopGuid]," +
                " [WashEvent].[IsAudit]," +
                " [DesktopInfo].[DesktopName]," +
                " [DesktopInfo].[RoleUsed]" +
                "  ,[DesktopInfo].[DesktopName]," +
                "[DesktopInfo].[RoleUsed]" +
                "  FROM" +
                "  [WashEvent]" +
                "  LEFT OUTER JOIN " +
                "  [DesktopInfo]  WITH (NOLOCK)" +
                "  ON " +
                "[WashEvent].[DesktopGuid]" +
                " = " +
                "[DesktopInfo].[DesktopGuid]" +
                "  WHERE" +
                "  [WashEvent].[SessionId]" +
                "  =  @SessionId" +
                "  ORDER BY" +
                "  [WashEvent].[SequenceNumber] ";

            try
            {
                String connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        // Parameters are listed by hand here rather than built from Input through
                        // Parameters. Their names and types must therefore be kept in step with
                        // the Variables enum and with the literal parameter names in the query
                        // text.
                        command.Parameters.AddRange(
                            new SqlParameter[] 
                            {
                                InputParameter("@" + Variables.SessionId, typeof(Guid), sessionId),
                                InputParameter("@" + Variables.AuditDatabaseId, typeof(Int32), auditDatabaseId)
                            }
                        );

                        Execute(command);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is routed to RaiseError; other exceptions leave the procedure
                // as they are.
                RaiseError(e);
            }
        }
    }
}
