using System;
using System.Diagnostics;
using System.Linq;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAudit.AuditTrail
{
    /// <summary>
    /// Writes audit trail events: each event goes to the Windows event log of its product (the
    /// source), with its id, and a text of its category, time, host, user, SID, session and
    /// parameters. CreateEvent returns 0, or 1 when the event could not be written.
    /// </summary>
    public static class AuditTrailEventsLibrary
    {
        /// <summary>
        /// Whether events can be written here (the event log can be read).
        /// </summary>
        public static bool Load()
        {
            try
            {
                return EventLog.Exists("Application");
            }
            catch (Exception e)
            {
                Log.Verbose("The audit trail is not available: {0}", e.Message);
                return false;
            }
        }

        public static int CreateEvent(string product, string category, int eventId, DateTime time, string host, string user, string sid, string sessionId, params object[] parameters)
        {
            var text = SafeFormat.Format("{0}: {1} (event {2}) at {3:u} on {4}, user {5} ({6}), session {7}: {8}", product, category, eventId, time, host, user, sid, sessionId,
                string.Join("; ", (parameters ?? new object[0]).Select(p => p == null ? string.Empty : p.ToString())));
            try
            {
                EventLog.WriteEntry(product, text, EventLogEntryType.Information, eventId);
                return 0;
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to write audit trail event {0}: {1}", text, e.Message);
                return 1;
            }
        }
    }
}
