using System;
using System.Diagnostics;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The audit trail of a tool's changes to this computer (such as joining a zone): between
    /// Load and Unload, each record goes to the Application event log under the source
    /// "DirectAuthorize" and to the log. A record that can't be written is only logged.
    /// </summary>
    public static class ClientAudit
    {
        private const string Source = "DirectAuthorize";

        private static EventLog g_eventLog;

        public static void Load()
        {
            try
            {
                g_eventLog = new EventLog("Application", ".", Source);
            }
            catch (Exception ex)
            {
                Log.Verbose("Unable to open the audit trail: {0}", ex);
            }
        }

        public static void Write(string format, params object[] args)
        {
            string message = SafeFormat.Format(format, args);
            Log.Information(message);
            try
            {
                if (g_eventLog != null)
                    g_eventLog.WriteEntry(message, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Log.Verbose("Unable to write the audit trail: {0}", ex);
            }
        }

        public static void Unload()
        {
            if (g_eventLog != null)
            {
                g_eventLog.Dispose();
                g_eventLog = null;
            }
        }
    }
}
