/*
 * Returns the dzdo role and ticket values recorded in one audit session's audit trail, oldest
 * first. The stored procedure checks the client version and, for a session that exists, the
 * caller's right to read its audit trail. It then builds one SELECT over the audit trail tables of
 * the audit store chosen by auditDatabaseId and runs it there. Rows come from Zalmevik Suite
 * events in the dzdo category whose event ID is 0 with the parameter named role, or 2 with the
 * parameter named ticket. Each row holds the event ID, the parameter's text value and the event
 * time, which are the three fields of Output.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class GetRoleAndTicketListBySessionId : GatewayStoredProcedure<GetRoleAndTicketListBySessionId, GetRoleAndTicketListBySessionId.Input, GetRoleAndTicketListBySessionId.Output, GetRoleAndTicketListBySessionId.Variables>
    {
        private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
        private const string dzdo_CATEGORY = "dzdo";
        private const string ROLE_PARAM_NAME = "role";
        private const string TICKET_PARAM_NAME = "ticket";
        /// <summary>
        /// Event IDs are compared as quoted literals in the WHERE clause, and the query pairs 0
        /// with the role parameter and 2 with the ticket parameter.
        /// </summary>
        private const string EVENTID_ROLE = "0";
        private const string EVENTID_TICKET = "2";

        public struct Input
        {
            /// <summary>
            /// Mapping indices follow the Variables enum, where SessionId is 0 and AuditDatabaseId
            /// is 1.
            /// </summary>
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
            AuditDatabaseId
        }

        public struct Output
        {
            /// <summary>
            /// Role and ticket values share the single RoleOrTicket column, so eventId (0 or 2) is
            /// what tells the two kinds of row apart.
            /// </summary>
            [ColumnMapping(typeof(BaseAuditTrailEvent), 2)]
            public int eventId;
            [ColumnMapping(typeof(AuditTrailEventParameterValues), 3)]
            public string RoleOrTicket;
            [ColumnMapping(typeof(AuditTrailEvent), 1)]
            public DateTime time;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "GetRoleAndTicketListBySessionId")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            CheckVersion(clientVersion);

            // CanReadAuditTrail is consulted when SessionExists reports the session. If it
            // refuses, RaiseUnauthorizedException is called with a message naming this procedure.
            if (SessionExists(sessionId, auditDatabaseId))
            {
                if (!CanReadAuditTrail(sessionId, auditDatabaseId))
                {
                    RaiseUnauthorizedException("You have no permission to execute GetRoleAndTicketListBySessionId stored procedure.");
                }
            }

            // Each branch of the OR ties the parameter name to the value's position
            // (AuditParameter.Parameter equal to ParameterPosition). That returns only the role or
            // ticket argument of an event and none of its other parameter values. The Guid session
            // ID is formatted into a quoted literal, and the ORDER BY puts rows in ascending event
            // time.
            string sql = Build("SELECT", BaseAuditTrailEvent.EventID, ",", AuditTrailEventParameterValues.TextValue, ",", AuditTrailEvent.EventTime,
                    "FROM", typeof(AuditTrailEvent),
                    "INNER JOIN", typeof(BaseAuditTrailEvent), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                    "INNER JOIN", typeof(AuditTrailEventParameterValues), "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,
                    "INNER JOIN", typeof(AuditParameter), "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,
                    "INNER JOIN", typeof(AuditTrailCategory), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                    "INNER JOIN", typeof(AuditTrailProduct), "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID, "WHERE", 
                    AuditTrailProduct.Name, "=", string.Format("'{0}'",ZALMEVIK_SUITE_PRODUCTNAME), "AND", "(",
                    AuditTrailCategory.Category, "=", string.Format("'{0}'",dzdo_CATEGORY), "AND",
                    "(",
                      BaseAuditTrailEvent.EventID ,"=",string.Format("'{0}'", EVENTID_ROLE), "AND",
                      AuditParameter.Parameter,"=", AuditTrailEventParameterValues.ParameterPosition, "AND",
                      AuditParameter.Name,"=",string.Format("'{0}'", ROLE_PARAM_NAME),
                    ")",
                    "OR","(",
                      BaseAuditTrailEvent.EventID,"=", string.Format("'{0}'", EVENTID_TICKET),"AND",
                      AuditParameter.Parameter,"=", AuditTrailEventParameterValues.ParameterPosition, "AND",
                      AuditParameter.Name,"=", string.Format("'{0}'", TICKET_PARAM_NAME),
                    ")",
                    ")",
                    "AND",AuditTrailEvent.SessionID,"=",string.Format("'{0}'",sessionId.ToString()),"ORDER BY", AuditTrailEvent.EventTime, "ASC"
                    );

            // The query runs on a separate connection to the audit store for auditDatabaseId, and
            // the SQL text is traced on that connection before it executes.
            String connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
            using (SqlConnection localConnection = new SqlConnection(connectionString))
            {
                localConnection.Open();
                SqlTrace.Trace(localConnection, "sql = {0}", sql);

                using (var cmd = CreateCommand(localConnection, sql))
                {
                    Execute(cmd);
                }
            }

        }
    }
}
