/*
 * A stored procedure that lists one session's Desktop events with their desktop names, read from
 * an audit store database. SqlHelper.Build assembles the SELECT from enum members and table types,
 * and the command then runs over a connection chosen by the audit database id, with parameters
 * built from an Input value.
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
	public class DirectAuthorizeDesktopsGet : GatewayStoredProcedure<DirectAuthorizeDesktopsGet, DirectAuthorizeDesktopsGet.Input, DirectAuthorizeDesktopsGet.Output, DirectAuthorizeDesktopsGet.Variables>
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
		/// The fields follow the SELECT order: SystemTime, DesktopName, then IsAudit as Audited.
		/// </summary>
		public struct Output
		{
			[ColumnMapping(typeof(WashEvent), (int)WashEvent.SystemTime)]
			public long SystemTime;
			[ColumnMapping(typeof(DesktopInfo), (int)DesktopInfo.DesktopName)]
			public String DesktopName;
            [ColumnMapping(typeof(WashEvent), (int)WashEvent.IsAudit)]
            public Boolean Audited;
		};

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure
			(String clientVersion, Guid sessionId, Int32 auditDatabaseId)
		{
            // The INNER JOIN drops Desktop events whose DesktopGuid has no DesktopInfo row, unlike
            // the LEFT JOIN in DesktopTimeSpanGet, and ORDER BY SequenceNumber returns the rows in
            // a fixed order.
            String sql = SqlHelper.Build
                (
                "SELECT", WashEvent.SystemTime, ",", DesktopInfo.DesktopName, ",", WashEvent.IsAudit,
                "FROM", typeof(WashEvent),
                "INNER JOIN", typeof(DesktopInfo),
                "ON", WashEvent.DesktopGuid, "=", DesktopInfo.DesktopGuid,
                "WHERE", WashEvent.SessionId, "=", Variables.SessionId,
                "AND", WashEvent.Event, "=", WashEventType.Desktop,
                "ORDER BY", WashEvent.SequenceNumber
                );
            try
            {
                string auditDatabaseConnStr = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                using (SqlConnection connection = new SqlConnection (auditDatabaseConnStr))
                {
                    connection.Open ();
                    using (SqlCommand command = CreateCommand (connection, sql))
                    {
                        // The parameters are derived from an Input holding sessionId and
                        // auditDatabaseId instead of being listed by hand.
                        command.Parameters.AddRange (Parameters (new Input (sessionId, auditDatabaseId)));

                        Execute (command);
                    }
                }
			}
			catch (SqlException e) 
			{ 
				// Only SqlException goes to RaiseError, and by then the using blocks have already
				// closed the command and the connection.
				RaiseError (e);
			}
		}
		#endregion		
	}
}
