using System;
using System.Diagnostics;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The product's event log writer; EventSource names the program its entries come from. An
    /// entry that can't be written (no event log, no source) is only logged.
    /// </summary>
    public static class Event
    {
        public static string EventSource { get; set; }

        public static void Error(string format, params object[] args)
        {
            Write(EventLogEntryType.Error, format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Write(EventLogEntryType.Warning, format, args);
        }

        public static void Information(string format, params object[] args)
        {
            Write(EventLogEntryType.Information, format, args);
        }

        private static void Write(EventLogEntryType type, string format, object[] args)
        {
            var message = SafeFormat.Format(format, args);
            Log.Verbose("Event ({0}): {1}", type, message);
            try
            {
                EventLog.WriteEntry(EventSource ?? "Application", message, type);
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to write to the event log: {0}", e.Message);
            }
        }
    }
}
