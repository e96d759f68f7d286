/*
 * Keeps the agent's per-machine and per-session state in step with the zone and role provider, and
 * answers local requests for diagnostics, cache operations, agent state and desktop switching. A
 * one-shot timer callback reschedules itself on each run. While the agent is zoneless with MFA
 * enabled, it refreshes a machine logon timestamp in Active Directory at most once a day. The
 * request handlers read m_currentState and m_roleProvider together under m_stateMutex and mostly
 * do the slow work after releasing it. The logon-info, session and recent-logon collections are
 * each locked on themselves while being copied. Desktop switching is a challenge-and-response
 * exchange: the first request returns key material and an MFA session id, and later requests carry
 * encrypted credentials that are checked before the switch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Mfa;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    using Luid = Zalmevik.DirectAuthorize.Common.Luid;

    /// <summary>
    /// Defines the core functionality of the agent that implements 
    /// the application logic
    /// </summary>
    public partial class AgentCore : IDisposable, IAgentState
    {
        /// <summary>
        /// This timer fires periodically to update the zone-less machine logon timestamp.
        /// </summary>
        /// <param name="state"></param>
        private void ClockHeartbeat(object state)
        {
            // Each reschedule below uses an infinite period, so the heartbeat fires again only if
            // one of the SetTimer calls runs. An exception thrown before them is logged here, and
            // no new due time is set.
            try
            {
                // With zoneless MFA disabled, the callback does no work and only reschedules
                // itself a day later, so the setting is checked again once per day.
                if (AgentSettings.ZonelessMfaEnabled)
                {
                    // While the agent is still initializing, nothing is written to Active
                    // Directory. The callback retries after the shorter ZoneCheckInterval instead
                    // of waiting a full day.
                    if (this.CurrentState == AgentState.Initializing)
                    {
                        Log.Verbose("Agent is initializing. Check for state again later.");
                        this.SetTimer(this.m_zonelessClockTimer, AgentSettings.ZoneCheckInterval, System.Threading.Timeout.InfiniteTimeSpan, "Unable to set zoneless heartbeat timer: {0}");
                    }
                    else
                    {
                        // The timestamp is touched only in the ZoneUnavailable state. Every other
                        // settled state falls through to the one-day reschedule.
                        if (this.CurrentState == AgentState.ZoneUnavailable)
                        {
                            var machineDN = string.Empty;
                            // The computer's distinguished name is read through the ADSystemInfo
                            // COM object, created from its CLSID. If reading ComputerName throws a
                            // COMException, machineDN stays empty and the update is skipped.
                            var type = Type.GetTypeFromCLSID(ADSystemInfo.Clsid);
                            var call = (IADsADSystemInfo)Activator.CreateInstance(type);

                            try
                            {
                                machineDN = call.ComputerName;
                            }
                            catch (COMException e)
                            {
                                Log.Error("Failed to get the machine DN: {0}", e);
                            }

                            if (!string.IsNullOrEmpty(machineDN))
                            {
                                var lastUpdate = this.GetTimestamp(machineDN);

                                // Limits writes to one per day. For example, a last update 25
                                // hours ago gives a difference of at least one day, so
                                // SetTimestamp runs; a last update 23 hours ago is only logged.
                                if (DateTime.UtcNow - lastUpdate >= TimeSpan.FromDays(1))
                                {
                                    Log.Verbose("Last update: {0}. Setting new zoneless computer logon timestamp on AD...", lastUpdate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                                    this.SetTimestamp(machineDN);
                                }
                                else
                                {
                                    Log.Verbose("Last update: {0}. Skip updating zoneless computer logon timestamp on AD", lastUpdate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                                }
                            }
                        }

                        // The timer is due again in one day with an infinite period, which makes
                        // each run schedule exactly the next one.
                        this.SetTimer(this.m_zonelessClockTimer, TimeSpan.FromDays(1), System.Threading.Timeout.InfiniteTimeSpan, "Unable to set zoneless heartbeat timer: {0}");
                    }
                }
                else
                {
                    this.SetTimer(this.m_zonelessClockTimer, TimeSpan.FromDays(1), System.Threading.Timeout.InfiniteTimeSpan, "Unable to set zoneless heartbeat timer: {0}");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem updating clock heart beat: {0}", ex);
            }
        }

        /// <summary>
        /// Wraps Timer.Change so that a failure, such as an ObjectDisposedException on a disposed
        /// timer, is logged with the caller's format string instead of being thrown into the timer
        /// callback.
        /// </summary>
        private void SetTimer(Timer timer, TimeSpan dueTime, TimeSpan period, string format)
        {
            try
            {
                timer.Change(dueTime, period);
            }
            catch (Exception ex)
            {
                Log.Error(format, ex);
            }
        }

        /// <summary>
        /// Changes the logon type of the session referred to by sessionId
        /// </summary>
        public void ChangeSessionLogonType(int sessionId, LogonType logonType)
        {
            ThrowIfDisposed();
            Session session;
            // Nothing happens when the session id is unknown or the session already has the
            // requested logon type, so a repeated call with the same type does nothing.
            if (TryGetSession(sessionId, out session) && session.LogonType != logonType)
            {
                Log.Verbose("Changing logon type of session {0} from {1} to {2}", sessionId, session.LogonType, logonType);
                session.LogonType = logonType;
                // These are the values used when role evaluation throws: no default role and
                // alwaysAudit set to true. A failed lookup therefore leads to the session being
                // audited.
                RoleReference defaultRole = null;
                var alwaysAudit = true;

                // The session's Windows identity comes from the terminal services API. It is
                // disposed in the finally block whether or not the audit call succeeds.
                var id = TsAPI.GetWindowsIdentity((uint)sessionId);
                try
                {
                    try
                    {
                        // Convert to access token
                        var token = new AccessTokenInfo(id);
                        var roleProvider = this.GetRoleProvider();
                        // Only the out values defaultRole and alwaysAudit are used from this call;
                        // its return value is not inspected.
                        roleProvider.IsLogonPermitted(
                            (SecurityIdentifier)token.PrimarySid,
                            this.GetGroupSids(token),
                            logonType,
                            ServerAudit.IsAuditingAvailable(),
                            out defaultRole,
                            out alwaysAudit);
                    }
                    catch (Exception e)
                    {
                        // Any error while building the token or evaluating roles is logged at
                        // verbose level. The default of auditing the session is then kept.
                        Log.Verbose("Assuming session {0} should be audited: {1}", sessionId, e);
                    }

                    // The logon-success audit is sent even when role evaluation failed. It uses
                    // the GUID of the session's first desktop.
                    ServerAudit.SendLogonSuccess(this.m_roleProvider, id.User, sessionId, defaultRole, session.Desktops[0].DesktopGuid, logonType);
                }
                finally
                {
                    if (id != null) id.Dispose();
                }

                // The audit state is rebuilt and pushed to the audit service only when the
                // always-audit flag actually changes. An unchanged flag sends nothing.
                if (alwaysAudit != session.AlwaysAudit)
                {
                    Log.Verbose("Changing session {0} 'always audit' flag to {1}", sessionId, alwaysAudit);
                    session.AlwaysAudit = alwaysAudit;
                    var auditState = CreateAuditState();
                    Log.Verbose("Sending updated audit state to wdad because a change in the session logon type");
                    ServerAudit.UpdateAuditState(auditState);
                }
            }
        }

        /// <summary>
        /// Tells the agent that the user session referred to by sessionId has closed.
        /// </summary>
        /// <param name="sessionId">Id of session that has closed</param>
        /// <param name="isLogoff">Whether the session is closed due to a logoff</param>
        public void CloseSession(int sessionId, bool isLogoff)
        {
            ThrowIfDisposed();
            Log.Verbose("Closing session {0}", sessionId);
            Session session;
            // An unknown id, for example from a second close of the same session, only logs a
            // warning and does not call Shutdown.
            if (!this.TryGetSession(sessionId, out session))
            {
                Log.Warning("Session {0} is not open", sessionId);
            }
            else
            {
                bool force = false;
                bool forceIfHung = false;
                uint reason = 0;

                // Shutdown options are taken from the session only on logoff. Any other close
                // calls Shutdown with force false, forceIfHung false and reason 0.
                if (isLogoff)
                {
                    Log.Verbose("shutdown flags: {0}, reason: {1}", session.ShutdownFlags, session.ShutdownReason);
                    // Bit 0x1 of ShutdownFlags selects force and bit 0x2 selects forceIfHung. For
                    // example, flags 3 set both, and flags 2 set only forceIfHung.
                    force = (session.ShutdownFlags & 1u) == 1u;
                    forceIfHung = (session.ShutdownFlags & 2u) == 2u;
                    reason = session.ShutdownReason;

                    // on some versions of Windows, it is possible for the user's shell to launch again after we remove
                    // the session from the sessions collection, so we must clean up the session's desktops first.
                    session.DeleteAllDesktops();
                }

                // The shutdown values were copied into locals before this point, because the
                // session is removed from the collection before Shutdown runs.
                this.RemoveSession(sessionId);
                Shutdown(force, forceIfHung, reason);
            }
        }

        /// <summary>
        /// Forces the local agent to do an immediate check of zone configuration
        /// </summary>
        public void CheckZoneConfiguration()
        {
            ThrowIfDisposed();
            var lockTaken = false;
            try
            {
                // The lock is m_stateMutex, the same one this class uses around m_currentState and
                // m_roleProvider. Changing the reconnect timer to due time 0 with period 0 fires
                // it once immediately and leaves it without a periodic schedule.
                Monitor.Enter(this.m_stateMutex, ref lockTaken);
                Log.Verbose("Forcing check of zone configuration");
                m_reconnectTimer.Change(0, 0);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.m_stateMutex);
            }
        }

        /// <summary>
        /// Gets diagnostic information from the agent
        /// </summary>
        GetDiagnosticsReply GetDiagnostics(ClientContext clientContext, GetDiagnosticsRequest request)
        {
            // Get the list of logon information
            var loginfoList = new List<LogonInfoDiagnostics>();
            List<LogonInfo> logonInfos;
            // The values are copied while m_logonInfo is locked, so the grouping and the building
            // of diagnostics below run without holding that lock.
            lock (m_logonInfo)
            {
                logonInfos = new List<LogonInfo>(m_logonInfo.Values);
            }

            // Several entries can share one DzLogonId, and only the first of each group is kept.
            // For example, entries with ids A, A and B produce two rows, for A and B.
            logonInfos = logonInfos.GroupBy(info => info.DzLogonId).Select(g => g.First()).ToList();

            foreach (var info in logonInfos)
            {
                loginfoList.Add(new LogonInfoDiagnostics
                {
                    DzLogonId = info.DzLogonId,
                    LogonGuid = info.LogonGuid,
                    BaseLogonId = info.BaseLogonId,
                    BaseSamName = info.BaseSamName,
                    ElevatedAccount = CreateSerializableElevatedAccount(info.ElevatedAccount),
                    RoleReference = info.RoleReference,
                    NetworkRoleReferences = info.NetworkRoleReferences,
                    ShouldAudit = info.ShouldAudit
                });
            }

            // Get the list of session information
            var sessionList = new List<SessionDiagnostics>();
            DateTime utcNow;
            lock (m_sessions)
            {
                // The time is captured inside the sessions lock, so CurrentUtcTime belongs to the
                // same moment as the session snapshot.
                utcNow = DateTime.UtcNow;
                foreach (var session in m_sessions.Values)
                {
                    var desktopList = new List<DesktopDiagnostics>();
                    foreach (var desktop in session.Desktops)
                    {
                        // A desktop without LogonInfo reports null role references and Luid.Empty
                        // as its DzLogonId.
                        desktopList.Add(new DesktopDiagnostics
                        {
                            DesktopName = desktop.Name,
                            DesktopGuid = desktop.DesktopGuid,
                            RoleReference = desktop.LogonInfo == null ? null : desktop.LogonInfo.RoleReference,
                            NetworkRoleReferences = desktop.LogonInfo == null ? null : desktop.LogonInfo.NetworkRoleReferences,
                            DzLogonId = desktop.LogonInfo == null ? Luid.Empty : desktop.LogonInfo.DzLogonId,
                            AlwaysAudit = desktop.AlwaysAudit,
                            AuditNow = desktop.AuditNow,
                            WithUAC = desktop.UseRestrictedToken,
                            MapNetworkDrive = desktop.MapNetworkDrive
                        });
                    }

                    sessionList.Add(new SessionDiagnostics
                    {
                        SessionId = session.SessionId,
                        SamName = session.SamName,
                        LogonType = session.LogonType,
                        AlwaysAudit = session.AlwaysAudit,
                        DesktopList = desktopList
                    });
                }
            }

            // Get the binding cache information
            var bindingList = BindingCache.GetDiagnostics();

            // MFA diagnostics are gathered after the sessions lock is released. They take only
            // m_stateMutex, and only briefly.
            var mfaDiag = this.GetMfaDiagnostics();

            // return Diagnostics
            return new GetDiagnosticsReply
            {
                Version = m_suiteVersion,
                Computer = m_machine,
                JoinedDomain = m_domain,
                ZoneCanonicalName = this.CurrentZoneCanonicalName,
                AgentState = this.m_currentState,
                CurrentUtcTime = utcNow,
                LogonInfoList = loginfoList,
                SessionList = sessionList,
                BindingDiagnostics = bindingList,
                RefreshDeviation = AgentSettings.CurrentRefreshDeviation,
                MfaDiagnostics = mfaDiag
            };
        }

        private MfaDiagnostics GetMfaDiagnostics()
        {
            // The provider reference is read under m_stateMutex and then used outside the lock, so
            // the connector query does not block state changes.
            IRoleProvider provider;
            var lockTaken = false;
            try
            {
                Monitor.Enter(this.m_stateMutex, ref lockTaken);
                provider = this.m_roleProvider;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.m_stateMutex);
            }

            var mfaDiag = new MfaDiagnostics();
            var connectors = provider.GetConnectorStatus();
            // With no connector statuses, an empty MfaDiagnostics is returned. Even the
            // settings-based fields such as the overrides and the zoneless values are left unset.
            if (connectors != null && connectors.Count > 0)
            {
                // Tenant is set only when every connector reports the same tenant. Two different
                // tenants leave it null, which also skips the CertExists check below.
                var tenants = connectors.Select(s => s.Connector.Tenant).Distinct().ToList();
                if (tenants.Count == 1)
                    mfaDiag.Tenant = tenants.First();

                // LastAccessTenant is null when CurrentTenantUrl is null or empty; otherwise the
                // string is parsed into a Uri.
                mfaDiag.LastAccessTenant = !string.IsNullOrEmpty(AgentSettings.CurrentTenantUrl)
                    ? new Uri(AgentSettings.CurrentTenantUrl)
                    : null;

                mfaDiag.TenantOverride = AgentSettings.TenantUrlOveride;
                mfaDiag.ProxyOverride = AgentSettings.WebProxyUrlOveride;
                mfaDiag.ConnectorOverride = AgentSettings.ConnectorUrlOveride;

                mfaDiag.ZonelessMfaEnabled = AgentSettings.ZonelessMfaEnabled;
                mfaDiag.ZonelessTenant = AgentSettings.ZonelessTenantUrl;
                mfaDiag.ZonelessProxy = AgentSettings.ZonelessWebProxyUrl;

                if (mfaDiag.Tenant != null)
                {
                    // CertExists is the negation of CloudJoinNeeded for the tenant's DNS-safe host
                    // name.
                    mfaDiag.CertExists = !CloudConfig.CloudJoinNeeded(mfaDiag.Tenant.DnsSafeHost);
                }

                // A failed site-name lookup is logged at verbose level only, and Site stays unset.
                try
                {
                    var siteName = SystemInfo.GetSiteName();
                    mfaDiag.Site = siteName;
                }
                catch (Exception e)
                {
                    Log.Verbose("Cannot get the local site name. Reason: {0}", e);
                }

                // One ConnectorDiagnostics is built per connector status, copying the
                // availability, the last update and the connector's settings field by field.
                var connectorDiags = new List<ConnectorDiagnostics>();
                foreach (var connector in connectors)
                {
                    connectorDiags.Add(new ConnectorDiagnostics
                    {
                        Available = connector.Available,
                        LastUpdate = connector.LastUpdate,
                        Tenant = connector.Connector.Tenant,
                        IsIwaEnabled = connector.Connector.IsIwaEnabled,
                        IwaHostName = connector.Connector.IwaHostName,
                        Port = connector.Connector.Port,
                        SecurePort = connector.Connector.SecurePort,
                        IsHttpsEnabled = connector.Connector.IsHttpsEnabled,
                        WebProxy = connector.Connector.WebProxy,
                        IsProxyEnable = connector.Connector.IsProxyEnable,
                        Site = connector.Connector.Site,
                    });
                }

                mfaDiag.Connectors = connectorDiags;
            }
            return mfaDiag;
        }

        /// <summary>
        /// Dumps the entire cache
        /// </summary>
        DumpCacheReply DumpCache(ClientContext clientContext, DumpCacheRequest request)
        {
            // GetRoleProvider is called here without m_stateMutex. SwitchToDesktop shows that it
            // can throw NotJoinedException; here that exception reaches the caller.
            var roleProvider = this.GetRoleProvider();

            List<CacheEntryInfo<SamName>> samNameCacheEntries;
            List<CacheEntryInfo<SerializableSid>> sidListCacheEntries;
            List<CacheEntryInfo<Assignee>> assigneeCacheEntries;
            List<RoleAssignmentList> localRoleAssignmentsList;
            List<CacheEntryInfo<RoleAssignmentList>> roleAssignmentsListCacheEntries;
            List<CacheEntryInfo<RoleDefinition>> roleDefinitionCacheEntries;
            List<CacheEntryInfo<Right>> rightCacheEntries;
            List<CacheEntryInfo<AccessTokenInfo>> accessTokenCacheEntries;
            List<Common.Zone> zoneHierarchy;
            // Every cache collection, and the zone hierarchy, comes from this single DumpCache
            // call through out parameters.
            roleProvider.DumpCache(
                out samNameCacheEntries,
                out sidListCacheEntries,
                out assigneeCacheEntries,
                out localRoleAssignmentsList,
                out roleAssignmentsListCacheEntries,
                out roleDefinitionCacheEntries,
                out rightCacheEntries,
                out accessTokenCacheEntries,
                out zoneHierarchy
                );

            List<RecentLogonInfo> recentLogons;
            // The recent-logon list is copied while m_recentLogons is locked on itself.
            lock (m_recentLogons)
            {
                recentLogons = m_recentLogons.GetRecentLogons();
            }

            return new DumpCacheReply()
            {
                Sids = samNameCacheEntries,
                Names = sidListCacheEntries,
                Assignees = assigneeCacheEntries,
                LocalRoleAssignmentsList = localRoleAssignmentsList,
                RoleAssignmentsList = roleAssignmentsListCacheEntries,
                RoleDefinitions = roleDefinitionCacheEntries,
                Rights = rightCacheEntries,
                AccessTokenInfoList = accessTokenCacheEntries,
                ZoneHierarchy = zoneHierarchy,
                RecentLogonInfoList = recentLogons
            };
        }

        /// <summary>
        /// Refreshes cached RPC information from localhost, ignoring timestamps.
        /// </summary>
        RefreshCacheReply RefreshCache(ClientContext clientContext, RefreshCacheRequest request)
        {
            var lockTaken = false;
            AgentState state;
            IRoleProvider roleProvider;
            // The state and the provider are read together under one lock, so the zoneless
            // decision below and the provider it uses come from the same moment.
            try
            {
                Monitor.Enter(this.m_stateMutex, ref lockTaken);
                state = this.m_currentState;
                roleProvider = this.m_roleProvider;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.m_stateMutex);
            }

            // When zone-less mode is enabled, just try refreshing local cached info
            if (state == AgentState.ZoneUnavailable)
            {
                Log.Verbose("Refreshing zoneless local info");
                // The zoneless refresh is queued to the thread pool, and the empty reply returns
                // before it finishes. Failures show up only in the log.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        roleProvider.RefreshCloudInfo();
                    }
                    catch (Exception e)
                    {
                        Log.Error("Failed to refresh zoneless cloud info: {0}", e);
                    }
                });

                return new RefreshCacheReply();
            }

            // The lock is taken again, and the state may have changed since the first read, so
            // Connected is checked here. Any other state, such as Initializing, makes the request
            // fail with a plain Exception.
            lockTaken = false;
            try
            {
                Monitor.Enter(this.m_stateMutex, ref lockTaken);
                // Get the role provider
                roleProvider = this.GetRoleProvider();
                if (this.m_currentState != AgentState.Connected)
                    throw new Exception("The agent current status is not connected");
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.m_stateMutex);
            }

            // CheckForUpdates runs on the thread pool, and the reply does not wait for it or
            // report its outcome.
            ThreadPool.QueueUserWorkItem(_ =>
                {
                    roleProvider.CheckForUpdates();
                });

            var reply = new RefreshCacheReply();
            return reply;
        }

        /// <summary>
        /// Clears all of the cached RPC information
        /// </summary>
        FlushCacheReply FlushCache(ClientContext clientContext, FlushCacheRequest request)
        {
            // When zone-less mode is enabled, refresh cloud info
            var lockTaken = false;
            AgentState state;
            IRoleProvider roleProvider;
            try
            {
                Monitor.Enter(this.m_stateMutex, ref lockTaken);
                state = this.m_currentState;
                roleProvider = this.m_roleProvider;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.m_stateMutex);
            }

            // Unlike RefreshCache, the zoneless flush calls RefreshCloudInfo on the caller's
            // thread, so its exceptions reach the client.
            if (state == AgentState.ZoneUnavailable)
            {
                Log.Verbose("Flush cache for zoneless mode");
                roleProvider.RefreshCloudInfo();
                return new FlushCacheReply();
            }

            lockTaken = false;
            try
            {
                Monitor.Enter(this.m_stateMutex, ref lockTaken);
                // Get the role provider
                roleProvider = this.GetRoleProvider();
                if (this.m_currentState != AgentState.Connected)
                    throw new Exception("The agent current status is not connected");

                // The provider flush, the clearing of m_dzEnabledTargets and the timer trigger all
                // happen under m_stateMutex. Change(0, -1) fires the refresh timer once now; -1 is
                // Timeout.Infinite, so no periodic repeat is set.
                roleProvider.FlushCache();
                m_dzEnabledTargets.Clear();

                // Tell the cache refresh thread to refresh what it has
                // now instead of waiting for it to expire.
                m_cacheRefreshTimer.Change(0, -1);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.m_stateMutex);
            }

            var reply = new FlushCacheReply();
            return reply;
        }

        /// <summary>
        /// Gets the current state of the agent
        /// </summary>
        GetAgentStateReply GetAgentState(ClientContext clientContext, GetAgentStateRequest getAgentStateRequest)
        {
            var lockTaken = false;
            try
            {
                Monitor.Enter(this.m_stateMutex, ref lockTaken);
                // IsJoined is true in every state except ZoneUnavailable, including Initializing.
                // For example, Initializing yields IsJoined true and IsConnected false.
                var isJoined = CurrentState != AgentState.ZoneUnavailable;
                var isConnected = CurrentState == AgentState.Connected;
                var reply = new GetAgentStateReply
                {
                    IsJoined = isJoined,
                    IsConnected = isConnected
                };
                return reply;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.m_stateMutex);
            }
        }

        /// <summary>
        /// Client-side code calls this to switch to a new desktop
        /// </summary>
        AgentMessage SwitchToDesktop(ClientContext clientContext, SwitchToDesktopRequest request)
        {
            if (string.IsNullOrEmpty(request.DesktopName))
                throw new ArgumentException("The desktop name may not be null or empty", "request.DesktopName");

            // Find the sessionInfo
            var actualUser = GetActualUser(clientContext);
            IRoleProvider roleProvider;
            // A NotJoinedException is audited as a desktop-switch failure and then rethrown
            // unchanged to the caller.
            try
            {
                roleProvider = this.GetRoleProvider();
            }
            catch (NotJoinedException)
            {
                ServerAudit.SendSwitchDesktopFailure(this.m_roleProvider, actualUser, clientContext.SessionId, request.DesktopName, Properties.Resources.ErrorCreateDesktopNotJoinedToZone, false);
                throw;
            }

            var session = this.GetSession(clientContext.SessionId);
            var desktop = session.GetDesktop(request.DesktopName);
            var requiredAuth = desktop.AuthRequired;
            // A desktop that requires no authentication skips the whole credential exchange and
            // goes straight to the switch below.
            if (requiredAuth != AuthenticationType.None)
            {
                // get client-specified credentials and session info

                var user = GetActualSamName(clientContext);
                // The exported key parameters are used both to decrypt the incoming package and,
                // through Exponent and Modulus, to give the client its key in every challenge
                // reply.
                var publicKey = g_provider.ExportParameters(true);

                MfaSession mfaSession = null;
                // The MFA session is looked up by the client-supplied id. A missing or unknown id
                // leaves mfaSession null.
                if ((requiredAuth & AuthenticationType.Mfa) == AuthenticationType.Mfa)
                {
                    if (!string.IsNullOrEmpty(request.SessionId))
                    {
                        this.m_mfaSession.TryGetValue(request.SessionId, out mfaSession);
                    }

                    if (mfaSession == null)
                    {
                        // Credentials arriving without a live MFA session mean the earlier
                        // challenge is gone. This is audited and answered with an expiry error
                        // instead of starting a new challenge.
                        if (request.EncryptedPassword != null)
                        {
                            Log.Error("Mising MFA session object");
                            ServerAudit.SendMfaChallengeFailure(this.m_roleProvider, clientContext.SessionId, actualUser, string.Empty, Properties.Resources.MfaFailLocalSessionExpires);
                            return new AgentErrorReply
                            {
                                ShortMessage = Properties.Resources.MfaFailLocalSessionExpires,
                                Detail = Properties.Resources.MfaFailLocalSessionExpires,
                            };
                        }

                        var id = request.SessionId;
                        // TryCreateMfaSession may assign a new id through the ref parameter.
                        // Writing it back to request.SessionId makes every reply below return it,
                        // so the client can use it in the next round.
                        if (TryCreateMfaSession(user.ToUpn(actualUser), actualUser, clientContext.ProcessId, ref id, out mfaSession))
                        {
                            request.SessionId = id;
                            // The new session's cloud service is built from the provider's current
                            // connector statuses.
                            mfaSession.Service = new CloudHttpService(
                                CloudHttpService.Type.dzdoexecute,
                                roleProvider.GetConnectorStatus());
                        }
                        else
                        {
                            throw new Exception("Failed to create MFA session.");
                        }
                    }
                }

                // A request without EncryptedPassword receives the challenge reply in the else
                // branch. The client then sends the credentials encrypted under the returned key
                // and IV.
                if (request.EncryptedPassword != null)
                {
                    // A lastError of 0 means no Win32 error code was produced, so the message
                    // falls back to the generic authentication-failed text.
                    var authReady = true;
                    var lastError = 0;

                    // decrypt the password
                    using (var pkg = AuthenticationPackage.DecryptAuthPackage(request.EncryptedPassword, request.IV, request.EncryptedSessionKey, publicKey))
                    {
                        // authenticate the user's password
                        if ((requiredAuth & AuthenticationType.Password) == AuthenticationType.Password &&
                            !Authenticate(clientContext, pkg, actualUser, out authReady, out lastError))
                        {
                            // return the authentication error to the client so they can prompt for new credentials
                            var message = lastError != 0
                                ? new Win32Exception(lastError).Message
                                : Properties.Resources.ErrorAuthenticationFailed;

                            // On a failed password the failure is audited, and a fresh challenge
                            // carrying lastError is returned so the client can prompt again. The
                            // MFA session is kept.
                            ServerAudit.SendSwitchDesktopFailure(this.m_roleProvider, actualUser, session.SessionId, request.DesktopName, message, requiredAuth != AuthenticationType.None);

                            return new SwitchToDesktopReply
                            {
                                User = user,
                                RequireAuth = requiredAuth,
                                LastErrorCode = lastError,
                                PublicKeyExponent = publicKey.Exponent,
                                PublicKeyModulus = publicKey.Modulus,
                                IV = DataProtector.GetInitialVector(),
                                SessionId = request.SessionId
                            };
                        }

                        if ((requiredAuth & AuthenticationType.Mfa) == AuthenticationType.Mfa)
                        {
                            // The MFA session must belong to the client process that created it. A
                            // session used from a different ProcessId is reported as expired.
                            if (mfaSession.ProcessId != clientContext.ProcessId)
                            {
                                Log.Error("Invalid MFA session");
                                ServerAudit.SendMfaChallengeFailure(this.m_roleProvider, clientContext.SessionId, actualUser, string.Empty, Properties.Resources.MfaFailLocalSessionExpires);

                                return new AgentErrorReply
                                {
                                    ShortMessage = Properties.Resources.MfaFailLocalSessionExpires,
                                    Detail = Properties.Resources.MfaFailLocalSessionExpires,
                                };
                            }

                            // An unfinished MFA returns the same challenge reply. The session
                            // stays in m_mfaSession, so the client can retry with the same
                            // SessionId.
                            if (mfaSession == null || !mfaSession.Success)
                            {
                                if (!mfaSession.Success)
                                {
                                    Log.Verbose("Unsuccessful MFA");
                                }

                                return new SwitchToDesktopReply
                                {
                                    User = user,
                                    RequireAuth = requiredAuth,
                                    LastErrorCode = lastError,
                                    PublicKeyExponent = publicKey.Exponent,
                                    PublicKeyModulus = publicKey.Modulus,
                                    IV = DataProtector.GetInitialVector(),
                                    SessionId = request.SessionId
                                };
                            }

                            // After a successful MFA the session is removed so that it cannot
                            // authorize another switch. A failed removal is only logged, and the
                            // switch still goes ahead.
                            if (mfaSession.Success)
                            {
                                Log.Verbose("Successful MFA");
                                if (!this.TryRemoveMfaSession(request.SessionId))
                                {
                                    Log.Verbose("Failed to remove MFA session");
                                }
                            }
                        }
                    }
                }
                else
                {
                    // On the first round of an authenticated switch, only the challenge is
                    // returned and no desktop switch happens yet.
                    return new SwitchToDesktopReply
                    {
                        User = user,
                        RequireAuth = requiredAuth,
                        PublicKeyExponent = publicKey.Exponent,
                        PublicKeyModulus = publicKey.Modulus,
                        IV = DataProtector.GetInitialVector(),
                        SessionId = request.SessionId
                    };
                }
            }

            // switch to the new desktop
            try
            {
                // The switch happens first, and only then is success audited. A desktop without
                // LogonInfo is audited with a null role and an empty network role list.
                session.SwitchToDesktop(request.DesktopName);
                RoleReference roleReference = null;
                IEnumerable<RoleReference> networkRoleReferences = new List<RoleReference>();
                if (desktop.LogonInfo != null)
                {
                    roleReference = desktop.LogonInfo.RoleReference;
                    networkRoleReferences = desktop.LogonInfo.NetworkRoleReferences;
                }

                ServerAudit.SendSwitchDesktopSuccess(this.m_roleProvider, actualUser, session.SessionId, request.DesktopName, desktop.DesktopGuid, requiredAuth != AuthenticationType.None, roleReference, networkRoleReferences);
            }
            catch (Exception e)
            {
                // Any error from the switch or from the success audit is audited as a failure and
                // rethrown, so the caller sees the original exception.
                Log.Verbose("Failed to switch to desktop '{0}': {1}", request.DesktopName, e);
                ServerAudit.SendSwitchDesktopFailure(this.m_roleProvider, actualUser, session.SessionId, request.DesktopName, e.Message, requiredAuth != AuthenticationType.None);
                throw;
            }
            // On success the reply is default-constructed, with no user, key material or session
            // id set.
            var reply = new SwitchToDesktopReply();
            return reply;
        }
    }
}
