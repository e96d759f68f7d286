using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The program-wide log: each message whose level is in LoggingLevel goes to every listener.
    /// A listener that fails is skipped, so logging never stops a program.
    /// </summary>
    public static class Log
    {
        private static readonly List<TraceListener> s_listeners = new List<TraceListener>();

        public static List<TraceListener> Listeners
        {
            // The list itself is returned. Callers adding or removing listeners should lock it as
            // Write does.
            get { return s_listeners; }
        }

        /// <summary>
        /// By default information, trace and verbose messages are dropped.
        /// </summary>
        public static LoggingLevel LoggingLevel { get; set; } = LoggingLevel.LogFatal | LoggingLevel.LogError | LoggingLevel.LogWarning;

        public static void Error(string format, params object[] args)
        {
            Write(LoggingLevel.LogError, format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Write(LoggingLevel.LogWarning, format, args);
        }

        public static void Information(string format, params object[] args)
        {
            Write(LoggingLevel.LogInfo, format, args);
        }

        public static void Trace(string format, params object[] args)
        {
            Write(LoggingLevel.LogTrace, format, args);
        }

        public static void Verbose(string format, params object[] args)
        {
            Write(LoggingLevel.LogVerbose, format, args);
        }

        private static void Write(LoggingLevel level, string format, object[] args)
        {
            // The level is tested before formatting, so dropped messages cost no formatting.
            if ((LoggingLevel & level) == 0)
            {
                return;
            }
            // The level's name loses its "Log" prefix: LogError gives "Error: ...".
            string message = level.ToString().Substring(3) + ": " + SafeFormat.Format(format, args);
            // The lock makes writes from several threads reach each listener one message at a
            // time.
            lock (s_listeners)
            {
                foreach (TraceListener listener in s_listeners)
                {
                    try
                    {
                        listener.WriteLine(message);
                    }
                    catch (Exception)
                    {
                        // A listener that cannot write drops the message.
                    }
                }
            }
        }
    }
}
