/*
 * Returns the events of one Windows session whose TimeStamp is strictly greater than a supplied
 * value, with the desktop name and role joined in, and ordered by sequence number. StoredProcedure
 * checks the version and replay permission, then assembles the SQL from fragments. Each empty
 * optional filter (desktop, audit flag, event type) drops its clause, while the text, application
 * and timestamp conditions are always present. It connects to the audit store chosen by
 * auditDatabaseId and executes with the eight Input values bound as parameters. SanitizeEventTypes
 * reduces the type list to integer literals embedded in the query text.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data.SqlClient;

    using Common.SqlClr;

    using Tables;

    public class WindowsSessionGetEventsWithTimeStampByFilter : GatewayStoredProcedure<
                WindowsSessionGetEventsWithTimeStampByFilter,
                WindowsSessionGetEventsWithTimeStampByFilter.Input,
                WindowsSessionGetEventsV2_1.Output,
                WindowsSessionGetEventsWithTimeStampByFilter.Variables>
    {
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "WindowsSessionGetEventsWithTimeStampByFilter")]
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            Guid sessionId,
            string application,
            string text,
            string type,
            string desktopName,
            string audited,
            int auditDatabaseId,
            long timestamp)
        {
            // Both checks happen before the query is built or any audit store connection is
            // opened.
            CheckVersion(clientVersion);

            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // The LEFT OUTER JOIN keeps events without a DesktopInfo row, with NULL desktop
            // columns. Those events survive unless a desktopName filter is given. LIKE
            // isnull(param,'%') lets a NULL text or application match any non-null value, but rows
            // whose column is NULL never match. The timestamp test is always applied and is
            // strict, yet rows are ordered by SequenceNumber, not TimeStamp.
            var query = Build(
                "SELECT", AllColumns, ",", DesktopInfo.DesktopName, ",", DesktopInfo.RoleUsed,
                "FROM", typeof(WashEvent),
                "LEFT OUTER JOIN ", typeof(DesktopInfo), "WITH (NOLOCK)",
                "ON", WashEvent.DesktopGuid, "=", DesktopInfo.DesktopGuid,
                "WHERE", WashEvent.SessionId, "=", Variables.SessionId,
                "AND", WashEvent.Text, "like", "isnull(", Variables.Text, ",'%')",
                "AND", WashEvent.Module, "like", "isnull(", Variables.Application, ",'%')",
                string.IsNullOrEmpty(desktopName) ? string.Empty : Build("AND", DesktopInfo.DesktopName, "like", "isnull(", Variables.DesktopName, ",'%')"),
                string.IsNullOrEmpty(audited) ? string.Empty : Build("AND", "(", Variables.Audited, "=", WashEvent.IsAudit, "OR", "(", Variables.Audited, "= 1", "AND", WashEvent.IsAudit, "is null))"),
                string.IsNullOrEmpty(type) ? string.Empty : Build("AND", WashEvent.Event, "in (", SanitizeEventTypes(type), ")"),
                "AND", WashEvent.TimeStamp, ">", Variables.Timestamp,
                "ORDER BY", WashEvent.SequenceNumber);

            try
            {
                // The connection string is resolved from auditDatabaseId, and the using blocks
                // dispose the connection and command even when execution throws.
                var connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, query))
                    {
                        // Eight values are bound, including Timestamp at position 7, which the
                        // strict TimeStamp comparison reads.
                        command.Parameters.AddRange(
                            Parameters(new Input(sessionId, application, text, type, desktopName, audited, auditDatabaseId, timestamp)));

                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException reaches RaiseError; other exceptions propagate unchanged.
                RaiseError(exception);
            }
        }

        /// <summary>
        /// Keeps only comma-separated items that parse as 64-bit integers under the invariant
        /// culture, re-emitting them canonically: "4, abc, 012" gives "4,12". It is only called for
        /// a non-empty type, so Split never sees null.
        /// </summary>
        private static string SanitizeEventTypes(string type)
        {
            var values = new System.Collections.Generic.List<string>();
            foreach (var item in type.Split(','))
            {
                long value;
                if (long.TryParse(item.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    values.Add(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // If nothing parses, "in (NULL)" is produced, which matches no row and yields an empty
            // result set.
            return values.Count > 0 ? string.Join(",", values) : "NULL";
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public string Application;
            [InputMapping(2)]
            public string Text;
            [InputMapping(3)]
            public string Type;
            [InputMapping(4)]
            public string DesktopName;
            /// <summary>
            /// When non-empty, the query keeps rows whose IsAudit equals this value, plus rows with
            /// NULL IsAudit when the value is 1. So "0" returns only explicitly unaudited events.
            /// </summary>
            [InputMapping(5)]
            public string Audited;
            [InputMapping(6)]
            public int AuditDatabaseId;
			/// <summary>
			/// Events must have TimeStamp strictly above this value: with events at 100, 200 and
			/// 300 and Timestamp 200, only the 300 event returns.
			/// </summary>
			[InputMapping(7)]
			public long Timestamp;

            public Input(Guid sessionId, string application, string text, string type, string desktopName, string audited, int auditDatabaseId, long timestamp)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
                Application = application;
                Text = text;
                Type = type;
                DesktopName = desktopName;
                Audited = audited;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Member order matches the InputMapping positions 0 to 7 in Input. AuditDatabaseId selects
        /// the connection rather than appearing in the query.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            Application,
            [Variable(Direction.Input)]
            Text,
            [Variable(Direction.Input)]
            Type,
            [Variable(Direction.Input)]
            DesktopName,
            [Variable(Direction.Input)]
            Audited,
            [Variable(Direction.Input)]
            AuditDatabaseId,
            [Variable(Direction.Input)]
            Timestamp,
        }
    }
}
