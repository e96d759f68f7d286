/*
 * A stored procedure that returns the Desktop events of one session from an audit store database.
 * It formats a SELECT over WashEvent left-joined to DesktopInfo, opens a connection for the given
 * audit database id, binds the session id as a parameter and hands the command to Execute. Input,
 * Output and Variables are supplied to GatewayStoredProcedure as its type arguments.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;

using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.GatewayDatabase.Query;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class DesktopTimeSpanGet : GatewayStoredProcedure<DesktopTimeSpanGet, DesktopTimeSpanGet.Input, DesktopTimeSpanGet.Output, DesktopTimeSpanGet.Variables>
	{
		#region SQL CLR

        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            AuditDatabaseId,
        }

        public struct Input
		{
			[InputMapping((int)Variables.SessionId)]
			public Guid SessionId;
            [InputMapping((int)Variables.AuditDatabaseId)]
            public Int32 AuditDatabaseId;

			public Input(Guid sessionId, Int32 auditDatabaseId)
			{
                this.AuditDatabaseId = auditDatabaseId;
                this.SessionId = sessionId;
			}
		}

		/// <summary>
		/// The fields follow the SELECT list order (TimeStamp, IsAudit, DesktopGuid, DesktopName),
		/// and each is mapped by ColumnMapping to its source column.
		/// </summary>
		public struct Output
		{
			[ColumnMapping(typeof(WashEvent), (int)WashEvent.TimeStamp)] 
			public long TimeStamp;
			[ColumnMapping(typeof(WashEvent), (int)WashEvent.IsAudit)]
            public Boolean Audited;
			[ColumnMapping(typeof(DesktopInfo), (int)DesktopInfo.DesktopGuid)]
			public Guid DesktopGuid;
			[ColumnMapping(typeof(DesktopInfo), (int)DesktopInfo.DesktopName)]
			public String DesktopName;
            

		};

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure
			(String clientVersion, Guid sessionId, Int32 auditDatabaseId)
		{
            // String.Format puts (int)WashEventType.Desktop, which is 13, in place of {0}, so the
            // filter reads [WashEvent].[Event] = 13; any brace added to this text must be doubled.
            // The LEFT JOIN keeps Desktop events that have no matching DesktopInfo row and returns
            // null DesktopGuid and DesktopName for them, and with no ORDER BY the row order is not
            // fixed.
            String sql = String.Format(" SELECT" +
                            "   [WashEvent].[TimeStamp] " +
                            " , [WashEvent].[IsAudit] " +
                            " , [DesktopInfo].[DesktopGuid] " +
                            " , [DesktopInfo].[DesktopName] " +
                            "  FROM" +
                            "  [WashEvent] " +
                            " LEFT JOIN" +
                            " [DesktopInfo] "+
                               " on " +
                                            " [WashEvent].[DesktopGuid] " +
                                        " = " +
                                           "[DesktopInfo].[DesktopGuid] " +
                            " WHERE " +
                                            "[WashEvent].[SessionId]" +
                                                                " = " +
                                            "@SessionId" +
                                                                " AND " +
                                            "[WashEvent].[Event]" +
                                                                " = " +
                                            "{0}" +
                            "", (int)WashEventType.Desktop);

            try
            {
                // The query runs over a new connection built from the string returned for
                // auditDatabaseId, and the using blocks close the command and the connection even
                // when Execute throws.
                string auditDatabaseConnStr = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                using (SqlConnection connection = new SqlConnection(auditDatabaseConnStr))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        // Values are bound as parameters rather than formatted into the text, so
                        // the session Guid never becomes part of the SQL string.
                        command.Parameters.AddRange
                        (
                            new[] {
			                            InputParameter("@SessionId", typeof(Guid), sessionId),
                                        InputParameter("@AuditDatabaseId", typeof(Int32), auditDatabaseId)
								    }
                        );

                        Execute(command);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is routed to RaiseError; any other exception leaves the
                // procedure unhandled.
                RaiseError(e);
            }
		}
		#endregion		
	}
}
