using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using Zalmevik.Cfw;
using Zalmevik.DirectAudit.AuditDatabase;
using Zalmevik.DirectAudit.Common.Dz;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Wash.WashContract;

namespace Zalmevik.DirectAudit
{
    /// <summary>
    /// The audit agent: serves the authorization agent's requests on its pipe, keeps each
    /// session's audit state and desktops, and passes them to the session's recorder (wash) over
    /// WashPipe-{session id}. The state is also written to the agent settings for the
    /// configuration and diagnostics programs.
    /// </summary>
    public class Wdad
    {
        /// <summary>
        /// Each call to the recorder may wait up to this long to connect to WashPipe-{session id}.
        /// </summary>
        private static readonly TimeSpan WashConnectTimeout = TimeSpan.FromSeconds(3);

        private readonly object m_lock = new object();
        /// <summary>
        /// Keyed by session id, then desktop guid. An update replaces a session's inner dictionary
        /// whole and never changes it afterwards, so a queued send can read it outside the lock.
        /// </summary>
        private readonly Dictionary<int, Dictionary<Guid, DesktopInfo>> m_desktops = new Dictionary<int, Dictionary<Guid, DesktopInfo>>();
        private readonly Dictionary<int, bool> m_videoAudit = new Dictionary<int, bool>();
        private WdadServer m_server;
        private AgentState m_state = AgentState.Unknown;

        public AgentState CurrentState
        {
            get { return m_state; }
            private set
            {
                m_state = value;
                // Every change is also written to the agent settings, so the configuration and
                // diagnostics programs see it.
                AgentSettings.CurrentState = value;
            }
        }

        public void Start()
        {
            Log.Verbose("wdad starting");
            CurrentState = AgentState.Initializing;
            m_server = new WdadServer(this);
            m_server.Start();
            CurrentState = AgentState.Initialized;
            Log.Verbose("wdad started");
        }

        public void Stop()
        {
            Log.Verbose("wdad stopping");
            // Stopped is set before the server stops, so requests still served during shutdown
            // report not running.
            CurrentState = AgentState.Stopped;
            if (m_server != null)
            {
                m_server.Stop();
                m_server = null;
            }
        }

        /// <summary>
        /// Answers one request from the pipe. An unknown request gets a WdadErrorReply.
        /// </summary>
        public WdadMessage ProcessMessage(WdadMessage request)
        {
            Log.Verbose("Processing {0}", request);
            if (request is IsWdadRunningRequest)
            {
                // Only Initialized counts as running. Unknown, Initializing and Stopped all reply
                // false.
                return new IsWdadRunningReply { IsRunning = CurrentState == AgentState.Initialized };
            }
            UpdateAuditStateRequest update = request as UpdateAuditStateRequest;
            if (update != null)
            {
                foreach (SessionAuditInfo session in update.Sessions)
                {
                    UpdateSession(session);
                }
                return new UpdateAuditStateReply();
            }
            SwitchDesktopRequest switchDesktop = request as SwitchDesktopRequest;
            if (switchDesktop != null)
            {
                DesktopInfo desktop;
                lock (m_lock)
                {
                    Dictionary<Guid, DesktopInfo> desktops;
                    // If the session or the desktop is unknown, a DesktopInfo is built from the
                    // request alone. It is sent but not stored.
                    if (!m_desktops.TryGetValue(switchDesktop.SessionId, out desktops) || !desktops.TryGetValue(switchDesktop.DesktopGuid, out desktop))
                    {
                        desktop = new DesktopInfo(switchDesktop.SessionId, new DesktopData { DesktopName = switchDesktop.DesktopName, DesktopGuid = switchDesktop.DesktopGuid });
                    }
                }
                // The send is queued after the lock is released, so the lock is never held while
                // talking to the recorder.
                Send(() => WashSessionPipeClient.SendDesktopSwitchInfo(switchDesktop.SessionId, desktop, WashConnectTimeout));
                return new SwitchDesktopReply();
            }
            return new WdadErrorReply { Message = SafeFormat.Format("Unexpected request {0}", request) };
        }

        private void UpdateSession(SessionAuditInfo session)
        {
            // Built before taking the lock. If two desktops share a guid, the last one wins.
            Dictionary<Guid, DesktopInfo> desktops = new Dictionary<Guid, DesktopInfo>();
            foreach (DesktopData desktop in session.Desktops)
            {
                desktops[desktop.DesktopGuid] = new DesktopInfo(session.SessionId, desktop);
            }
            bool videoAudit = session.VideoAudit;
            lock (m_lock)
            {
                // This replaces the session's earlier desktops and flag rather than merging with
                // them.
                m_desktops[session.SessionId] = desktops;
                m_videoAudit[session.SessionId] = videoAudit;
            }
            SendSessionState(session.SessionId, desktops, videoAudit);
        }

        /// <summary>
        /// A session that logs on or connects gets the state the agent holds for it; one that
        /// logs off is forgotten.
        /// </summary>
        public void TSSessionHandler(SessionChangeDescription changeDescription)
        {
            int sessionId = changeDescription.SessionId;
            Log.Verbose("Session {0} change: {1}", sessionId, changeDescription.Reason);
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.SessionUnlock:
                    Dictionary<Guid, DesktopInfo> desktops;
                    bool videoAudit;
                    lock (m_lock)
                    {
                        // A session that has had no update yet gets nothing sent.
                        if (!m_desktops.TryGetValue(sessionId, out desktops))
                        {
                            return;
                        }
                        // Both maps are written and removed together, so this finds the flag
                        // whenever desktops were found.
                        m_videoAudit.TryGetValue(sessionId, out videoAudit);
                    }
                    SendSessionState(sessionId, desktops, videoAudit);
                    break;
                // After logoff, a later logon sends nothing until the next update arrives.
                case SessionChangeReason.SessionLogoff:
                    lock (m_lock)
                    {
                        m_desktops.Remove(sessionId);
                        m_videoAudit.Remove(sessionId);
                    }
                    break;
            }
        }

        private void SendSessionState(int sessionId, Dictionary<Guid, DesktopInfo> desktops, bool videoAudit)
        {
            Send(() =>
            {
                // Desktops go first, then the video audit flag, in order on one pool thread.
                // Separate Send calls have no order between them.
                WashSessionPipeClient.SendDesktopInfo(sessionId, desktops, WashConnectTimeout);
                WashSessionPipeClient.SendVideoAuditInfo(sessionId, videoAudit, WashConnectTimeout);
            });
        }

        /// <summary>
        /// The recorder is told on a pool thread, so the pipe's reply never waits for it.
        /// </summary>
        private static void Send(Action send)
        {
            ThreadPool.QueueUserWorkItem(state => send());
        }
    }
}
