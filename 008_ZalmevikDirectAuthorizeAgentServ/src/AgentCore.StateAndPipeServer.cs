using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAudit.Common.Dz;
using Zalmevik.DirectAudit.Wash.WashContract;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Mfa;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    using Luid = Zalmevik.DirectAuthorize.Common.Luid;

    /// <summary>
    /// The main piece of the agent core: its state and stores, the state machine's helpers, and
    /// the server on the pipe DirectAuthorizeUser. Each client connection sends one handshake
    /// byte, then requests one at a time (AgentMessage.ToByteArray framing); each request is
    /// handed to its handler and the handler's reply, or an AgentErrorReply, is sent back.
    /// </summary>
    public partial class AgentCore
    {
        public const string PipeName = "DirectAuthorizeUser";
        private const string AUTH_CENTER_EXE = "AuthorizationCenter.exe";
        private const string DZ_TRAY_EXE = "Zalmevik.DirectAuthorize.SysTray.exe";
        private const int PipeInstances = 8;

        private static readonly RSACryptoServiceProvider g_provider = new RSACryptoServiceProvider(2048);
        private static readonly SecurityIdentifier UserSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        private readonly object m_stateMutex = new object();
        private AgentState m_currentState = AgentState.Initializing;
        private readonly IRoleSource m_roleSource;
        private readonly MemoryRoleProvider m_roleProvider;
        private readonly string m_machine = Environment.MachineName;
        private readonly string m_localhost = Environment.MachineName;
        private readonly string m_domain = SystemInfo.GetDomainName();
        private readonly string m_version = typeof(AgentCore).Assembly.GetName().Version.ToString();
        private readonly string m_suiteVersion = FileVersionInfo.GetVersionInfo(typeof(AgentCore).Assembly.Location).ProductVersion;
        private string m_machineSamName;
        private string m_machineSamNameWithoutDollar;
        private string m_machineUpn;
        private bool m_isJoined;
        private bool m_isDomainController;
        private bool m_areBindingsInitialized;
        private readonly Stopwatch m_forestTrustsAge = new Stopwatch();

        private readonly Dictionary<int, Session> m_sessions = new Dictionary<int, Session>();
        private readonly Dictionary<Luid, LogonInfo> m_logonInfo = new Dictionary<Luid, LogonInfo>();
        private readonly ExpiringDictionary<Guid, AccessTokenInfo> m_accessTokenInfo = new ExpiringDictionary<Guid, AccessTokenInfo>();
        private readonly ExpiringDictionary<Guid, LoopBackInfo> m_loopBackInfo = new ExpiringDictionary<Guid, LoopBackInfo>();
        private readonly ExpiringDictionary<int, PendingServerRequest> m_pendingServerRequests = new ExpiringDictionary<int, PendingServerRequest>();
        private readonly ExpiringDictionary<int, ProcessInfo> m_processInfo = new ExpiringDictionary<int, ProcessInfo>();
        private readonly ExpiringDictionary<string, bool> m_dzEnabledTargets = new ExpiringDictionary<string, bool>();
        private readonly Dictionary<int, List<PipeStream>> m_redirectPipes = new Dictionary<int, List<PipeStream>>();
        private readonly Dictionary<int, SecurityIdentifier> m_suspendedAppSid = new Dictionary<int, SecurityIdentifier>();
        private readonly ConcurrentDictionary<string, MfaSession> m_mfaSession = new ConcurrentDictionary<string, MfaSession>();
        private readonly PersistentCacheDictionary<OfflineProfile> m_mfaOfflineProfiles;
        private readonly RecentLogons m_recentLogons;

        private readonly Timer m_reconnectTimer;
        private readonly Timer m_cacheRefreshTimer;
        private readonly Timer m_cleanStaleDataTimer;
        private readonly Timer m_bindingCheckTimer;
        private readonly Timer m_refreshLocalInfoTimer;
        private readonly Timer m_refreshCloudInfoTimer;
        private readonly Timer m_zonelessClockTimer;

        private readonly List<Thread> m_pipeThreads = new List<Thread>();
        private readonly List<NamedPipeServerStream> m_pipes = new List<NamedPipeServerStream>();
        private bool m_disposed;

        /// <summary>
        /// Creates the core on a role source and starts it: the state machine's timers, and the
        /// server on the pipe DirectAuthorizeUser.
        /// </summary>
        public AgentCore(IRoleSource roleSource)
        {
            m_roleSource = roleSource;
            // The cache directory must exist before the two persistent caches open their files in
            // it.
            Directory.CreateDirectory(AgentSettings.CacheDirectory);
            m_recentLogons = new RecentLogons(Path.Combine(AgentSettings.CacheDirectory, FileNames.RecentLogons), FileMode.OpenOrCreate);
            m_mfaOfflineProfiles = new PersistentCacheDictionary<OfflineProfile>(Path.Combine(AgentSettings.CacheDirectory, FileNames.OfflineProfiles), FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength);
            m_roleProvider = new MemoryRoleProvider(this, roleSource);

            // Timers are created stopped, except stale-data cleanup, which is due once after
            // CleanStaleDataInterval. The others are started only after every timer field is
            // assigned.
            m_reconnectTimer = new Timer(Reconnect, null, Timeout.Infinite, Timeout.Infinite);
            m_cacheRefreshTimer = new Timer(CacheRefresh, null, Timeout.Infinite, Timeout.Infinite);
            m_cleanStaleDataTimer = new Timer(CleanStaleData, null, AgentSettings.CleanStaleDataInterval, Utilities.TimeSpanInfinite);
            m_bindingCheckTimer = new Timer(CheckBindings, null, Timeout.Infinite, Timeout.Infinite);
            m_refreshLocalInfoTimer = new Timer(_ => RefreshProviderInfo(p => p.RefreshLocalInfo(AgentSettings.CacheExpiration)), null, Timeout.Infinite, Timeout.Infinite);
            m_refreshCloudInfoTimer = new Timer(_ => RefreshProviderInfo(p => p.RefreshCloudInfo()), null, Timeout.Infinite, Timeout.Infinite);
            m_zonelessClockTimer = new Timer(ClockHeartbeat, null, Timeout.Infinite, Timeout.Infinite);

            // The pipe server starts before the first binding check and reconnect run, so requests
            // arriving earlier see the Initializing state.
            StartPipeServer();
            m_bindingCheckTimer.Change(0, Timeout.Infinite);
            m_reconnectTimer.Change(0, Timeout.Infinite);
            m_zonelessClockTimer.Change(0, Timeout.Infinite);
        }

        #region state

        /// <summary>
        /// The agent's state. Setting it wakes everyone waiting on m_stateMutex for a change.
        /// </summary>
        internal AgentState CurrentState
        {
            get
            {
                lock (m_stateMutex)
                    return m_currentState;
            }
            set
            {
                lock (m_stateMutex)
                {
                    if (m_currentState != value)
                        Log.Information("Agent state changes from {0} to {1}", m_currentState, value);
                    m_currentState = value;
                    // Pulses even when the value is unchanged, so waiters re-check after every
                    // set.
                    Monitor.PulseAll(m_stateMutex);
                }
            }
        }

        public string CurrentStateDescription { get; private set; }

        public string CurrentZoneCanonicalName { get; private set; }

        public AdGuid CurrentComputerScp { get; private set; }

        public AgentState GetAgentState()
        {
            return CurrentState;
        }

        private void Transition(AgentState state)
        {
            CurrentState = state;
        }

        /// <summary>
        /// The role provider, while the agent has a zone to take roles from.
        /// </summary>
        internal IRoleProvider GetRoleProvider()
        {
            ThrowIfDisposed();
            switch (CurrentState)
            {
                // Disconnected and Rescue still serve from the provider's caches.
                case AgentState.Connected:
                case AgentState.Disconnected:
                case AgentState.Rescue:
                    return m_roleProvider;
                case AgentState.Initializing:
                    throw new Exception(Properties.Resources.ComputerNotInitialized);
                // Every other state, StopPending and Stopped included, reports not joined.
                default:
                    throw new NotJoinedException(Properties.Resources.ComputerNotJoinedZone);
            }
        }

        /// <summary>
        /// The directory can't be reached: keep serving from the caches until it can.
        /// </summary>
        private void Disconnect()
        {
            // m_stateMutex is reentrant, so the check and the setter's own lock form one step.
            // Only a Connected agent becomes Disconnected, and the reconnect timer then fires once
            // after ConnectInterval.
            lock (m_stateMutex)
            {
                if (CurrentState == AgentState.Connected)
                {
                    CurrentState = AgentState.Disconnected;
                    StopBackgroundActivities();
                    m_reconnectTimer.Change(AgentSettings.ConnectInterval, Utilities.TimeSpanInfinite);
                }
            }
        }

        private void StartBackgroundActivities()
        {
            m_cacheRefreshTimer.Change(AgentSettings.CacheRefreshInterval, Utilities.TimeSpanInfinite);
        }

        private void StopBackgroundActivities()
        {
            m_cacheRefreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void RefreshProviderInfo(Action<IRoleProvider> refresh)
        {
            try
            {
                refresh(m_roleProvider);
            }
            catch (Exception e)
            {
                Log.Verbose("Problem refreshing local information: {0}", e);
            }
        }

        private void ThrowIfDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException("AgentCore");
        }

        public void Stop()
        {
            // StopPending is set first, so listeners stop creating pipes and don't log the errors
            // caused by disposing the pipes below.
            CurrentState = AgentState.StopPending;
            foreach (var timer in new[] { m_reconnectTimer, m_cacheRefreshTimer, m_cleanStaleDataTimer, m_bindingCheckTimer, m_refreshLocalInfoTimer, m_refreshCloudInfoTimer, m_zonelessClockTimer })
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            // Disposing the pipes unblocks listeners waiting for a connection or a request.
            lock (m_pipes)
            {
                foreach (var pipe in m_pipes)
                    pipe.Dispose();
                m_pipes.Clear();
            }
            lock (m_sessions)
            {
                foreach (var session in m_sessions.Values)
                    session.Dispose();
                m_sessions.Clear();
            }
            CurrentState = AgentState.Stopped;
        }

        public void Dispose()
        {
            if (m_disposed)
                return;
            Stop();
            foreach (var timer in new[] { m_reconnectTimer, m_cacheRefreshTimer, m_cleanStaleDataTimer, m_bindingCheckTimer, m_refreshLocalInfoTimer, m_refreshCloudInfoTimer, m_zonelessClockTimer })
                timer.Dispose();
            m_roleProvider.Dispose();
            m_mfaOfflineProfiles.Dispose();
            // Set last, so Stop still runs with m_disposed false. A second Dispose returns early.
            m_disposed = true;
        }

        #endregion

        #region directory

        /// <summary>
        /// Binds to the domain this computer is joined to.
        /// </summary>
        private bool TryConnectDomain()
        {
            try
            {
                BindingCache.UsingDomain(m_domain, domain => Log.Verbose("Bound to domain {0}", domain.DomainDnsName));
                return true;
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to connect to domain {0}: {1}", m_domain, e);
                return false;
            }
        }

        /// <summary>
        /// The zone of the computer: the parent of the computer's service connection point.
        /// </summary>
        private ZoneStatus GetComputerZone(AdGuid computerScpGuid, out AdGuid zoneAdGuid)
        {
            AdGuid zone = null;
            try
            {
                BindingCache.UsingDomain(computerScpGuid.DomainName, domain =>
                {
                    var scp = domain.FindGuid(computerScpGuid);
                    // The zone is read from the SCP's grandparent DN (ParentDN twice), in the
                    // SCP's own domain.
                    domain.UsingDirectoryObject(scp.DN.ParentDN.ParentDN, new[] { AttributeType.ObjectGuid }, zoneObject => zone = new AdGuid(computerScpGuid.DomainName, zoneObject.ObjectGuid));
                });
            }
            catch (ObjectNotFoundException e)
            {
                // No SCP means not joined; any other failure means the directory couldn't be read.
                Log.Verbose("Computer SCP not found: {0}", e);
                zoneAdGuid = null;
                return ZoneStatus.NotJoined;
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to read the computer SCP: {0}", e);
                zoneAdGuid = null;
                return ZoneStatus.NotConnected;
            }
            zoneAdGuid = zone;
            return ZoneStatus.Connected;
        }

        private const string ZonelessTimestampKeyword = "zalmevik.zoneless.timestamp";

        /// <summary>
        /// The zoneless logon timestamp kept in the computer object's keywords.
        /// </summary>
        private DateTime GetTimestamp(string machineDN)
        {
            var timestamp = DateTime.MinValue;
            BindingCache.UsingDomain(m_domain, domain => domain.UsingDirectoryObject(DistinguishedName.Get(machineDN), new[] { AttributeType.Keywords }, computer =>
            {
                var value = AuthorizationStore.GetKeywordValue(computer, AttributeType.Keywords, ZonelessTimestampKeyword);
                if (!string.IsNullOrEmpty(value))
                    timestamp = DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
            }));
            return timestamp;
        }

        private void SetTimestamp(string machineDN)
        {
            BindingCache.UsingDomain(m_domain, domain => domain.UsingDirectoryObject(DistinguishedName.Get(machineDN), new[] { AttributeType.Keywords }, computer =>
            {
                // Every earlier timestamp keyword is dropped (prefix compared case-insensitively)
                // and the other keywords are kept, so at most one timestamp remains. Commit writes
                // the change.
                var values = computer.Properties[AttributeType.Keywords].Cast<object>().Select(v => v.ToString())
                    .Where(v => !v.StartsWith(ZonelessTimestampKeyword + ":", StringComparison.OrdinalIgnoreCase)).ToList();
                values.Add(ZonelessTimestampKeyword + ":" + DateTime.UtcNow.ToString("o"));
                computer.Properties[AttributeType.Keywords].Set(values.ToArray());
                computer.Commit();
            }));
        }

        /// <summary>
        /// Adds or removes this computer's service principal name for the agent.
        /// </summary>
        private void SyncComputerSPN(Action<string> change)
        {
            try
            {
                change(AgentSettings.ComputerDn);
            }
            catch (Exception e)
            {
                Log.Verbose(Properties.Resources.FailedSyncSPN, e.Message);
            }
        }

        #endregion

        #region sessions and logons

        public void InitializeSession(int sessionId, bool isLogon)
        {
            ThrowIfDisposed();
            var identity = TsAPI.GetWindowsIdentity((uint)sessionId);
            try
            {
                var token = new AccessTokenInfo(identity);
                var user = (SecurityIdentifier)token.PrimarySid;
                m_roleProvider.CacheTokenInfo(token);
                lock (m_recentLogons)
                    m_recentLogons.Add(user);
                var session = new Session(sessionId, user, token.SamName, false, true);
                lock (m_sessions)
                {
                    Session old;
                    // A reused session id replaces the old entry, and the old Session is disposed
                    // first.
                    if (m_sessions.TryGetValue(sessionId, out old))
                        old.Dispose();
                    m_sessions[sessionId] = session;
                }
                Log.Verbose("Initialized session {0} of {1} (logon: {2})", sessionId, token.SamName, isLogon);
            }
            finally
            {
                // The identity is disposed even if caching or session creation throws. In that
                // case the audit state isn't updated.
                identity.Dispose();
            }
            ServerAudit.UpdateAuditState(CreateAuditState());
        }

        public void SessionUnlock(int sessionId)
        {
            Session session;
            if (TryGetSession(sessionId, out session))
                session.SwitchToDefaultDesktop();
        }

        private bool TryGetSession(int sessionId, out Session session)
        {
            lock (m_sessions)
                return m_sessions.TryGetValue(sessionId, out session);
        }

        private Session GetSession(int sessionId)
        {
            Session session;
            if (!TryGetSession(sessionId, out session))
                throw new Exception(SafeFormat.Format("Session {0} is not known to the agent", sessionId));
            return session;
        }

        private void RemoveSession(int sessionId)
        {
            Session session;
            lock (m_sessions)
            {
                if (!m_sessions.TryGetValue(sessionId, out session))
                    return;
                m_sessions.Remove(sessionId);
            }
            // Disposed outside the lock so disposal doesn't hold m_sessions. An unknown id changes
            // nothing and sends no audit update.
            session.Dispose();
            ServerAudit.UpdateAuditState(CreateAuditState());
        }

        private void StoreLogonInfo(LogonInfo logonInfo)
        {
            lock (m_logonInfo)
                m_logonInfo[logonInfo.DzLogonId] = logonInfo;
        }

        private bool TryGetLogonInfo(Luid dzLogonId, out LogonInfo logonInfo)
        {
            lock (m_logonInfo)
                return m_logonInfo.TryGetValue(dzLogonId, out logonInfo);
        }

        private bool RemoveLogonInfo(Luid dzLogonId)
        {
            lock (m_logonInfo)
                return m_logonInfo.Remove(dzLogonId);
        }

        private ProcessInfo GetRunAsProcessInfo(int threadId)
        {
            ProcessInfo processInfo;
            lock (m_processInfo)
            {
                // Throws for an unknown thread id. A found entry isn't removed.
                if (!m_processInfo.TryGetValue(threadId, out processInfo))
                    throw new Exception(SafeFormat.Format("No run-as process is known for thread {0}", threadId));
            }
            return processInfo;
        }

        /// <summary>
        /// The audit state wdad needs: each session, whether it is always audited, and its desktops.
        /// </summary>
        private List<SessionAuditInfo> CreateAuditState()
        {
            lock (m_sessions)
            {
                return m_sessions.Values.Select(session => new SessionAuditInfo
                {
                    SessionId = session.SessionId,
                    AlwaysAudit = session.AlwaysAudit,
                    Desktops = session.Desktops.Select(desktop => new DesktopData { DesktopName = desktop.Name, DesktopGuid = desktop.DesktopGuid, AuditNow = desktop.AuditNow }).ToList()
                }).ToList();
            }
        }

        private static LogonType VerifyLogonType(LogonType logonType)
        {
            // Only console and remote logons are accepted.
            if (logonType != LogonType.Console && logonType != LogonType.Remote)
                throw new ArgumentException(SafeFormat.Format("Unknown logon type {0}", logonType), "logonType");
            return logonType;
        }

        private List<SecurityIdentifier> GetGroupSids(AccessTokenInfo token)
        {
            // A token without groups gives an empty list.
            return token.GroupSids == null ? new List<SecurityIdentifier>() : token.GroupSids.Select(g => (SecurityIdentifier)g.Sid).ToList();
        }

        private static ElevatedAccount CreateSerializableElevatedAccount(ElevatedAccount account)
        {
            return account;
        }

        /// <summary>
        /// The roles as the clients list them.
        /// </summary>
        private static List<Role> CreateRoleList(IEnumerable<RoleDefinition> roles)
        {
            return roles.Select(role => new Role { Name = role.RoleReference.RoleName, ZoneDn = role.RoleReference.ZoneDn, Description = role.Description }).ToList();
        }

        private void CollectAuthorizationInfo(IRoleProvider roleProvider, SecurityIdentifier user, out AuthorizationRoleInfo roleInfo, out List<AuthorizationSession> sessions, out bool isAuditingAvailable)
        {
            // Auditing availability is read once, so GetRoleInfo and the returned flag agree.
            isAuditingAvailable = ServerAudit.IsAuditingAvailable();
            roleInfo = roleProvider.GetRoleInfo(user, isAuditingAvailable);
            lock (m_sessions)
            {
                // Only the sessions of the given user are listed.
                sessions = m_sessions.Values.Where(s => s.Sid.Equals(user))
                    .Select(s => new AuthorizationSession
                    {
                        SessionId = s.SessionId,
                        SamName = s.SamName,
                        LogonType = s.LogonType,
                        AlwaysAudit = s.AlwaysAudit,
                        Desktops = s.Desktops.Select(d => new AuthorizationDesktop { DesktopName = d.Name, AuditNow = d.AuditNow }).ToList()
                    }).ToList();
            }
        }

        /// <summary>
        /// The user a client acts for: the user behind a role logon, or the token's own user.
        /// </summary>
        private SecurityIdentifier GetActualUser(ClientContext clientContext)
        {
            if (clientContext.AccessToken == null)
                throw new Exception("The client's access token is not known");
            LogonInfo logonInfo;
            // For a role logon, BaseUserSid is the user behind it; otherwise the token's own user
            // is returned.
            if (TryGetLogonInfo(ToLuid(clientContext.AccessToken.LogonId), out logonInfo) && logonInfo.BaseUserSid != null)
                return logonInfo.BaseUserSid;
            return clientContext.AccessToken.User;
        }

        private SamName GetActualSamName(ClientContext clientContext)
        {
            return GetRoleProvider().LookupAccountSid(GetActualUser(clientContext));
        }

        private static Luid ToLuid(long value)
        {
            // Splits a 64-bit value into a Luid: the low 32 bits (unsigned) and the high 32 bits.
            // For example, 0x0000000500000010 gives low part 0x10 and high part 5.
            return new Luid((uint)(value & 0xFFFFFFFF), (int)(value >> 32));
        }

        #endregion

        #region credentials and processes

        /// <summary>
        /// Checks the user's password (LogonUser of advapi32). canRequestReauthn tells whether
        /// the user may try again (the password was wrong, not the account unusable).
        /// </summary>
        private bool Authenticate(ClientContext clientContext, AuthenticationPackage package, SecurityIdentifier user, out bool canRequestReauthn, out int lastError)
        {
            const int LOGON32_LOGON_NETWORK = 3;
            const int LOGON32_PROVIDER_DEFAULT = 0;
            const int ERROR_LOGON_FAILURE = 1326;
            var samName = GetRoleProvider().LookupAccountSid(user);
            IntPtr token;
            var password = Marshal.SecureStringToGlobalAllocUnicode(package.Password);
            try
            {
                // A network logon only checks the credentials; the token is closed at once and
                // never used.
                if (LogonUser(samName.User, samName.Domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token))
                {
                    CloseHandle(token);
                    canRequestReauthn = true;
                    lastError = 0;
                    return true;
                }
            }
            finally
            {
                // The unmanaged copy of the password is zeroed and freed whether LogonUser
                // succeeded, failed or threw.
                Marshal.ZeroFreeGlobalAllocUnicode(password);
            }
            lastError = Marshal.GetLastWin32Error();
            // Only ERROR_LOGON_FAILURE, a bad name or password, lets the user try again. Any other
            // error, such as a locked or expired account, doesn't.
            canRequestReauthn = lastError == ERROR_LOGON_FAILURE;
            return false;
        }

        /// <summary>
        /// Checks an offline passcode against the shared token of the session's user.
        /// </summary>
        internal bool VerifyMfaOfflinePasscode(MfaSession session, string passcode)
        {
            return IsOfflinePasscode(GetOfflineProfile(session.User.Sid).SharedToken, passcode);
        }

        /// <summary>
        /// Whether a passcode is the time-based one-time password (RFC 6238, 30 seconds, six
        /// digits, HMAC-SHA1) of a base-64 shared token, for the current interval or the one
        /// before or after.
        /// </summary>
        private static bool IsOfflinePasscode(string sharedToken, string passcode)
        {
            // A null or empty token or passcode never matches.
            if (string.IsNullOrEmpty(sharedToken) || string.IsNullOrEmpty(passcode))
                return false;
            // A shared token that isn't valid base-64 makes FromBase64String throw a
            // FormatException instead of returning false.
            var key = Convert.FromBase64String(sharedToken);
            // Seconds since the Unix epoch divided by 30 give the time step. For example, 95
            // seconds after the epoch is step 3, so steps 2, 3 and 4 are accepted, roughly 30
            // seconds of drift either side.
            var interval = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30;
            using (var hmac = new HMACSHA1(key))
            {
                for (var step = interval - 1; step <= interval + 1; step++)
                {
                    // The counter is hashed as 8 bytes in big-endian order, so on little-endian
                    // hosts the bytes from BitConverter are reversed.
                    var counter = BitConverter.GetBytes(step);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(counter);
                    var hash = hmac.ComputeHash(counter);
                    // The low nibble of the last byte picks an offset from 0 to 15. The four bytes
                    // from there, at most up to index 18 of the 20-byte SHA-1 hash, form a 31-bit
                    // number with the top bit masked off. Its remainder by 1,000,000 is the
                    // six-digit code.
                    var offset = hash[hash.Length - 1] & 0xF;
                    var code = ((hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000;
                    // D6 keeps leading zeros, so a code of 4321 must be entered as "004321".
                    // Whitespace around the passcode is ignored.
                    if (code.ToString("D6") == passcode.Trim())
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the target of a service principal name runs the agent (its computer object
        /// carries the agent's service principal name), and whether it is this computer.
        /// </summary>
        private bool IsDzEnabled(string servicePrincipalName, Luid dzLogonId, out bool isLoopback)
        {
            // For example, "svc/host1.dom1:80" gives the host "host1.dom1". Without a '/', the
            // whole string is taken as the host.
            var host = servicePrincipalName.Split('/').Skip(1).FirstOrDefault() ?? servicePrincipalName;
            host = host.Split(':')[0];
            // Only the first label is compared, so "host1" and "host1.dom1" both count as this
            // machine.
            isLoopback = string.Equals(host.Split('.')[0], m_machine, StringComparison.OrdinalIgnoreCase);
            bool enabled;
            lock (m_dzEnabledTargets)
            {
                if (m_dzEnabledTargets.TryGetValue(host.ToLowerInvariant(), out enabled))
                    return enabled;
            }
            // The lookup runs outside the lock, so a slow directory query doesn't block other
            // callers. Two concurrent callers may both query, and the later write wins. Keys are
            // lower-cased, so hosts differing only in case share one entry.
            enabled = isLoopback || ChangeZone.HasServicePrincipalName(host);
            lock (m_dzEnabledTargets)
                m_dzEnabledTargets[host.ToLowerInvariant()] = enabled;
            return enabled;
        }

        private static PipeSecurity CreatePipeSecurity(SecurityIdentifier sid)
        {
            // These are the only two entries in the DACL, so any other account gets no access.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Runs a command line for the client on its session's desktop, under the client's session
        /// token, and records the role logon (role, network roles, elevated account and the token
        /// the role gives) that the started process asks for by its thread. Returns the process id.
        /// </summary>
        private int RunProcess(ClientContext clientContext, string applicationName, string commandLine, string startIn, string desktopName,
            List<string> environmentVariables, RoleReference roleReference, List<RoleReference> networkRoleReferences,
            AccessTokenInfo accessTokenInfo, List<SidAndAttributes> additionalSids, ElevatedAccount elevatedAccount, bool shouldAudit,
            bool reauthentication, int parentProcessId, bool waitForExit, bool runDzshAsUser,
            IntPtr stdin, IntPtr stdout, IntPtr stderr, string userProfile,
            out LogonInfo logonInfo, out int threadId, out IntPtr processHandle, bool mapNetworkDrives)
        {
            var user = GetActualUser(clientContext);
            var tokenInfo = accessTokenInfo.Clone();
            // The extra SIDs go on the clone's group list, and the ProcessInfo recorded below
            // carries that token rather than accessTokenInfo.
            if (additionalSids != null)
                tokenInfo.GroupSids.AddRange(additionalSids);
            logonInfo = new LogonInfo
            {
                DzLogonId = ToLuid(DateTime.UtcNow.Ticks),
                BaseLogonId = clientContext.AccessToken == null ? Luid.Empty : ToLuid(clientContext.AccessToken.LogonId),
                BaseUserSid = user,
                BaseSamName = GetRoleProvider().LookupAccountSid(user),
                ElevatedAccount = elevatedAccount,
                RoleReference = roleReference,
                NetworkRoleReferences = networkRoleReferences ?? new List<RoleReference>(),
                ShouldAudit = shouldAudit
            };
            // The logon is stored before the process is created, so it is already known once the
            // process starts.
            StoreLogonInfo(logonInfo);

            using (var identity = TsAPI.GetWindowsIdentity((uint)clientContext.SessionId))
            {
                // lpDesktop places the process on the named desktop of the interactive window
                // station winsta0. cb must be the marshaled size of the struct.
                var startup = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\" + desktopName };
                // Standard handles are set, and handles inherited, only when stdin is given.
                // Otherwise stdout and stderr are ignored.
                if (stdin != IntPtr.Zero)
                {
                    const int STARTF_USESTDHANDLES = 0x100;
                    startup.dwFlags = STARTF_USESTDHANDLES;
                    startup.hStdInput = stdin;
                    startup.hStdOutput = stdout;
                    startup.hStdError = stderr;
                }
                const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
                const uint CREATE_SUSPENDED = 0x4;
                PROCESS_INFORMATION process;
                // Environment entries are separated by NUL and ended by a double NUL. For example,
                // ["A=1", "B=2"] becomes "A=1\0B=2\0\0". CREATE_UNICODE_ENVIRONMENT is needed
                // because the string is marshaled as UTF-16. A null list passes no block.
                var environment = environmentVariables == null ? null : string.Join("\0", environmentVariables) + "\0\0";
                // With waitForExit the process is created suspended, so its main thread doesn't
                // run until resumed.
                if (!CreateProcessAsUser(identity.Token, applicationName, commandLine, IntPtr.Zero, IntPtr.Zero, stdin != IntPtr.Zero,
                    CREATE_UNICODE_ENVIRONMENT | (waitForExit ? CREATE_SUSPENDED : 0), environment, startIn, ref startup, out process))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                threadId = process.dwThreadId;
                processHandle = process.hProcess;
                // The thread handle is closed here, but the thread id is kept as the key
                // GetRunAsProcessInfo looks up. The process handle isn't closed here and goes to
                // the caller.
                CloseHandle(process.hThread);
                lock (m_processInfo)
                {
                    m_processInfo[threadId] = new ProcessInfo { ThreadId = threadId, AccessTokenInfo = tokenInfo, BaseLogonId = logonInfo.BaseLogonId, Reauthentication = reauthentication };
                }
                return process.dwProcessId;
            }
        }

        private void Shutdown(bool force, bool forceIfHung, uint reason)
        {
            // A reason of 0 shuts nothing down.
            if (reason == 0)
                return;
            const uint EWX_SHUTDOWN = 0x1, EWX_FORCE = 0x4, EWX_FORCEIFHUNG = 0x10;
            // EWX_FORCE closes applications without asking; EWX_FORCEIFHUNG closes only those that
            // stop responding.
            if (!ExitWindowsEx(EWX_SHUTDOWN | (force ? EWX_FORCE : 0) | (forceIfHung ? EWX_FORCEIFHUNG : 0), reason))
                Log.Error("Unable to shut down: {0}", new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }

        #endregion

        #region handlers the clients need beside the others

        /// <summary>
        /// dzjoin tells the agent that this computer joined a zone: check the zone now.
        /// </summary>
        private NotifyChangeZoneReply NotifyChangeZone(ClientContext clientContext, NotifyChangeZoneRequest request)
        {
            Log.Verbose("Zone change notified: {0}", request.ChangeType);
            CheckZoneConfiguration();
            // The message is the state description after CheckZoneConfiguration has run.
            return new NotifyChangeZoneReply { Message = CurrentStateDescription };
        }

        private GetAllDesktopsReply GetAllDesktops(ClientContext clientContext, GetAllDesktopsRequest request)
        {
            var session = GetSession(clientContext.SessionId);
            // Desktops are refreshed before they are listed.
            session.UpdateDesktops();
            return new GetAllDesktopsReply
            {
                Desktops = session.Desktops.Select(d => new DesktopInfo
                {
                    DesktopName = d.Name,
                    RoleReference = d.LogonInfo == null ? null : d.LogonInfo.RoleReference,
                    NetworkRoleReferences = d.LogonInfo == null ? null : d.LogonInfo.NetworkRoleReferences
                }).ToList()
            };
        }

        /// <summary>
        /// Creates a privileged desktop under a role for the client's session, asking the client
        /// for re-authentication first where the desktop right requires it.
        /// </summary>
        private AgentMessage SetDesktopInfo(ClientContext clientContext, SetDesktopInfoRequest request)
        {
            if (string.IsNullOrEmpty(request.DesktopName))
                throw new ArgumentException("The desktop name may not be null or empty", "request.DesktopName");
            return SetDesktopInfo(clientContext, request, GetActualUser(clientContext));
        }

        /// <summary>
        /// SetDesktopInfo for the user the client acts for. A multi-factor session is created on
        /// the first round and its id sent back; the client answers its challenges through
        /// StartAuthentication and AdvanceAuthentication, then sends its package with that id.
        /// </summary>
        internal AgentMessage SetDesktopInfo(ClientContext clientContext, SetDesktopInfoRequest request, SecurityIdentifier user)
        {
            var session = GetSession(clientContext.SessionId);
            IRoleProvider roleProvider;
            try
            {
                roleProvider = GetRoleProvider();
            }
            catch (NotJoinedException)
            {
                // Only the not-joined case is audited before rethrowing. Other failures of
                // GetRoleProvider, such as an agent still initializing, propagate unaudited and
                // become an AgentErrorReply.
                ServerAudit.SendCreateDesktopFailure(m_roleProvider, user, clientContext.SessionId, request.RoleReference, Properties.Resources.ErrorCreateDesktopNotJoinedToZone, request.NetworkRoleReferences, false);
                throw;
            }
            var authRequired = roleProvider.IsAuthenticationRequiredForDesktop(request.RoleReference, request.NetworkRoleReferences);
            if (authRequired != AuthenticationType.None)
            {
                var samName = roleProvider.LookupAccountSid(user);
                // g_provider is one static 2048-bit key for the process's lifetime. Its private
                // parameters are exported here to decrypt the package, while only the exponent and
                // modulus go to the client.
                var key = g_provider.ExportParameters(true);
                var lastError = 0;
                MfaSession mfaSession = null;
                if ((authRequired & AuthenticationType.Mfa) == AuthenticationType.Mfa)
                {
                    // An unknown or expired id leaves mfaSession null.
                    if (!string.IsNullOrEmpty(request.SessionId))
                        m_mfaSession.TryGetValue(request.SessionId, out mfaSession);
                    // A package comes with the session of its own process, else that session has expired.
                    if (request.EncryptedPassword != null && (mfaSession == null || mfaSession.ProcessId != clientContext.ProcessId))
                    {
                        Log.Error("Invalid MFA session");
                        ServerAudit.SendMfaChallengeFailure(m_roleProvider, clientContext.SessionId, user, string.Empty, Properties.Resources.MfaFailLocalSessionExpires);
                        return new AgentErrorReply { ShortMessage = Properties.Resources.MfaFailLocalSessionExpires, Detail = Properties.Resources.MfaFailLocalSessionExpires };
                    }
                    // No package yet and no live session: a new one is created, under the client's
                    // id if it gave one. TryCreateMfaSession may change that id, and the id in
                    // effect goes back in the reply.
                    if (mfaSession == null)
                    {
                        var id = request.SessionId;
                        if (!TryCreateMfaSession(samName.ToUpn(user), user, clientContext.ProcessId, ref id, out mfaSession))
                            throw new Exception("Failed to create MFA session.");
                        request.SessionId = id;
                        mfaSession.Service = new CloudHttpService(CloudHttpService.Type.dzdoexecute, roleProvider.GetConnectorStatus());
                    }
                }
                var authenticated = false;
                if (request.EncryptedPassword != null)
                {
                    bool canRequestReauthn;
                    using (var package = AuthenticationPackage.DecryptAuthPackage(request.EncryptedPassword, request.IV, request.EncryptedSessionKey, key))
                        authenticated = ((authRequired & AuthenticationType.Password) != AuthenticationType.Password || Authenticate(clientContext, package, user, out canRequestReauthn, out lastError))
                            && (mfaSession == null || mfaSession.Success);
                }
                // A first round without a package, or a failed check, returns what the client
                // needs for the next round: the required authentication, the public key, an IV and
                // the MFA session id.
                if (!authenticated)
                {
                    return new SetDesktopInfoReply
                    {
                        User = samName,
                        RequireAuth = authRequired,
                        LastErrorCode = lastError,
                        PublicKeyExponent = key.Exponent,
                        PublicKeyModulus = key.Modulus,
                        IV = DataProtector.GetInitialVector(),
                        SessionId = request.SessionId
                    };
                }
                // A completed multi-factor session authorizes one desktop.
                if (mfaSession != null && !TryRemoveMfaSession(request.SessionId))
                    Log.Verbose("Failed to remove MFA session");
            }
            // Reached without any check when the roles need no authentication.
            var desktop = session.CreateDesktop(request.DesktopName, user.Value, request.RoleReference, request.NetworkRoleReferences, session.AlwaysAudit, authRequired, request.UseRestrictedToken, request.MapNetworkDrives);
            ServerAudit.UpdateAuditState(CreateAuditState());
            Log.Verbose("Created desktop {0}", desktop);
            return new SetDesktopInfoReply();
        }

        private ClearDesktopInfoReply ClearDesktopInfo(ClientContext clientContext, ClearDesktopInfoRequest request)
        {
            var session = GetSession(clientContext.SessionId);
            var succeeded = session.DeleteDesktop(request.DesktopName, request.Force, clientContext.ProcessId);
            // The audit state is refreshed even when nothing was deleted.
            ServerAudit.UpdateAuditState(CreateAuditState());
            return new ClearDesktopInfoReply { Succeeded = succeeded };
        }

        #endregion

        #region pipe server

        /// <summary>
        /// Hands a request to its handler. A failure becomes an AgentErrorReply, so this never
        /// throws.
        /// </summary>
        internal AgentMessage ProcessMessage(ClientContext clientContext, AgentMessage request)
        {
            try
            {
                ThrowIfDisposed();
                // Checks run in order and the first match wins, so a request type derived from
                // another listed type must be tested before it.
                if (request is IsLogonPermittedRequest) return IsLogonPermitted(clientContext, (IsLogonPermittedRequest)request);
                if (request is GetLogonInfoRequest) return GetLogonInfo(clientContext, (GetLogonInfoRequest)request);
                if (request is GetRolesForApplicationExRequest) return GetRolesForApplicationEx(clientContext, (GetRolesForApplicationExRequest)request);
                if (request is GetRolesForApplicationRequest) return GetRolesForApplication(clientContext, (GetRolesForApplicationRequest)request);
                if (request is GetDesktopRolesRequest) return GetDesktopRoles(clientContext, (GetDesktopRolesRequest)request);
                if (request is GetRunAsAccessTokenRequest) return GetRunAsAccessToken(clientContext, (GetRunAsAccessTokenRequest)request);
                if (request is GetServerAccessTokenRequest) return GetServerAccessToken(clientContext, (GetServerAccessTokenRequest)request);
                if (request is GetLoopBackClientLogonInfoRequest) return GetLoopBackClientLogonInfo(clientContext, (GetLoopBackClientLogonInfoRequest)request);
                if (request is AddLogonFailureAuditTrailRequest) return AddLogonFailureAuditTrail(clientContext, (AddLogonFailureAuditTrailRequest)request);
                if (request is IsTargetDzEnabledRequest) return IsTargetDzEnabled(clientContext, (IsTargetDzEnabledRequest)request);
                if (request is RunApplicationRequest) return RunApplication(clientContext, (RunApplicationRequest)request);
                if (request is GetAuthorizationInfoRequest) return GetAuthorizationInfo(clientContext, (GetAuthorizationInfoRequest)request);
                if (request is GetAuthorizationInfoExRequest) return GetAuthorizationInfoEx(clientContext, (GetAuthorizationInfoExRequest)request);
                if (request is ClearLogonInfoRequest) return ClearLogonInfo(clientContext, (ClearLogonInfoRequest)request);
                if (request is GetNetworkSessionAccessTokenRequest) return GetNetworkSessionAccessToken(clientContext, (GetNetworkSessionAccessTokenRequest)request);
                if (request is StartAuthenticationRequest) return StartAuthentication(clientContext, (StartAuthenticationRequest)request);
                if (request is AdvanceAuthenticationRequest) return AdvanceAuthentication(clientContext, (AdvanceAuthenticationRequest)request);
                if (request is SetExitWindowsRequest) return SetExitWindows(clientContext, (SetExitWindowsRequest)request);
                if (request is RunAuthorizationCenterRequest) return RunAuthorizationCenter(clientContext, (RunAuthorizationCenterRequest)request);
                if (request is GetDiagnosticsRequest) return GetDiagnostics(clientContext, (GetDiagnosticsRequest)request);
                if (request is DumpCacheRequest) return DumpCache(clientContext, (DumpCacheRequest)request);
                if (request is RefreshCacheRequest) return RefreshCache(clientContext, (RefreshCacheRequest)request);
                if (request is FlushCacheRequest) return FlushCache(clientContext, (FlushCacheRequest)request);
                if (request is GetAgentStateRequest) return GetAgentState(clientContext, (GetAgentStateRequest)request);
                if (request is SwitchToDesktopRequest) return SwitchToDesktop(clientContext, (SwitchToDesktopRequest)request);
                if (request is NotifyChangeZoneRequest) return NotifyChangeZone(clientContext, (NotifyChangeZoneRequest)request);
                if (request is GetAllDesktopsRequest) return GetAllDesktops(clientContext, (GetAllDesktopsRequest)request);
                if (request is SetDesktopInfoRequest) return SetDesktopInfo(clientContext, (SetDesktopInfoRequest)request);
                if (request is ClearDesktopInfoRequest) return ClearDesktopInfo(clientContext, (ClearDesktopInfoRequest)request);
                if (request is SetOfflinePasscodeRequest) return SetOfflinePasscode(clientContext, (SetOfflinePasscodeRequest)request);
                throw new Exception(SafeFormat.Format("Don't know about request type {0}", request.GetType()));
            }
            catch (Exception e)
            {
                Log.Verbose("Request {0} from {1} failed: {2}", request, clientContext, e);
                // Detail carries the full exception text, stack trace included, back to the
                // client.
                return new AgentErrorReply { ShortMessage = e.Message, Detail = e.ToString() };
            }
        }

        private void StartPipeServer()
        {
            for (var index = 0; index < PipeInstances; index++)
            {
                var thread = new Thread(ServeClients) { IsBackground = true, Name = "DirectAuthorizeUser " + index };
                m_pipeThreads.Add(thread);
                thread.Start();
            }
        }

        /// <summary>
        /// One listener: waits for a client, serves its requests until it disconnects, and waits
        /// for the next.
        /// </summary>
        private void ServeClients()
        {
            // Each of the PipeInstances threads creates a fresh pipe instance for every
            // connection. The loop ends once the agent is stopping, stopped or disposed.
            while (!m_disposed && CurrentState != AgentState.StopPending && CurrentState != AgentState.Stopped)
            {
                NamedPipeServerStream pipe;
                try
                {
                    // Users' tools read and write the pipe; Local System has full control.
                    pipe = PipeServer.CreateStream(PipeName, PipeInstances, CreatePipeSecurity(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null)));
                }
                catch (Exception e)
                {
                    Log.Error("Unable to create pipe {0}: {1}", PipeName, e);
                    // A failure to create the pipe ends this listener for good. The other
                    // listeners keep running.
                    return;
                }
                // Registered so Stop can dispose it, which unblocks this thread's
                // WaitForConnection or pending read.
                lock (m_pipes)
                    m_pipes.Add(pipe);
                try
                {
                    pipe.WaitForConnection();
                    // Impersonating a pipe client only works once data has been read from the
                    // pipe, so the handshake byte is read before CreateClientContext. A result of
                    // -1 means the client closed without sending it: the instance is dropped (the
                    // finally still removes and disposes it) and a new one is created.
                    if (pipe.ReadByte() < 0)
                        continue;
                    var clientContext = CreateClientContext(pipe);
                    while (pipe.IsConnected)
                    {
                        AgentMessage request;
                        try
                        {
                            request = AgentMessage.DeserializeMessage(pipe);
                        }
                        catch (EndOfStreamException)
                        {
                            break;
                        }
                        // Requests are strictly sequential: each reply is written and flushed
                        // before the next request is read. ProcessMessage never throws, so every
                        // request gets a reply.
                        var reply = ProcessMessage(clientContext, request).ToByteArray();
                        pipe.Write(reply, 0, reply.Length);
                        pipe.Flush();
                    }
                }
                catch (Exception e)
                {
                    // During Stop the pipe is disposed under this thread, so the exception that
                    // follows is expected and isn't logged.
                    if (!m_disposed && CurrentState != AgentState.StopPending && CurrentState != AgentState.Stopped)
                        Log.Verbose("Connection on pipe {0} ended: {1}", PipeName, e.Message);
                }
                finally
                {
                    lock (m_pipes)
                        m_pipes.Remove(pipe);
                    pipe.Dispose();
                }
            }
        }

        /// <summary>
        /// Who the client is: its process, thread, session and access token (from the pipe, by
        /// impersonating the client). What Windows can't tell stays unset.
        /// </summary>
        private static ClientContext CreateClientContext(NamedPipeServerStream pipe)
        {
            var context = new ClientContext();
            try
            {
                uint processId, sessionId;
                // An exception here leaves the fields not yet set at their defaults, so ProcessId
                // and SessionId may be 0 and AccessToken null. The connection is still served.
                if (GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out processId))
                    context.ProcessId = (int)processId;
                if (ProcessIdToSessionId(processId, out sessionId))
                    context.SessionId = (int)sessionId;
                // RunAsClient impersonates the client only while the lambda runs, and the token is
                // opened with just Query and Duplicate rights. If impersonation fails, AccessToken
                // stays null, and GetActualUser later throws for every request of this connection.
                pipe.RunAsClient(() => context.AccessToken = new AccessToken(WindowsIdentity.GetCurrent(TokenAccessLevels.Query | TokenAccessLevels.Duplicate)));
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to identify the pipe client: {0}", e.Message);
            }
            return context;
        }

        #endregion

        #region Windows API

        /// <summary>
        /// Field order and sizes must match the Win32 STARTUPINFO layout exactly. Strings are
        /// marshaled as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// CharSet.Unicode binds the wide-character entry point, matching STARTUPINFO's strings and
        /// CREATE_UNICODE_ENVIRONMENT.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, string environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        /// <summary>
        /// The password is passed as a pointer to an unmanaged UTF-16 buffer so it can be zeroed
        /// after use.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, IntPtr password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenThread(uint desiredAccess, bool inheritHandle, uint threadId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);

        #endregion
    }
}
