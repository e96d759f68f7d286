/*
 * Runs a session-side worker that connects to a named pipe given on the command line and answers
 * requests from dzagent until it is asked to exit or the connection drops. Main first sets up
 * logging, the ignored AD domain list and a registry watcher that keeps the logging level current.
 * It then hooks process-wide handlers and enters the request loop. Each request is turned into a
 * reply by SessionServer.ProcessMessage, and failures become error replies rather than ending the
 * loop. On OS major versions below 6 it also handles session end, starting a logoff when the
 * reason is Logoff.
 */
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Session.Common;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Zalmevik.DirectAuthorize.Session.Process
{
    class Program
    {
        /// <summary>
        /// Session-end handling is subscribed only when the OS major version is below this value.
        /// </summary>
        private const int VISTA_MAJOR_VERSION = 6;
        /// <summary>
        /// Keeps the exact delegate that was added so it can be removed later; null means not
        /// subscribed, which lets subscribe and unsubscribe be called more than once safely.
        /// </summary>
        private static SessionEndedEventHandler m_sessionEndedEventhandler;

        static void Main(string[] args)
        {
            // Configure the trace logger to use a mail slot and the configured trace level
            foreach (TraceListener l in Debug.Listeners) { if (l is DefaultTraceListener) ((DefaultTraceListener)l).AssertUiEnabled = false; }
            MailSlotTraceListener debugListener = new MailSlotTraceListener("dzsession", "ZALMEVIK_DIRECTAUTHORIZE");
            Log.Listeners.Add(debugListener);
            Log.LoggingLevel = AgentSettings.LoggingLevel;

            // init ignore AD domain list
            Cfw.DirectoryServices.ActiveDirectory.ADForest.IgnoredDomains = AgentSettings.IgnoredDomains;

            // Fires on value changes under the agent key, letting the logging level change without
            // restarting the process.
            RegistryWatcher agentKeyWatcher = new RegistryWatcher(RegistryHive.LocalMachine, RegistrySchema.Agent.AGENT_REG_KEY, RegistryWatcher.RegChangeNotifyFilter.Value);
            agentKeyWatcher.Changed += RegistryWatcherChanged;
            agentKeyWatcher.Start();

            // Configure the event logger
            Zalmevik.Cfw.Event.EventSource = "dzsession";

            // Only logs the exception; it does not keep the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Subscribed before the try block so the finally block always unsubscribes, including
            // on the early return for bad arguments.
            SubscribeSessionEndedEvent();
            try
            {
                foreach (String arg in args)
                    Log.Verbose("Arg = '{0}'", arg);
                // Exactly two arguments are required; only the second is read, as the pipe
                // name. Any other count logs an error and exits before connecting.
                if (args.Length != 2)
                {
                    Log.Error("Arguments are not as expected");
                    return;
                }
                String pipeName = args[1];
                // The using block disposes the server whenever ProcessRequests returns, whether on
                // ExitReply or on a lost connection.
                using (SessionServer sessionServer = new SessionServer(pipeName))
                {
                    sessionServer.Connect();
                    Log.Verbose("Connected to dzagent");
                    ProcessRequests(sessionServer);
                }
            }
            finally
            {
                // Clear event handler
                UnsubscribeSessionEndedEvent();

                agentKeyWatcher.Dispose();
            }
        }

        private static void SubscribeSessionEndedEvent()
        {
            // Example: major version 5 with no handler yet subscribes; version 6 or higher, or an
            // existing handler, does nothing.
            if (Environment.OSVersion.Version.Major < VISTA_MAJOR_VERSION && m_sessionEndedEventhandler == null)
            {
                Log.Information("Subscribe SessionEnded event handler");
                m_sessionEndedEventhandler = new SessionEndedEventHandler(SystemEvents_SessionEnded);
                SystemEvents.SessionEnded += m_sessionEndedEventhandler;
            }
        }

        private static void UnsubscribeSessionEndedEvent()
        {
            if (m_sessionEndedEventhandler != null)
            {
                Log.Information("Unsubscribe SessionEnded event");
                SystemEvents.SessionEnded -= m_sessionEndedEventhandler;
                m_sessionEndedEventhandler = null;
            }
        }

        /// <summary>
        /// Removes itself first so it acts at most once; only the Logoff reason leads to further
        /// action, and any other reason is just logged.
        /// </summary>
        private static void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs eventArgs)
        {
            Log.Information("SessionEnded event received: {0}", eventArgs.Reason);
            UnsubscribeSessionEndedEvent();

            if (eventArgs.Reason == SessionEndReasons.Logoff)
            {
                try
                {
                    System.Diagnostics.Process[] ps = System.Diagnostics.Process.GetProcessesByName("shutdown");
                    // A running process named shutdown suppresses the launch, so a second logoff
                    // command is not started.
                    if (ps.Length == 0)
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo("shutdown");
                        startInfo.Arguments = "/l";
                        startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                        Log.Information(SafeFormat.Format("Starting {0} {1}", startInfo.FileName, startInfo.Arguments));
                        System.Diagnostics.Process.Start(startInfo);
                    }
                }
                catch (Win32Exception e)
                {
                    // Only Win32Exception from the launch is caught here; other exception types
                    // propagate out of the handler.
                    Log.Error("Failed to launch shutdown to logoff: {0},{1}", e.Message, e.NativeErrorCode);
                }
            }
        }

        /// <summary>
        /// Handles one request per iteration and always tries to send a reply, even after a
        /// processing failure.
        /// </summary>
        public static void ProcessRequests(SessionServer sessionServer)
        {
            bool exitRequested = false;
            while (!exitRequested)
            {
                SessionMessage reply;
                SessionMessage request;
                try
                {
                    try
                    {
                        request = sessionServer.ReceiveRequest();
                    }
                    catch (EndOfStreamException)
                    {
                        Log.Error("Lost connection to dzagent.  Exiting.");
                        // End of stream means the pipe closed, so the loop ends without sending
                        // any reply.
                        return;
                    }
                    Log.Verbose("Processing message {0} from dzagent: {1}", request.GetType(), request);
                    reply = sessionServer.ProcessMessage(request);
                    // The flag is set before the reply is sent, so the ExitReply still goes out
                    // and the loop ends afterwards.
                    exitRequested = reply is ExitReply;
                    if (exitRequested)
                        Log.Verbose("The dzsession process is exiting per request from dzagent");
                }
                catch (Exception e)
                {
                    Log.Verbose("Got exception processing request: {0}", e);
                    // Any other failure in receiving or processing becomes an error reply carrying
                    // the exception message, and the loop keeps running.
                    reply = new SessionErrorReply { ShortMessage = e.Message };
                }
                Log.Verbose("Message reply {0}", reply);
                try
                {
                    sessionServer.SendReply(reply);
                }
                catch (Exception e)
                {
                    Log.Verbose("Got an exception sending back reply: {0}", e);
                    // A failed send is not retried; after a one-second pause the loop goes on to
                    // the next receive, or ends if exit was already requested.
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }
        }

        private static void RegistryWatcherChanged(object sender, EventArgs e)
        {
            Log.LoggingLevel = AgentSettings.LoggingLevel;
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, and such objects are not logged.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                Log.Error("Unhandled exception in dzsession: {0}", ex);
            }
        }
    }
}
