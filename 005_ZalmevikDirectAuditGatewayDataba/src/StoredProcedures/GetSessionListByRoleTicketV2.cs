/*
 * Finds the audit sessions whose dzdo audit trail records any of the given roles and any of the
 * given tickets. Roles and tickets arrive as semicolon-separated strings.
 * BuildAuditTrailEventParameterValueSql turns each list into an OR group of escaped N'...'
 * comparisons, and the stored procedure wraps each group with category, event ID and
 * parameter-name filters. When both lists yield a group, the role and ticket session sets are
 * intersected; otherwise a single subquery uses whichever group exists. After a version check and
 * an access check on the context connection, distinct session IDs are returned from the audit
 * store chosen by auditDatabaseId.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class GetSessionListByRoleTicketV2 : GatewayStoredProcedure<GetSessionListByRoleTicketV2, GetSessionListByRoleTicketV2.Input, GetSessionListByRoleTicketV2.Output, GetSessionListByRoleTicketV2.Variables>
    {
        /// <summary>
        /// Separator for the roles and tickets lists, for example "admin;ops".
        /// </summary>
        private static readonly char[] elementDelimiter = { ';' };
        private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
        private const string dzdo_CATEGORY = "dzdo";
        private const string EVENTID_ROLE = "0";
        private const string EVENTID_TICKET = "2";

        /// <summary>
        /// Turns "admin;ops" into roughly "((TextValue = N'admin')OR(TextValue = N'ops'))", with
        /// exact spacing set by SqlHelper.Build. The opening bracket goes before item 0, OR follows
        /// every item but the last, and the closing bracket follows the last. A single item "admin"
        /// gives "((TextValue = N'admin'))". Null or empty input returns an empty string, and so
        /// does ";;", because RemoveEmptyEntries leaves an empty array and the loop appends
        /// nothing.
        /// </summary>
        private static string BuildAuditTrailEventParameterValueSql(string elements)
        {
            string[] strArray = null;
            if (!string.IsNullOrEmpty(elements))
            {
                // RemoveEmptyEntries drops blanks from doubled or trailing semicolons, so
                // "admin;;" yields one item and the index-based bracket placement still balances.
                strArray = elements.Split(elementDelimiter, StringSplitOptions.RemoveEmptyEntries);
            }
            if(strArray != null)
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

                for (int i = 0; i < strArray.Length; i++)
                {
                    if(!(string.IsNullOrEmpty(strArray[i])))
                    {
                        if(i == 0)
                        {
                            stringBuilder.Append("(");
                        }
                        // Each value goes through StringPredicate.EscapeNormalString before it is
                        // placed inside an N'...' Unicode literal compared against the parameter's
                        // text value.
                        string bracelevel = SqlHelper.Build("(", AuditTrailEventParameterValues.TextValue, "=", "N'" + StringPredicate.EscapeNormalString(strArray[i]) + "'", ")");

                        if (i != strArray.Length -1)
                        {
                            stringBuilder.Append(bracelevel);
                            stringBuilder.Append("OR");
                        }
                        else
                        {
                            stringBuilder.Append(bracelevel);
                            stringBuilder.Append(")");
                        }
                    }
                }
                return stringBuilder.ToString();
            }
            else
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// Mapping indices follow the Variables enum order: Roles is 0, Tickets is 1 and
        /// AuditDatabaseId is 2.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public string Roles;

            [InputMapping(1)]
            public string Tickets;

            [InputMapping(2)]
            public int AuditDatabaseId;

            public Input(string roles, string tickets, int auditDatabaseId)
            {
                this.Roles = roles;
                this.Tickets = tickets;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Roles = 0,
            [Variable(Direction.Input)]
            Tickets,
            [Variable(Direction.Input)]
            AuditDatabaseId
        }

        public struct Output
        {
            [ColumnMapping(typeof(AuditTrailEvent), 5)]
            public Guid SessionId;
        }

        /// <summary>
        /// Opens a connection to the audit store for auditDatabaseId only to write msg through
        /// SqlTrace under a DEBUGTRACE label; nothing is queried.
        /// </summary>
        public static void LogMessage(string msg, int auditDatabaseId)
        {
            String connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
            using (SqlConnection localConnection = new SqlConnection(connectionString))
            {
                localConnection.Open();
                SqlTrace.Trace(localConnection, "DEBUGTRACE = {0}", msg);
            }
           
        }

        [SqlProcedure(Name = "GetSessionListByRoleTicketV2")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string roles, string tickets, int auditDatabaseId)
        {
            #region Pre-process: CheckVersion and check permission
            CheckVersion(clientVersion);
            // Rights are read over the context connection, which is the caller's own session
            // rather than the audit store. The caller passes with either CanPerformAudit or
            // CanManageAuditRole.
            AccessRight accessRight = new AccessRight("context connection=true");
            if (!accessRight.CanPerformAudit && !accessRight.CanManageAuditRole)
            {
                // A denial is not thrown. It is sent to the client as a RAISERROR with severity 16
                // and state 127, and the procedure returns without building or running the query.
                byte state = 127;
                string raiseErrorStr = string.Format("RAISERROR('{0}',16,{1})", "Access denied.", state);
                using (SqlCommand cmd = SqlHelper.CreateCommand(raiseErrorStr))
                {
                    SqlContext.Pipe.ExecuteAndSend(cmd);
                }
                return;
            }
            #endregion
            string rolesSql = BuildAuditTrailEventParameterValueSql(roles);
            string ticketsSql = BuildAuditTrailEventParameterValueSql(tickets);
            string auditTrailEventParameterValueRoleSql = string.Empty;
            string auditTrailEventParameterValueTicketSql = string.Empty;
            // A fragment is built only for a non-empty list. It starts with AND so it can follow
            // the product filter, and requires the dzdo category, event ID 0, a parameter named
            // role and the OR group of role values.
            if(!string.IsNullOrEmpty(rolesSql))
            {
                auditTrailEventParameterValueRoleSql = SqlHelper.Build("AND","(", AuditTrailCategory.Category, "=", string.Format("'{0}'", dzdo_CATEGORY) ,"AND", BaseAuditTrailEvent.EventID,"=",string.Format("'{0}'", EVENTID_ROLE), "AND", AuditParameter.Name, "=", "N'role'", "AND", rolesSql, ")");
            }
            // Tickets get the same shape of fragment, with event ID 2 and the parameter named
            // ticket.
            if (!string.IsNullOrEmpty(ticketsSql))
            {
                auditTrailEventParameterValueTicketSql = SqlHelper.Build("AND", "(", AuditTrailCategory.Category, "=", string.Format("'{0}'", dzdo_CATEGORY), "AND", BaseAuditTrailEvent.EventID, "=", string.Format("'{0}'", EVENTID_TICKET), "AND", AuditParameter.Name, "=", "N'ticket'", "AND", ticketsSql, ")");
            }

            string finalsql = string.Empty;

            // With both lists present, INTERSECT keeps only sessions that have a matching role
            // event and also a matching ticket event. For example, roles "admin" with tickets "T1"
            // returns sessions that have both, not sessions that have either one.
            if (!string.IsNullOrEmpty(rolesSql) && !string.IsNullOrEmpty(ticketsSql))
            {
                // The outer query takes IDs from the Session table, so a session ID found only in
                // audit trail events and not in Session is not returned.
                finalsql = Build("SELECT DISTINCT", Session.SessionId, "FROM", typeof(Session),
                    "WHERE", Session.SessionId, "IN (",
                        "SELECT", "DISTINCT", AuditTrailEvent.SessionID, "FROM", typeof(AuditTrailEvent),
                        "INNER JOIN", typeof(BaseAuditTrailEvent), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                        "INNER JOIN", typeof(AuditTrailCategory), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                        "INNER JOIN", typeof(AuditTrailProduct), "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
                        "INNER JOIN", typeof(AuditParameter), "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,
                        "INNER JOIN", typeof(AuditTrailEventParameterValues), "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,
                        "WHERE", AuditTrailProduct.Name, "=", string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                        string.IsNullOrEmpty(auditTrailEventParameterValueRoleSql) ? SqlHelper.Build(string.Empty) : auditTrailEventParameterValueRoleSql,
                    "INTERSECT",
                        "SELECT", "DISTINCT", AuditTrailEvent.SessionID, "FROM", typeof(AuditTrailEvent),
                        "INNER JOIN", typeof(BaseAuditTrailEvent), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                        "INNER JOIN", typeof(AuditTrailCategory), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                        "INNER JOIN", typeof(AuditTrailProduct), "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
                        "INNER JOIN", typeof(AuditParameter), "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,
                        "INNER JOIN", typeof(AuditTrailEventParameterValues), "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,
                        "WHERE", AuditTrailProduct.Name, "=", string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                        string.IsNullOrEmpty(auditTrailEventParameterValueTicketSql) ? SqlHelper.Build(string.Empty) : auditTrailEventParameterValueTicketSql,
                    ")"
                    );
            }
            else
            {
                // With one list present, the subquery carries that list's fragment and the other
                // adds nothing. With neither list, the product name is the only remaining WHERE
                // condition.
                finalsql = Build("SELECT DISTINCT", Session.SessionId, "FROM", typeof(Session),
                                  "WHERE", Session.SessionId, "IN (",
                                      "SELECT", "DISTINCT", AuditTrailEvent.SessionID, "FROM", typeof(AuditTrailEvent),
                                      "INNER JOIN", typeof(BaseAuditTrailEvent), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                                      "INNER JOIN", typeof(AuditTrailCategory), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                                      "INNER JOIN", typeof(AuditTrailProduct), "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
                                      "INNER JOIN", typeof(AuditParameter), "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,
                                      "INNER JOIN", typeof(AuditTrailEventParameterValues), "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,
                                      "WHERE", AuditTrailProduct.Name, "=", string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                                      string.IsNullOrEmpty(auditTrailEventParameterValueRoleSql)? SqlHelper.Build(string.Empty): auditTrailEventParameterValueRoleSql,
                                      string.IsNullOrEmpty(auditTrailEventParameterValueTicketSql)? SqlHelper.Build(string.Empty): auditTrailEventParameterValueTicketSql,
                                  ")"
                                  );
            }
            
            // The trace and the query run on a new connection to the selected audit store, not on
            // the context connection used for the access check.
            string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
            using (SqlConnection localConnection = new SqlConnection(connectionString))
            {
                localConnection.Open();
                SqlTrace.Trace(localConnection, "sql = {0}", finalsql);
                using (var cmd = CreateCommand(localConnection, finalsql))
                {
                    Execute(cmd);
                }
            }
        }
    }
}
