using System;
using System.Diagnostics;
using System.Linq;

namespace Zalmevik.DirectAudit.AuditTrail
{
    /// <summary>
    /// Writes audit trail events of the products to the Windows Application event log, one
    /// entry per event, with the product as the event source. CreateEvent returns 0 when the
    /// event is written and the error code otherwise; Load tells whether the log can be reached.
    /// </summary>
    public static class AuditTrailEventsLibrary
    {
        private const string LogName = "Application";

        public static bool Load()
        {
            try
            {
                return EventLog.Exists(LogName);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Audit trail: the event log cannot be reached: " + e.Message);
                return false;
            }
        }

        public static int CreateEvent(string product, string category, int eventId, DateTime time, string hostName,
            string userName, string userSid, string sessionId, params object[] arguments)
        {
            string message = string.Format("{0}\r\nCategory: {1}\r\nTime: {2:o}\r\nHost: {3}\r\nUser: {4} ({5})\r\nSession: {6}\r\n{7}",
                product, category, time, hostName, userName, userSid, sessionId,
                string.Join("\r\n", (arguments ?? new object[0]).Select(a => Convert.ToString(a))));
            try
            {
                EventLog.WriteEntry(product, message, EventLogEntryType.Information, eventId);
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult != 0 ? e.HResult : -1;
            }
        }
    }
}
