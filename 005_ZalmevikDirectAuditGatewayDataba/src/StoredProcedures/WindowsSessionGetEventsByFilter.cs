/*
 * Returns the events recorded for one Windows session in an audit store database, filtered by
 * application, text and a list of event types. The procedure checks the client version and the
 * caller's replay permission. It then builds a parameterized SELECT over WashEvent and opens a
 * connection to the audit store picked by the database id. It binds the Input values plus one
 * parameter per event type and hands the command to Execute. Any SqlException along the way is
 * passed to RaiseError.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    // The procedure get a list of events from AuditStore database for an input session Id
    [Obsolete("19.35.0.0")]
    public class WindowsSessionGetEventsByFilter : GatewayStoredProcedure<WindowsSessionGetEventsByFilter, WindowsSessionGetEventsByFilter.Input, WindowsSessionGetEvents.Output, WindowsSessionGetEventsByFilter.Variables>
    {
        /// <summary>
        /// Carries the procedure's arguments, with InputMapping numbering the fields 0 to 4 in
        /// declaration order; the Variables enum lists the same names as input placeholders.
        /// </summary>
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
            public int AuditDatabaseId;

            public Input(Guid sessionId, string application, string text, string type, int auditDatabaseId)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
                Application = application;
                Text = text;
                Type = type;
            }
        }

        //For variable's Direction, we need generate those from Input and output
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
            AuditDatabaseId,
        }

        [SqlProcedure(Name = "WindowsSessionGetEventsByFilter")]

        [StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, string application, string text, string type, int auditDatabaseId)
        {
            CheckVersion(clientVersion);

            // This check happens before the type list is parsed and before any connection to the
            // audit store is opened.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            var typeParameters = new List<SqlParameter>();
            string typeList = null;
            // A null or empty type leaves typeList null and adds no IN clause, so events of every
            // type match.
            if (!string.IsNullOrEmpty(type))
            {
                var typeNames = new List<string>();
                // Each comma-separated entry is trimmed, loses one pair of surrounding single
                // quotes if present, and is bound as its own parameter rather than spliced into
                // the SQL; e.g. "'A', 'B'" gives @EventType0 = A, @EventType1 = B and typeList
                // "@EventType0,@EventType1".
                foreach (var item in type.Split(','))
                {
                    var value = item.Trim();
                    // Requiring at least two characters keeps a lone quote as it is instead of
                    // calling Substring with a length of -1.
                    if (value.Length >= 2 && value[0] == '\'' && value[value.Length - 1] == '\'')
                    {
                        value = value.Substring(1, value.Length - 2);
                    }
                    // Names are numbered from the list's current count, so they stay unique and
                    // contiguous even when entries repeat or are empty.
                    var name = "@EventType" + typeParameters.Count;
                    typeParameters.Add(new SqlParameter(name, value));
                    typeNames.Add(name);
                }
                typeList = string.Join(",", typeNames);
            }

            // A null Text or Application becomes '%' through isnull, which matches any non-null
            // column value; rows come back in SequenceNumber order.
            var query = Build(
                "SELECT",
                AllColumns,
                "FROM", typeof(WashEvent),
                "WITH (NOLOCK)",
                "WHERE", WashEvent.SessionId, "=", Variables.SessionId,
                "AND", WashEvent.Text, "like", "isnull(", Variables.Text, ",'%')",
                "AND", WashEvent.Module, "like", "isnull(", Variables.Application, ",'%')",
                string.IsNullOrEmpty(type) ? string.Empty : Build("AND", WashEvent.Event, "in (", typeList, ")"),
                "ORDER BY", WashEvent.SequenceNumber);

            try
            {
                using (var sqlConnection = new SqlConnection(GetAuditStoreDatabaseConnectionString(auditDatabaseId)))
                {
                    sqlConnection.Open();

                    using (var cmd = CreateCommand(sqlConnection, query))
                    {
                        // The Input values supply the Variables placeholders, while the
                        // @EventTypeN parameters are added separately because their number depends
                        // on the type string.
                        var parameters = Parameters(new Input(sessionId, application, text, type, auditDatabaseId));
                        cmd.Parameters.AddRange(parameters);
                        cmd.Parameters.AddRange(typeParameters.ToArray());

                        Execute(cmd);
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }
    }
}
