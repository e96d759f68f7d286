/*
 * Returns the events of one Windows session with the desktop name and role joined in, narrowed by
 * optional text, application, desktop, audit-flag and event-type filters, and ordered by sequence
 * number. StoredProcedure checks the version and replay permission, then assembles the SQL from
 * fragments, where each empty optional argument drops its clause. It resolves the connection for
 * auditDatabaseId and executes with parameters bound from Input. SanitizeEventTypes turns the
 * comma-separated type list into numeric literals written straight into the query text. Result
 * rows use the Output layout of WindowsSessionGetEventsV2_1.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data.SqlClient;

    using Common.SqlClr;

    using Tables;

    // ReSharper disable once InconsistentNaming
	public class WindowsSessionGetEventsByFilterV2_1 : GatewayStoredProcedure<
		WindowsSessionGetEventsByFilterV2_1, 
		WindowsSessionGetEventsByFilterV2_1.Input, 
		WindowsSessionGetEventsV2_1.Output,
		WindowsSessionGetEventsByFilterV2_1.Variables>
	{
		[Microsoft.SqlServer.Server.SqlProcedure(Name = "WindowsSessionGetEventsByFilterV2_1")]
		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]	
		public static void StoredProcedure(
			string clientVersion,
			Guid sessionId,			
			string application,
			string text,
			string type,
            string desktopName,
            string audited,
			int auditDatabaseId)
		{
			// Both checks run before the query is assembled and before any audit store connection
			// is opened.
			CheckVersion(clientVersion);

			if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
			{
				RaiseUnauthorizedException("You have no permission to replay this Windows session");
			}
		
			// The LEFT OUTER JOIN keeps events with no DesktopInfo row and returns NULL
			// DesktopName and RoleUsed for them. LIKE isnull(param,'%') lets a NULL text or
			// application match any non-null column value, but rows whose column is NULL never
			// match. An empty desktopName, audited or type omits its clause entirely, so events
			// without a desktop are kept unless a desktop filter is given. The audited clause
			// keeps rows where IsAudit equals the value, plus NULL IsAudit rows when the value is
			// 1: "1" returns IsAudit 1 or NULL, and "0" returns only IsAudit 0.
			var query = Build(
				"SELECT", AllColumns, ",", DesktopInfo.DesktopName, ",", DesktopInfo.RoleUsed,
                "FROM", typeof (WashEvent),
                "LEFT OUTER JOIN ", typeof(DesktopInfo), "WITH (NOLOCK)",
                "ON", WashEvent.DesktopGuid, "=", DesktopInfo.DesktopGuid,
				"WHERE", WashEvent.SessionId, "=", Variables.SessionId,
				"AND", WashEvent.Text, "like", "isnull(", Variables.Text, ",'%')",
				"AND", WashEvent.Module, "like", "isnull(", Variables.Application, ",'%')",
                string.IsNullOrEmpty(desktopName) ? string.Empty : Build("AND", DesktopInfo.DesktopName, "like", "isnull(", Variables.DesktopName, ",'%')"),
                string.IsNullOrEmpty(audited) ? string.Empty : Build("AND", "(", Variables.Audited, "=", WashEvent.IsAudit, "OR", "(", Variables.Audited, "= 1", "AND", WashEvent.IsAudit, "is null))"),
				string.IsNullOrEmpty(type) ? string.Empty : Build("AND", WashEvent.Event, "in (", SanitizeEventTypes(type), ")"),
				"ORDER BY",	WashEvent.SequenceNumber);

			try
			{
				// The connection targets the audit store chosen by auditDatabaseId, and the using
				// blocks dispose it even on failure.
				var connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
				using (var connection = new SqlConnection(connectionString))
				{
					connection.Open();
					using (var command = CreateCommand(connection, query))
					{
						// All seven Input values are bound as parameters, including Type, even
						// though the event-type filter is inlined as literals.
						command.Parameters.AddRange(
							Parameters(new Input(sessionId, application, text, type, desktopName, audited, auditDatabaseId)));

						Execute(command);
					}
				}
			}
			catch (SqlException exception)
			{
				// Only SqlException is routed to RaiseError; other exception types propagate.
				RaiseError(exception);
			}
		}

		/// <summary>
		/// Splits on commas, trims each item, and keeps only items that parse as a 64-bit integer
		/// under the invariant culture. Each kept item is written back in canonical form, and
		/// anything else is dropped, so " 3, x,07" becomes "3,7". It is called only when type is
		/// non-empty, so Split never receives null.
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

			// When no item parses, it returns NULL. "in (NULL)" matches no row, so an all-invalid
			// type list gives an empty result rather than an unfiltered one.
			return values.Count > 0 ? string.Join(",", values) : "NULL";
		}
		
		/// <summary>
		/// Positions 0 to 6 follow the member order of Variables. Audited stays a string, and SQL
		/// Server converts it when comparing it with IsAudit.
		/// </summary>
		public struct Input
		{			
			[InputMapping(0)]
			// ReSharper disable once NotAccessedField.Global
			public Guid SessionId;
			[InputMapping(1)]
			// ReSharper disable once NotAccessedField.Global
			public string Application;
			[InputMapping(2)]
			// ReSharper disable once NotAccessedField.Global
			public string Text;
			[InputMapping(3)]
			// ReSharper disable once NotAccessedField.Global
			public string Type;
            [InputMapping(4)]
            // ReSharper disable once NotAccessedField.Global
            public string DesktopName;
            [InputMapping(5)]
            // ReSharper disable once NotAccessedField.Global
            public string Audited;
			[InputMapping(6)]
			// ReSharper disable once NotAccessedField.Global
			public int AuditDatabaseId;

            public Input(Guid sessionId, string application, string text, string type, string desktopName, string audited, int auditDatabaseId)
			{
				AuditDatabaseId = auditDatabaseId;
				SessionId = sessionId;
				Application = application;
				Text = text;
				Type = type;
                DesktopName = desktopName;
                Audited = audited;
			}
		}

        /// <summary>
        /// Names the bound inputs. Type is bound as a parameter, but the query text uses only the
        /// sanitized literals derived from it.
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
            AuditDatabaseId
        }
	}
}
