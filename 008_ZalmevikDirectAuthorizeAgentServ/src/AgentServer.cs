/*
 * Hosts the agent's runtime around one AgentCore. The constructor sets up logging, directory
 * paging and ignored domains, a crash handler, a registry watcher and a background clock monitor.
 * Start checks that the process runs as Local System, chooses an XML-file or directory role
 * source, builds the core, initializes sessions that already exist, and only then starts the
 * watcher. Service session events become core calls, and Stop undoes Start. m_agentCore is the
 * shared state: it is null before Start finishes and after Stop, and the event handlers test it
 * before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Core;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using WTS_CONNECTSTATE_CLASS = Zalmevik.Cfw.TsAPI.WTS_CONNECTSTATE_CLASS;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public class AgentServer
    {
        /// <summary>
        /// Assigned near the end of Start and set back to null by Stop after disposal, so event
        /// handlers can see null at either end of the service's life.
        /// </summary>
        private AgentCore m_agentCore;
        /// <summary>
        /// Sessions in these states count as having a logged-on user for startup initialization;
        /// sessions that are only connected are left out here.
        /// </summary>
        private static readonly WTS_CONNECTSTATE_CLASS[] LoggedInStates = { WTS_CONNECTSTATE_CLASS.WTSActive, WTS_CONNECTSTATE_CLASS.WTSDisconnected };
        /// <summary>
        /// Watches value changes under the agent key in HKLM; the Changed handler is hooked in the
        /// constructor, but Start starts the watcher only after the core exists.
        /// </summary>
        private readonly RegistryWatcher m_configurationWatcher;

        public AgentServer()
        {
            MailSlotTraceListener mailSlotTraceListener = new MailSlotTraceListener(
                "Agent", "ZALMEVIK_DIRECTAUTHORIZE");
            Cfw.Log.Listeners.Add(mailSlotTraceListener);

            Cfw.Log.LoggingLevel = AgentSettings.LoggingLevel;

            Cfw.Event.EventSource = "DirectAuthorize Agent";

            DirectoryObject.ThrowIfDirectoryObjectDisposed = true;
            DirectoryObject.LdapPageSize = AgentSettings.LdapPageSize;
            ADForest.LdapPageSize = AgentSettings.LdapPageSize;

            // CheckConfiguration applies the same setting again whenever the registry key changes.
            ADForest.IgnoredDomains = AgentSettings.IgnoredDomains;

            // A last-chance handler that records the fault and writes a minidump.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            m_configurationWatcher = new RegistryWatcher(Microsoft.Win32.RegistryHive.LocalMachine, RegistrySchema.Agent.AGENT_REG_KEY, RegistryWatcher.RegChangeNotifyFilter.Value);
            m_configurationWatcher.Changed += CheckConfiguration;
            // Background so this never-ending loop does not keep the process alive.
            new Thread(MonitorClock) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Detects wall-clock jumps by sleeping one second and comparing the new reading with the
        /// previous one plus one second; for example, previous 10:00:00.000 and now 10:00:05.100
        /// gives expected 10:00:01.000, a 4.1 s gap, which is logged. Ordinary scheduling jitter of
        /// up to one second is not reported. Any exception ends the loop and is logged verbosely.
        /// </summary>
        private static void MonitorClock(object state)
        {
            try
            {
                TimeSpan clockResolution = TimeSpan.FromSeconds(1);
                DateTime before = DateTime.Now;

                while(true)
                {
                    Thread.Sleep(clockResolution);

                    DateTime expected = before + clockResolution;
                    DateTime actual = DateTime.Now;

                    // Duration makes the gap positive, so clocks set backwards are reported as
                    // well.
                    TimeSpan difference = (actual - expected).Duration();

                    if(difference > TimeSpan.FromSeconds(1))
                    {
                        Log.Information("Clock changed from {0:yyyy-MM-dd HH:mm:ss.fff} to {1:yyyy-MM-dd HH:mm:ss.fff}", expected, actual);
                    }

                    // Measuring from the actual reading means a single jump is reported once, not
                    // on every later tick.
                    before = actual;
                }
            }
            catch(Exception exception)
            {
                Log.Verbose("Problem monitoring clock: {0}", exception);
            }
        }

        public void Start(string[] args)
        {
            try
            {
                Event.Information("{0} starting", DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT);

                using (System.Security.Principal.WindowsIdentity windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    // Compares the process token's user SID with the well-known Local System SID;
                    // a null identity fails the check as well.
                    if (windowsIdentity == null || windowsIdentity.User != new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null))
                    {
                        // Thrown inside the try, so the catch below logs it and rethrows, and the
                        // service fails to start.
                        throw new Exception(SafeFormat.Format("The agent can only be run under the 'Local System' account.  It is currently configured to run under the account '{0}'.  Please use the Services control panel to reconfigure the {1} service.", null == windowsIdentity ? "<unknown>" : windowsIdentity.Name, DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT));
                    }//END: if (windowsIdentity == null || windowsIdentity.User != new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null))
                }//END: using (System.Security.Principal.WindowsIdentity windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent())

                IRoleSource roleSource;

                // A non-empty stub file path replaces directory lookups with roles read from that
                // XML file.
                if(!String.IsNullOrEmpty(AgentSettings.XmlRoleStubFilePath))
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, the loader does not fetch external resources that the file
                    // refers to.
                    doc.XmlResolver = null;
                    doc.Load(AgentSettings.XmlRoleStubFilePath);
                    roleSource = new XmlRoleSource(doc);
                }
                else
                {
                    roleSource = new AdRoleSource();
                }

                // From here on, SessionChange stops ignoring events.
                m_agentCore = new AgentCore(roleSource);

                // Sessions that existed before the service started produce no logon events, so
                // they are picked up here.
                InitializeSessions();

                m_configurationWatcher.Start();

                Log.Information("{0} started", DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT);
            }
            catch(Exception exception)
            {
                Event.Error("{0} was unable to start: {1}", DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT, exception);
                // Rethrown so the caller also sees that startup failed.
                throw;
            }
        }

        /// <summary>
        /// Stops the core and the watcher, closes every listed session, then disposes the core and
        /// clears it. A failure while closing sessions is kept and reported only after disposal, so
        /// the core is still disposed. Errors are written to the event log instead of being passed
        /// to the caller.
        /// </summary>
        public void Stop()
        {
            try
            {
                Event.Information("{0} stopping", DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT);

                Exception exception = null;

                m_agentCore.Stop();
                m_configurationWatcher.Stop();

                try
                {
                    CloseSessions();
                }
                catch(Exception e)
                {
                    Log.Verbose("Unable to cleanly close sessions: {0}", e);
                    // Kept rather than rethrown so the disposal below still runs.
                    exception = e;
                }

                if(null != m_agentCore)
                {
                    m_agentCore.Dispose();
                    // Once this is null, later SessionChange and CheckConfiguration calls do
                    // nothing.
                    m_agentCore = null;
                }

                if(null != exception)
                {
                    Event.Error("{0} was unable to stop gracefully: {1}", DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT, exception);
                }
            }
            catch(Exception exception)
            {
                Event.Error("{0} was unable to stop gracefully: {1}", DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT, exception);
            }
        }

        public void SessionChange(SessionChangeDescription sessionChangeDescription)
        {
            Log.Information("Session {0} change event: {1}", sessionChangeDescription.SessionId, sessionChangeDescription.Reason);

            // The agent core finishes constructing very late in the service startup,
            // but the OS is quite happy to deliver a session event to us before then.
            // If we happen to be shutting down too, we also need to ignore the event
            // because our underlying object has been disposed.  In both of these cases,
            // we can safely ignore the event because we will discover any required
            // session state changes when the agent core is initialized.
            if(null == m_agentCore)
            {
                Log.Verbose("Ignoring event because AgentCore is not finished constructing or is shutting down");
                return;
            }

            try
            {
                // Lock, disconnect and remote-control reasons are only logged. Every exception in
                // this switch is logged, not passed to the service host.
                switch(sessionChangeDescription.Reason)
                {
                    case SessionChangeReason.SessionUnlock:
                        m_agentCore.SessionUnlock(sessionChangeDescription.SessionId);
                        break;

                    case SessionChangeReason.ConsoleDisconnect:
                    case SessionChangeReason.RemoteDisconnect:
                    case SessionChangeReason.SessionLock:
                    case SessionChangeReason.SessionRemoteControl:
                        Log.Verbose("Ignoring session change {0}", sessionChangeDescription.Reason);
                        break;

                    case SessionChangeReason.ConsoleConnect:
                        // A connect reason changes the session's logon type to match how it is now
                        // reached, either from the console or remotely.
                        m_agentCore.ChangeSessionLogonType(sessionChangeDescription.SessionId, LogonType.LocalInteractive);
                        break;

                    case SessionChangeReason.RemoteConnect:
                        m_agentCore.ChangeSessionLogonType(sessionChangeDescription.SessionId, LogonType.RemoteInteractive);
                        break;

                    case SessionChangeReason.SessionLogon:
                        // If the identity of the reported session cannot be read, every active or
                        // connected session is initialized instead. Each failure is logged and the
                        // loop goes on, so one bad session does not block the rest.
                        if(IsValidSessionId(sessionChangeDescription.SessionId))
                        {
                            m_agentCore.InitializeSession(sessionChangeDescription.SessionId, true);
                        }
                        else
                        {
                            IEnumerable<int> sessionList = GetAllSessions(WTS_CONNECTSTATE_CLASS.WTSActive, WTS_CONNECTSTATE_CLASS.WTSConnected);
                            foreach(int sessionId in sessionList)
                            {
                                try
                                {
                                    m_agentCore.InitializeSession(sessionId, false);
                                }
                                catch(Exception e)
                                {
                                    Log.Error("Unable to initialize session {0}: {1}", sessionId, e);
                                }
                            }
                        }
                        break;

                    case SessionChangeReason.SessionLogoff:
                        // The event path passes true here, while the bulk close in CloseSessions
                        // passes false.
                        m_agentCore.CloseSession(sessionChangeDescription.SessionId, true);
                        break;

                    default:
                        Log.Error("Don't know how to process session change type '{0}'", sessionChangeDescription.Reason);
                        break;
                }
            }
            catch(Exception exception)
            {
                Log.Error("Unable to process a session change event: {0}", exception);
            }
        }

        /// <summary>
        /// Filters TsAPI.ListSessions by connect state and checks each session on its own; an
        /// exception for one session is logged and that session is skipped. An empty states array
        /// gives an empty list.
        /// </summary>
        private static List<int> GetAllSessions(params WTS_CONNECTSTATE_CLASS[] states)
        {
            List<int> sessions = new List<int>();

            Log.Verbose("Enumerating sessions in states:");

            foreach(WTS_CONNECTSTATE_CLASS state in states)
            {
                Log.Verbose("{0}", state);
            }

            foreach(int sessionId in TsAPI.ListSessions())
            {
                try
                {
                    WTS_CONNECTSTATE_CLASS state = (WTS_CONNECTSTATE_CLASS)TSSessionInfo.GetState(sessionId);

                    Log.Verbose("State of session {0} is {1}", sessionId, state);

                    if(states.Contains(state))
                    {
                        Log.Verbose("SessionId = {0}", sessionId);
                        // Added before the token is opened, so a failure while opening the token
                        // is logged but the session stays in the result.
                        sessions.Add(sessionId);
                        // The token is opened only to log it and is released at once.
                        using(AccessToken token = new AccessToken(TsAPI.GetWindowsIdentity((uint)sessionId)))
                        {
                            Log.Verbose("AccessToken = {0}", token);
                        }
                    }
                    else
                    {
                        Log.Verbose("Session {0} isn't in the expected states", sessionId);
                    }
                }
                catch(Exception e)
                {
                    Log.Verbose("Skipping session {0}: {1}", sessionId, e.Message);
                }
            }

            return sessions;
        }

        /// <summary>
        /// A session is valid when its identity can be read. Only Win32Exception marks it invalid;
        /// other exceptions reach the catch in SessionChange.
        /// </summary>
        private bool IsValidSessionId(int sessionId)
        {
            bool validSessionId = true;
            try
            {
                using (System.Security.Principal.WindowsIdentity windowsIdentity = TsAPI.GetWindowsIdentity((uint)sessionId))
                {
                    Log.Verbose("Session {0} is valid. The logon user of the session is {1}.",
                        sessionId, windowsIdentity.Name);
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Log.Information("Invalid session {0}. Failed to get the logon user of session: {1}.",
                    sessionId, e);
                validSessionId = false;
            }
            return validSessionId;
        }

        /// <summary>
        /// Runs on the watcher's Changed event after a half-second pause. It reads the logging
        /// level and ignored domains again and asks the core to recheck zone configuration if the
        /// core exists. Errors are logged, not passed on.
        /// </summary>
        private void CheckConfiguration(object sender, EventArgs eventArgs)
        {
            try
            {
                Thread.Sleep(500);

                Log.LoggingLevel = AgentSettings.LoggingLevel;

                ADForest.IgnoredDomains = AgentSettings.IgnoredDomains;

                if(null != m_agentCore)
                {
                    m_agentCore.CheckZoneConfiguration();
                }
            }
            catch(Exception exception)
            {
                Log.Error("Problem updating DirectAuthorize configuration: {0}", exception);
            }
        }

        /// <summary>
        /// Initializes every active or disconnected session; a failure skips only that session.
        /// </summary>
        private void InitializeSessions()
        {
            foreach(int sessionId in GetAllSessions(LoggedInStates))
            {
                try
                {
                    m_agentCore.InitializeSession(sessionId, false);
                }
                catch(Exception e)
                {
                    Log.Verbose("Skipping initialization of session {0}: {1}", sessionId, e.Message);
                }
            }
        }

        /// <summary>
        /// Unlike InitializeSessions, this closes every listed session whatever its state, and
        /// skips any that fail.
        /// </summary>
        private void CloseSessions()
        {
            foreach(int sessionId in TsAPI.ListSessions())
            {
                try
                {
                    m_agentCore.CloseSession(sessionId, false);
                }
                catch(Exception e)
                {
                    Log.Verbose("Skipping closing of session {0}: {1}", sessionId, e);
                }
            }
        }

        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Event.Error("The DirectAuthorize Agent encountered a serious error and must stop: {0}", e.ExceptionObject);
            // The minidump is named with the agent prefix given here.
            MiniDumpWriter.WriteMiniDumpAtCrash("dzagent"); // Get a mini crash dump
        }
    }
}
