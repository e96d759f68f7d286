namespace Zalmevik.DirectAuthorize.Agent.Service
{
    using System;
    using System.Security.Principal;
    using System.Collections.Generic;

    using Zalmevik.Cfw;
    using Zalmevik.DirectAuthorize.Common;
    using Zalmevik.Cfw.DirectoryServices;
    using Zalmevik.DirectAuthorize.Agent.Common;

    /// <summary>
    /// User logon session
    /// </summary>
    public class Session : IDisposable
    {
        /// <summary>
        /// Session id
        /// </summary>
        public int SessionId { get; private set; }
        /// <summary>
        /// Current Sid
        /// </summary>
        public SecurityIdentifier Sid { get; private set; }
        /// <summary>
        /// User name
        /// </summary>
        public SamName SamName { get; private set; }
        /// <summary>
        /// Logon type
        /// </summary>
        public LogonType LogonType { get; set; }
        /// <summary>
        /// Always audit the session
        /// </summary>
        public bool AlwaysAudit { get; set; }
        /// <summary>
        /// Shutdown flags
        /// </summary>
        public UInt32 ShutdownFlags { get; set; }
        /// <summary>
        /// Shutdown reason
        /// </summary>
        public UInt32 ShutdownReason { get; set; }

        /// <summary>
        /// Determine whether DzSession client is created
        /// </summary>
        public bool HasSessionClient { get { return null != m_dzSessionClient; } }

        // DzSession client
        private DzSessionClient m_dzSessionClient = null;

        /// <summary>
        /// Session desktops
        /// </summary>
        private readonly Dictionary<string, Desktop> m_desktops;

        // Flag indicates that whether the object is disposed
        private bool m_disposed = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionId">Session Id</param>
        /// <param name="sid">SID of Credential of a session</param>
        /// <param name="samName">Loginname of Credential of a session</param>
        /// <param name="alwaysAudit">Indicates whether always audit the session</param>
        /// <param name="createSessionClient">Indicate whether create DzSession client</param>
        public Session(int sessionId, SecurityIdentifier sid, SamName samName, bool alwaysAudit, bool createSessionClient)
        {
            if (null == sid)
                throw new ArgumentNullException("sid");
            if (null == samName)
                throw new ArgumentNullException("samName");

            SessionId = sessionId;
            Sid = sid;
            SamName = samName;
            AlwaysAudit = alwaysAudit;

            // Save the list of desktops
            m_desktops = new Dictionary<string, Desktop>();

            // Without a client the session holds only the default desktop, and create, delete and
            // switch throw DirectAuthorizeException.
            if (createSessionClient)
                m_dzSessionClient = new DzSessionClient(sessionId);

            // Update the desktops
            try
            {
                InitializeDesktops();
            }
            catch (Exception)
            {
                m_dzSessionClient.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Create a new session client in this session object
        /// </summary>
        public void CreateSessionClient()
        {
            // Skip if existing
            if (HasSessionClient)
                return;

            // The default-only list built without a client is now reconciled. Entries the client
            // does not report are deleted, and reported ones are added.
            m_dzSessionClient = new DzSessionClient(SessionId);

            // Update desktops to match the actual ones from DzSession client
            UpdateDesktops();
        }

        /// <summary>
        /// Initialize desktops
        /// </summary>
        private void InitializeDesktops()
        {
            // If DzSession client is not created, then add default desktop
            if (null == m_dzSessionClient)
            {
                m_desktops.Add(Zalmevik.DirectAuthorize.Common.Desktop.DefaultDesktopName, new Desktop(Zalmevik.DirectAuthorize.Common.Desktop.DefaultDesktopName, AlwaysAudit, AuthenticationType.None, false, false));
                return;
            }

            // Add the desktops
            List<string> desktopNames = m_dzSessionClient.GetDesktops();
            foreach (string desktopName in desktopNames)
            {
                // A duplicate name from the client makes Add throw ArgumentException, which fails
                // the constructor.
                m_desktops.Add(desktopName, new Desktop(desktopName, AlwaysAudit, AuthenticationType.None, false, false));
            }
        }

        /// <summary>
        /// Update the desktops
        /// </summary>
        public void UpdateDesktops()
        {
            if (null == m_dzSessionClient)
            {
                Log.Verbose("Skip UpdateDesktops because DzSessionClient is not created");
                return;
            }

            // Desktop names
            List<string> desktopNames = new List<string>(m_dzSessionClient.GetDesktops());

            // Check and remove extra desktops
            List<Desktop> removedDesktops = new List<Desktop>();
            foreach (Desktop desktop in this.Desktops)
            {
                // List.Contains and the dictionary both compare names by default string equality,
                // so names differing only in case count as different desktops.
                if (!desktopNames.Contains(desktop.Name))
                    removedDesktops.Add(desktop);
            }

            // Remove the desktops
            foreach (Desktop desktop in removedDesktops)
            {
                // Deletion is not forced and passes client process id 0. If the client refuses,
                // the desktop stays in the map until a later update.
                DeleteDesktop(desktop.Name, false, 0);
            }

            // Check and add missing desktops
            lock (m_desktops)
            {
                foreach (string desktopName in desktopNames)
                {
                    if (!m_desktops.ContainsKey(desktopName))
                    {
                        m_desktops.Add(desktopName, new Desktop(desktopName, AlwaysAudit, AuthenticationType.None, false, false));
                    }
                }
            }
        }

        /// <summary>
        /// List desktops info
        /// </summary>
        public List<Desktop> Desktops
        {
            get
            {
                ThrowIfDisposed();

                lock (m_desktops)
                {
                    // Callers get a copy so they can enumerate without holding the lock.
                    // UpdateDesktops and DeleteAllDesktops walk this copy while the dictionary
                    // changes underneath, which would throw InvalidOperationException on a live
                    // enumeration.
                    return new List<Desktop>(m_desktops.Values);
                }
            }
        }

        /// <summary>
        /// Get desktop by thread Id, returns null if desktop is not found
        /// </summary>
        /// <param name="threadId">Thread Id</param>
        /// <returns>Desktop instance or null</returns>
        /// <exception cref="DirectAuthorizeException">If fail to get desktop name</exception>
        public Desktop GetDesktop(int threadId)
        {
            Desktop desktop = null;

            if (null == m_dzSessionClient)
            {
                Log.Verbose("GetDesktop returns null because DzSessionClient is not created");
                return null;
            }

            // A null or empty name from the client yields null without touching the map.
            string desktopName = m_dzSessionClient.GetDesktopName(threadId);
            if (!String.IsNullOrEmpty(desktopName))
            {
                lock (m_desktops)
                {
                    if (!m_desktops.TryGetValue(desktopName, out desktop))
                    {
                        // Workaround: add the new desktop right the way to avoid race condition
                        desktop = new Desktop(desktopName, AlwaysAudit, AuthenticationType.None, false, false);
                        // A name the client reports but the map lacks is added on the spot with
                        // default settings. A desktop created outside this object is tracked from
                        // its first lookup instead of returning null.
                        m_desktops[desktopName] = desktop;
                    }
                }
            }

            return desktop;
        }

        /// <summary>
        /// Get default desktop, returns null if desktop is not found
        /// </summary>
        /// <returns>Desktop instance or null</returns>
        public Desktop GetDefaultDesktop()
        {
            return GetDesktop(Zalmevik.DirectAuthorize.Common.Desktop.DefaultDesktopName);
        }

        /// <summary>
        /// Get desktop by name, returns null if desktop is not found
        /// </summary>
        /// <param name="desktopName">Desktop name</param>
        /// <returns>Desktop info</returns>
        public Desktop GetDesktop(string desktopName)
        {
            Desktop desktop = null;

            if (!string.IsNullOrEmpty(desktopName))
            {
                lock (m_desktops)
                {
                    if (!m_desktops.ContainsKey(desktopName))
                        throw new NotFoundException(SafeFormat.Format("Desktop '{0}' not found.", desktopName));
                    // A null or empty name returns null, but an unknown non-empty name throws
                    // NotFoundException.
                    desktop = m_desktops[desktopName];
                }
            }

            return desktop;
        }

        /// <summary>
        /// Create new desktop
        /// </summary>
        public Desktop CreateDesktop(string desktopName, string elevatedUserSid, RoleReference localRoleReference, List<RoleReference> networkRoleReferences, bool alwaysAudit, AuthenticationType authRequired, bool useRestrictedToken, bool mapNetworkDrive)
        {
            ThrowIfDisposed();
            ThrowIfNoSessionClient();

            lock (m_desktops)
            {
                // Checking first keeps an existing desktop's settings from being overwritten. The
                // client is not called for a name already tracked.
                if (m_desktops.ContainsKey(desktopName))
                    throw new AlreadyExistsException(SafeFormat.Format("Desktop '{0}' already exists.", desktopName));
            }

            m_dzSessionClient.CreateDesktop(desktopName, elevatedUserSid, localRoleReference, networkRoleReferences);
            // The session-wide flag overrides the request: the result is AlwaysAudit ||
            // alwaysAudit, so a session that always audits can never create an unaudited desktop.
            Desktop desktop = new Desktop(desktopName, AlwaysAudit ? true : alwaysAudit, authRequired, useRestrictedToken, mapNetworkDrive);

            lock (m_desktops)
            {
                m_desktops[desktop.Name] = desktop;
            }

            return desktop;
        }

        /// <summary>
        /// Delete a desktop
        /// </summary>
        public bool DeleteDesktop(string desktopName, bool force, int clientProcessId)
        {
            ThrowIfDisposed();
            ThrowIfNoSessionClient();

            Desktop desktop = null;
            bool deleteDesktop = false;
            lock (m_desktops)
            {
                if (!m_desktops.ContainsKey(desktopName))
                    throw new NotFoundException(SafeFormat.Format("Desktop '{0}' not found.", desktopName));

                desktop = m_desktops[desktopName];
            }

            // The client call runs outside the lock. The entry is removed only when the client
            // reports success, so a refused delete leaves the desktop tracked.
            deleteDesktop = m_dzSessionClient.DeleteDesktop(desktopName, force, clientProcessId);

            if (deleteDesktop)
            {
                // Signal the desktop's UnloadProfileWaitHandle before dropping it from the map, so
                // waiters on that handle are released for every deleted desktop.
                desktop.UnloadProfileWaitHandle.Set();
                lock (m_desktops)
                {
                    m_desktops.Remove(desktopName);
                }
            }

            return deleteDesktop;
        }

        /// <summary>
        /// Delete all desktops
        /// </summary>
        public void DeleteAllDesktops()
        {
            ThrowIfDisposed();

            if (null != m_dzSessionClient)
            {
                m_dzSessionClient.DeleteAllDesktops();
                // Snapshot taken before Clear, so every tracked desktop's handle is signalled even
                // though the map is emptied afterwards.
                foreach (Desktop desktop in this.Desktops)
                {
                    desktop.UnloadProfileWaitHandle.Set();
                }
                lock (m_desktops)
                {
                    m_desktops.Clear();
                }
            }
            else
            {
                Log.Verbose("Skip DeleteAllDesktops because DzSessionClient is not created");
            }
        }

        /// <summary>
        /// Switch to desktop
        /// </summary>
        public void SwitchToDesktop(String desktopName)
        {
            ThrowIfDisposed();
            ThrowIfNoSessionClient();

            lock (m_desktops)
            {
                // The name must be tracked here before the client is asked to switch, so only
                // known desktops can be switched to.
                if (!m_desktops.ContainsKey(desktopName))
                    throw new NotFoundException(SafeFormat.Format("Desktop '{0}' not found.", desktopName));
            }
            m_dzSessionClient.SwitchToDesktop(desktopName);
        }

        /// <summary>
        /// Switch to default desktop
        /// </summary>
        public void SwitchToDefaultDesktop()
        {
            SwitchToDesktop(Zalmevik.DirectAuthorize.Common.Desktop.DefaultDesktopName);
        }

        #region IDispose implementation

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~Session() { Dispose(false); }

        /// <summary>
        /// Throw if no DzSession client is created
        /// </summary>
        private void ThrowIfNoSessionClient()
        {
            if (null == m_dzSessionClient)
                throw new DirectAuthorizeException("DzSession client is not created.");
        }

        /// <summary>
        /// Throw if instance is disposed
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException("Session");
        }

        /// <summary>
        /// Internal Dispose implementation
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Clean up managed and native resources when Disposing is true
            // Clean up native resources only when Disposing is false, because the managed objects are finalized
            // Always clean up native resources, set appropriate large fields to null
            if (!m_disposed)
            {
                // On the finalizer path the client is left alone because it may already have been
                // finalized.
                if (disposing)
                {
                    if (null != m_dzSessionClient)
                        m_dzSessionClient.Dispose();
                    m_dzSessionClient = null;
                }
                // Set on both paths, so later calls fail in ThrowIfDisposed with
                // ObjectDisposedException.
                m_disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Format to string
        /// </summary>
        public override string ToString()
        {
            // Desktops throws ObjectDisposedException once disposed, so ToString does too.
            return SafeFormat.Format("(SessionId={0}, Sid={1}, SamName={2}, LogonType={3}, AlwaysAudit={4}, Desktops={5})",
                                     SessionId, Sid, SamName.ToString(), LogonType, AlwaysAudit, new List<Desktop>(Desktops).ListToString());
        }
    }
}
