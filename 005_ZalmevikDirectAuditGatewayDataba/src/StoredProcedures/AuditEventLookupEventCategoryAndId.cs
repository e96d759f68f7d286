using System.Collections.Generic;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Looks up, in an audit store database, the category and event id of every audit trail event
    /// of the given event groups (';' separated), with a role when roles are asked for, and of the
    /// given level (-1 for any).
    /// </summary>
    public static class AuditEventLookupEventCategoryAndId
    {
        public struct Input
        {
            public string EventType;
            public string EventRoles;
            public int EventLevel;
            public int AuditDatabaseId;

            public Input(string eventType, string eventRoles, int eventLevel, int auditDatabaseId)
            {
                EventType = eventType;
                EventRoles = eventRoles;
                EventLevel = eventLevel;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        public struct Output
        {
            public string Category;
            public int EventId;
        }

        internal static string GetSql(Input input)
        {
            // DISTINCT is needed because the LEFT JOIN can return an event once for each event
            // group row it matches.
            return SqlHelper.Build(
                "SELECT DISTINCT", AuditTrailCategory.Category, ",", BaseAuditTrailEvent.EventID,
                "FROM", typeof(BaseAuditTrailEvent),
                "INNER JOIN", typeof(AuditTrailCategory), "ON", BaseAuditTrailEvent.CategoryID, "=", AuditTrailCategory.CategoryID,
                "LEFT JOIN", typeof(BaseAuditEventGroup), "ON", BaseAuditEventGroup.Category, "=", AuditTrailCategory.Category,
                    "AND", BaseAuditEventGroup.EventID, "=", BaseAuditTrailEvent.EventID,
                "WHERE 1=1", AuditEventGetEvent.BuildAuditTrailEventGroupSql(input.EventType) ?? string.Empty,
                string.IsNullOrEmpty(input.EventRoles) ? string.Empty : SqlHelper.Build("AND", BaseAuditTrailEvent.HasRole, "= 1"),
                input.EventLevel == -1 ? string.Empty : SqlHelper.Build("AND", BaseAuditTrailEvent.Level, "= @Level"));
        }

        /// <summary>
        /// An iterator: the connection opens only when enumeration starts and stays open until
        /// enumeration ends or is disposed. Each enumeration runs the query again.
        /// </summary>
        public static IEnumerable<Output> RunSql(Input input)
        {
            string connectionString = new AccessRight().GetAuditStoreDatabaseConnectionStringById(input.AuditDatabaseId);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, GetSql(input)))
                {
                    // @Level is always added. When the level is -1 the SQL text does not use it.
                    command.Parameters.AddWithValue("@Level", input.EventLevel);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The column indexes follow the SELECT order: 0 is the category and 1
                            // the event id.
                            yield return new Output { Category = reader.GetString(0), EventId = reader.GetInt32(1) };
                        }
                    }
                }
            }
        }
    }
}
