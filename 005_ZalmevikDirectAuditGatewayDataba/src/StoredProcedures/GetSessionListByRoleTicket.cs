/*
 * Builds and runs a dynamic SQL query that returns the distinct audit session IDs, from a
 * caller-supplied list, whose suite events in the dzdo category carry matching role or ticket
 * parameter values. The stored procedure first checks the client version, then parses and
 * permission-checks each session ID. It then turns the semicolon-separated roles and tickets into
 * OR-lists through BuildAuditTrailEventParameterValueSql. With both lists present it intersects a
 * role query and a ticket query; otherwise it runs one query with whichever filter exists. The SQL
 * is traced and executed on a connection to the audit store picked by auditDatabaseId, while
 * Input, Output and Variables describe the parameter and result-column mapping.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;


namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure class
    /// </summary>
    [System.Obsolete("19.98.0.0")]
    public class GetSessionListByRoleTicket : GatewayStoredProcedure<GetSessionListByRoleTicket, GetSessionListByRoleTicket.Input,
        GetSessionListByRoleTicket.Output, GetSessionListByRoleTicket.Variables>
    {
        /// <summary>
        /// Separator for the roles and tickets lists; session IDs are split on commas instead.
        /// </summary>
        private static char[] elementDelimiter = new char[] { ';' };
        private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
        private const string dzdo_CATEGORY = "dzdo";
        /// <summary>
        /// Event IDs are compared as quoted string literals in the SQL: role filters use event 0
        /// and ticket filters event 2, both under the dzdo category.
        /// </summary>
        private const string EVENTID_ROLE = "0";
        private const string EVENTID_TICKET = "2";

        /// <summary>
        /// Turns "a;b" into a parenthesized OR-list of TextValue comparisons, roughly ((TextValue =
        /// N'a') OR (TextValue = N'b')), with each value passed through
        /// StringPredicate.EscapeNormalString before it is quoted. Null or empty input returns an
        /// empty string, which the caller reads as no filter.
        /// </summary>
        private static string BuildAuditTrailEventParameterValueSql(string elements)
        {
            if (string.IsNullOrEmpty(elements))
            {
                return string.Empty;
            }

            // RemoveEmptyEntries drops blanks from inputs such as "a;;b" or a trailing ";", so
            // every entry is non-empty and the first and last index checks below land on real
            // values.
            var values = elements.Split(elementDelimiter, StringSplitOptions.RemoveEmptyEntries);

            if (values != null)
            {
                StringBuilder sql = new StringBuilder();
                for (int i = 0; i < values.Length; i++)
                {
                    if (!string.IsNullOrEmpty(values[i]))
                    {
                        // The opening parenthesis comes with the first item and the closing one
                        // with the last, so a single value "a" gives ((TextValue = N'a')).
                        if (i == 0)
                        {
                            sql.Append("(");
                        }

                        string item = SqlHelper.Build("(",
                            AuditTrailEventParameterValues.TextValue, "=",
                            "N'" + StringPredicate.EscapeNormalString(values[i]) + "'",
                            ")");

                        if (i != values.Length - 1)
                        {
                            sql.Append(item);
                            sql.Append("OR");
                        }
                        else
                        {
                            sql.Append(item);
                            sql.Append(")");
                        }
                    }
                }

                return sql.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Debug code.
        /// Writes the given message as a trace to the audit store database.
        /// </summary>
        /// <param name="msg">Message you want to output.</param>
        /// <param name="auditDatabaseId">Id of the audit store database.</param>
        public static void LogMessage(string msg, int auditDatabaseId)
        {
            // Each call opens its own connection to the audit store chosen by auditDatabaseId and
            // disposes of it after the trace.
            string connStr = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlTrace.Trace(conn, "DEBUGTRACE = {0}", msg);
            }
        }

        /// <summary>
        /// Registered under the same procedure name; clientVersion is checked here but is not part
        /// of the Variables mapping below.
        /// </summary>
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "GetSessionListByRoleTicket")]
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string roles, string tickets,
            string sessionIds, int auditDatabaseId)
        {
            // The version check runs before any parsing or database access.
            CheckVersion(clientVersion);

            // An empty list gives IN (NULL), which matches no session.
            string sessionIdList = "NULL";

            if (!string.IsNullOrEmpty(sessionIds))
            {
                string[] strSessionIds = sessionIds.Split(new char[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);

                List<string> validSessionIds = new List<string>();

                foreach (string strSessionId in strSessionIds)
                {
                    Guid sessionId = Guid.Empty;
                    try
                    {
                        // remove string delimiter
                        string strValue = strSessionId.Trim();
                        // Accepts both bare GUIDs and the quoted form N'guid'; for N'abc' (length
                        // 6), Substring(2, 3) keeps abc, dropping the prefix and the last
                        // character.
                        if (strValue.StartsWith("N'"))
                        {
                            strValue = strValue.Substring(2, strValue.Length - 3);
                        }                        
                        sessionId = new Guid(strValue);
                    }
                    catch (Exception)
                    {
                    }

                    // A failed parse is swallowed and leaves sessionId at Guid.Empty, so this one
                    // check rejects both unparsable entries and the empty GUID, and the whole call
                    // fails on the first bad entry.
                    if (sessionId == Guid.Empty)
                    {
                        throw new Exception("Incorrect value for input parameter sessionIds");
                    }

                    // Permission is checked only for sessions that exist; an ID with no session
                    // passes through and simply matches nothing in the query.
                    if (SessionExists(sessionId, auditDatabaseId) && !CanReadAuditTrail(sessionId, auditDatabaseId))
                    {
                        RaiseUnauthorizedException("You have no permission to execute GetSessionListByRoleTicket stored procedure");
                    }

                    // The ID written into the SQL is the parsed Guid's string form, not the
                    // caller's text, so only GUID characters reach the IN list.
                    validSessionIds.Add("N'" + sessionId.ToString() + "'");
                }

                // If the input held only commas, no entries survive the split and the list falls
                // back to NULL.
                sessionIdList = validSessionIds.Count > 0 ? string.Join(",", validSessionIds) : "NULL";
            }

            string whereSql = BuildAuditTrailEventParameterValueSql(roles);
            string whereSql1 = BuildAuditTrailEventParameterValueSql(tickets);

            string where1 = string.Empty;
            string where2 = string.Empty;
            string where3 = string.Empty;

            // The role filter requires the dzdo category, event 0, a parameter named role and one
            // of the listed values.
            if (!string.IsNullOrEmpty(whereSql))
            {
                // filter role
                where1 = SqlHelper.Build("AND", "(",
                        AuditTrailCategory.Category, "=", string.Format ("'{0}'", dzdo_CATEGORY),
                        "AND", BaseAuditTrailEvent.EventID, "=", string.Format("'{0}'", EVENTID_ROLE),
                        "AND", AuditParameter.Name, "=", "N'role'",
                        "AND", whereSql, ")");
            }

            if (!string.IsNullOrEmpty(whereSql1))
            {
                // filter ticket
                where2 = SqlHelper.Build("AND", "(",
                        AuditTrailCategory.Category, "=", string.Format ("'{0}'", dzdo_CATEGORY),
                        "AND", BaseAuditTrailEvent.EventID, "=", string.Format("'{0}'", EVENTID_TICKET),
                        "AND", AuditParameter.Name, "=", "N'ticket'",
                        "AND", whereSql1, ")");
            }

            // With both lists, INTERSECT keeps only sessions that have both a matching role event
            // and a matching ticket event; each half applies its own filter plus the session list.
            if (!string.IsNullOrEmpty(whereSql) && !string.IsNullOrEmpty(whereSql1))
            {
                where3 = Build("SELECT",
                    "DISTINCT",
                    AuditTrailEvent.SessionID,
                    "FROM", typeof(AuditTrailEvent),

                    "INNER JOIN", typeof(BaseAuditTrailEvent),
                    "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,

                    "INNER JOIN", typeof(AuditTrailCategory),
                    "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,

                    "INNER JOIN", typeof(AuditTrailProduct),
                    "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,

                    "INNER JOIN", typeof(AuditParameter),
                    "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,

                    "INNER JOIN", typeof(AuditTrailEventParameterValues),
                    "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,

                    "WHERE",
                    AuditTrailProduct.Name, "=", string.Format ("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                    string.IsNullOrEmpty(where1) ? SqlHelper.Build(string.Empty) : where1,
                    "AND",
                    AuditTrailEvent.SessionID, "IN (", sessionIdList, ")",

                    "INTERSECT",

                    "SELECT",
                    "DISTINCT",
                    AuditTrailEvent.SessionID,
                    "FROM", typeof(AuditTrailEvent),

                    "INNER JOIN", typeof(BaseAuditTrailEvent),
                    "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,

                    "INNER JOIN", typeof(AuditTrailCategory),
                    "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,

                    "INNER JOIN", typeof(AuditTrailProduct),
                    "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,

                    "INNER JOIN", typeof(AuditParameter),
                    "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,

                    "INNER JOIN", typeof(AuditTrailEventParameterValues),
                    "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,

                    "WHERE",
                    AuditTrailProduct.Name, "=", string.Format ("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                    string.IsNullOrEmpty(where2) ? SqlHelper.Build(string.Empty) : where2,
                    "AND",
                    AuditTrailEvent.SessionID, "IN (", sessionIdList, ")");
            }
            else
            {
                // At most one of where1 and where2 is non-empty here. With neither, the query
                // returns every listed session that has any suite event with a parameter value,
                // because the inner joins still need rows in AuditParameter and
                // AuditTrailEventParameterValues.
                where3 = Build("SELECT",
                    "DISTINCT",
                    AuditTrailEvent.SessionID,
                    "FROM", typeof(AuditTrailEvent),

                    "INNER JOIN", typeof(BaseAuditTrailEvent),
                    "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,

                    "INNER JOIN", typeof(AuditTrailCategory),
                    "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,

                    "INNER JOIN", typeof(AuditTrailProduct),
                    "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,

                    "INNER JOIN", typeof(AuditParameter),
                    "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,

                    "INNER JOIN", typeof(AuditTrailEventParameterValues),
                    "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,

                    "WHERE",
                    AuditTrailProduct.Name, "=", string.Format ("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                    string.IsNullOrEmpty(where1) ? SqlHelper.Build(string.Empty) : where1, string.IsNullOrEmpty(where2) ? SqlHelper.Build(string.Empty) : where2,
                    "AND",
                    AuditTrailEvent.SessionID, "IN (", sessionIdList, ")");
            }

            string sql = where3;

            string connStr = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                // The final SQL is traced on the same connection before it runs.
                SqlTrace.Trace(conn, "sql = {0}", sql);

                // CreateCommand and Execute come from the base class; the only selected column is
                // AuditTrailEvent.SessionID, which Output maps.
                using (SqlCommand command = CreateCommand(conn, sql))
                {
                    Execute(command);
                }
            }
        }

        #region Implements IStoredProcedure

        /// <summary>
        /// Input type for the stored procedure.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Each field is tied to a Variables member by its integer value, so the enum order
            /// fixes this mapping.
            /// </summary>
            [InputMapping((int)Variables.Roles)]
            public string Roles;

            [InputMapping((int)Variables.Tickets)]
            public string Tickets;

            [InputMapping((int)Variables.SessionIds)]
            public string SessionIds;

            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;

            public Input(string roles, string tickets, string sessionIds,
                int auditDatabaseId)
            {
                this.SessionIds = sessionIds;
                this.Roles = roles;
                this.Tickets = tickets;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Output type for the stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Maps the single SessionID column that both query forms select.
            /// </summary>
            [ColumnMapping(typeof(AuditTrailEvent), (int)AuditTrailEvent.SessionID)]
            public Guid SessionId;
        }

        /// <summary>
        /// Roles is 0 and the others follow as 1, 2 and 3; reordering the members changes the
        /// indices that Input uses.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Roles = 0,
            [Variable(Direction.Input)]
            Tickets,
            [Variable(Direction.Input)]
            SessionIds,
            [Variable(Direction.Input)]
            AuditDatabaseId
        }
        #endregion
    }
}
