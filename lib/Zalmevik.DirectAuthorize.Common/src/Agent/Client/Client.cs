using System;
using System.Collections.Generic;
using System.IO.Pipes;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Core;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Common.RestPost;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Calls the agent over its pipe: each call connects, sends the handshake byte and one
    /// request, and reads one reply. An AgentErrorReply is thrown as a DirectAuthorizeException, an
    /// agent that can't be reached as a ZalmevikException, each carrying its message.
    /// </summary>
    public static class Client
    {
        public const string PipeName = "DirectAuthorizeUser";

        public static bool IsDzAgentRunning()
        {
            return !WindowsApi.NamedPipeDoesNotExist(PipeName, TimeSpan.Zero);
        }

        public static void GetDiagnostics(out string version, out string computer, out string joinedDomain, out string zoneCanonicalName, out AgentState state, out DateTime currentUtcTime, out List<LogonInfoDiagnostics> logonInfo, out List<SessionDiagnostics> sessions, out BindingDiagnostics bindingInfo, out TimeSpan refreshDeviation, out MfaDiagnostics mfaInfo)
        {
            var reply = Send<GetDiagnosticsReply>(new GetDiagnosticsRequest());
            version = reply.Version;
            computer = reply.Computer;
            joinedDomain = reply.JoinedDomain;
            zoneCanonicalName = reply.ZoneCanonicalName;
            state = reply.AgentState;
            currentUtcTime = reply.CurrentUtcTime;
            logonInfo = reply.LogonInfoList;
            sessions = reply.SessionList;
            bindingInfo = reply.BindingDiagnostics;
            refreshDeviation = reply.RefreshDeviation;
            mfaInfo = reply.MfaDiagnostics;
        }

        public static void DumpCache(
            out List<CacheEntryInfo<SamName>> sids,
            out List<CacheEntryInfo<SerializableSid>> names,
            out List<CacheEntryInfo<Assignee>> assignees,
            out List<RoleAssignmentList> localRoleAssignmentsList,
            out List<CacheEntryInfo<RoleAssignmentList>> roleAssignmentsList,
            out List<CacheEntryInfo<RoleDefinition>> roleDefinitions,
            out List<CacheEntryInfo<Right>> rights,
            out List<CacheEntryInfo<AccessTokenInfo>> accessTokenInfoList,
            out List<Zone> zoneHierarchy,
            out List<RecentLogonInfo> recentLogons)
        {
            var reply = Send<DumpCacheReply>(new DumpCacheRequest());
            sids = reply.Sids;
            names = reply.Names;
            assignees = reply.Assignees;
            localRoleAssignmentsList = reply.LocalRoleAssignmentsList;
            roleAssignmentsList = reply.RoleAssignmentsList;
            roleDefinitions = reply.RoleDefinitions;
            rights = reply.Rights;
            accessTokenInfoList = reply.AccessTokenInfoList;
            zoneHierarchy = reply.ZoneHierarchy;
            recentLogons = reply.RecentLogonInfoList;
        }

        public static void RefreshCache()
        {
            Send<RefreshCacheReply>(new RefreshCacheRequest());
        }

        /// <summary>
        /// Tells the agent this computer joined or left a zone; returns the agent's message.
        /// </summary>
        public static string NotifyChangeZone(ZoneChangeType changeType)
        {
            return Send<NotifyChangeZoneReply>(new NotifyChangeZoneRequest { ChangeType = changeType }).Message;
        }

        /// <summary>
        /// The authorization info of the calling user.
        /// </summary>
        public static GetAuthorizationInfoReply GetAuthorizationInfo()
        {
            return Send<GetAuthorizationInfoReply>(new GetAuthorizationInfoRequest());
        }

        /// <summary>
        /// The authorization info of a named user, in the form of the calling user's.
        /// </summary>
        public static GetAuthorizationInfoReply GetAuthorizationInfoEx(SamName samName)
        {
            var reply = Send<GetAuthorizationInfoExReply>(new GetAuthorizationInfoExRequest { SamName = samName });
            return new GetAuthorizationInfoReply
            {
                SamName = reply.SamName,
                RoleInfo = reply.RoleInfo,
                Sessions = reply.Sessions,
                Version = reply.Version,
                Computer = reply.Computer,
                JoinedDomain = reply.JoinedDomain,
                ZoneCanonicalName = reply.ZoneCanonicalName,
                AgentState = reply.AgentState,
                IsAuditingAvailable = reply.IsAuditingAvailable
            };
        }

        /// <summary>
        /// The desktop roles and network roles the calling user may create a desktop with. No role
        /// at all comes back as RoleNotFoundException with the agent's message.
        /// </summary>
        public static void GetDesktopRoles(out List<Role> desktopRoles, out List<Role> networkRoles, out bool isLocalUser)
        {
            var reply = Send<GetDesktopRolesReply>(new GetDesktopRolesRequest());
            if (reply.RoleNotFoundMessage != null)
                throw new RoleNotFoundException(reply.RoleNotFoundMessage);
            desktopRoles = reply.DesktopRoles ?? new List<Role>();
            networkRoles = reply.NetworkRoles ?? new List<Role>();
            isLocalUser = reply.IsLocalUser;
        }

        /// <summary>
        /// The roles the calling user may run an application with on a desktop of its session; no
        /// role at all comes back as RoleNotFoundException with the agent's message.
        /// </summary>
        public static void GetRolesForApplication(string application, string arguments, string desktopName, out List<Role> applicationRoles, out List<Role> networkRoles, out bool isLocalUser)
        {
            var reply = Send<GetRolesForApplicationReply>(new GetRolesForApplicationRequest { Application = application, Arguments = arguments, DesktopName = desktopName });
            if (reply.RoleNotFoundMessage != null)
                throw new RoleNotFoundException(reply.RoleNotFoundMessage);
            applicationRoles = reply.ApplicationRoles ?? new List<Role>();
            networkRoles = reply.NetworkRoles ?? new List<Role>();
            isLocalUser = reply.IsLocalUser;
        }

        /// <summary>
        /// Has the agent run an application under a role on a desktop; returns its process id. A role
        /// that requires re-authentication comes back as AuthenticationFailureException.
        /// </summary>
        public static int RunApplication(string application, string arguments, string desktopName, string startIn, RoleReference roleReference, List<RoleReference> networkRoleReferences, bool mapNetworkDrives, byte[] encryptedPassword, byte[] encryptedSessionKey, byte[] iv, string sessionId)
        {
            var reply = Send<RunApplicationReply>(new RunApplicationRequest
            {
                Application = application,
                Arguments = arguments,
                DesktopName = desktopName,
                StartIn = startIn,
                RoleReference = roleReference,
                NetworkRoleReferences = networkRoleReferences ?? new List<RoleReference>(),
                ParentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                MapNetworkDrives = mapNetworkDrives,
                EncryptedPassword = encryptedPassword,
                EncryptedSessionKey = encryptedSessionKey,
                IV = iv,
                SessionId = sessionId
            });
            if (reply.RequireAuth != AuthenticationType.None)
                throw new AuthenticationFailureException(reply.User, reply.RequireAuth, reply.LastErrorCode, reply.PublicKeyExponent, reply.PublicKeyModulus, reply.IV, reply.SessionId);
            return reply.ProcessId;
        }

        /// <summary>
        /// The privileged desktops of the calling user's session.
        /// </summary>
        public static void GetAllDesktops(out List<DesktopInfo> desktops)
        {
            desktops = Send<GetAllDesktopsReply>(new GetAllDesktopsRequest()).Desktops ?? new List<DesktopInfo>();
        }

        /// <summary>
        /// Creates a desktop under a role. A role that requires re-authentication comes back as
        /// AuthenticationFailureException.
        /// </summary>
        public static void SetDesktopInfo(string desktopName, RoleReference roleReference, List<RoleReference> networkRoleReferences, bool useRestrictedToken, byte[] encryptedPassword, byte[] encryptedSessionKey, byte[] iv, bool mapNetworkDrives, string sessionId)
        {
            var reply = Send<SetDesktopInfoReply>(new SetDesktopInfoRequest
            {
                DesktopName = desktopName,
                RoleReference = roleReference,
                NetworkRoleReferences = networkRoleReferences,
                UseRestrictedToken = useRestrictedToken,
                EncryptedPassword = encryptedPassword,
                EncryptedSessionKey = encryptedSessionKey,
                IV = iv,
                MapNetworkDrives = mapNetworkDrives,
                SessionId = sessionId
            });
            if (reply.RequireAuth != AuthenticationType.None)
                throw new AuthenticationFailureException(reply.User, reply.RequireAuth, reply.LastErrorCode, reply.PublicKeyExponent, reply.PublicKeyModulus, reply.IV, reply.SessionId);
        }

        /// <summary>
        /// Closes a desktop; false when programs on it keep it open and force is not set.
        /// </summary>
        public static bool ClearDesktopInfo(string desktopName, bool force)
        {
            return Send<ClearDesktopInfoReply>(new ClearDesktopInfoRequest { DesktopName = desktopName, Force = force }).Succeeded;
        }

        /// <summary>
        /// Switches to a desktop. A desktop that requires re-authentication comes back as
        /// AuthenticationFailureException.
        /// </summary>
        public static void SwitchToDesktop(string desktopName, byte[] encryptedPassword, byte[] encryptedSessionKey, byte[] iv, string sessionId)
        {
            var reply = Send<SwitchToDesktopReply>(new SwitchToDesktopRequest { DesktopName = desktopName, EncryptedPassword = encryptedPassword, EncryptedSessionKey = encryptedSessionKey, IV = iv, SessionId = sessionId });
            if (reply.RequireAuth != AuthenticationType.None)
                throw new AuthenticationFailureException(reply.User, reply.RequireAuth, reply.LastErrorCode, reply.PublicKeyExponent, reply.PublicKeyModulus, reply.IV, reply.SessionId);
        }

        /// <summary>
        /// Starts the multi-factor challenge of the agent's session: its first challenges, or the
        /// call answer when no challenge is needed.
        /// </summary>
        public static StartAuthenticationReply StartAuthentication(string sessionId)
        {
            return Send<StartAuthenticationReply>(new StartAuthenticationRequest { SessionId = sessionId });
        }

        /// <summary>
        /// Answers a challenge of the agent's multi-factor session.
        /// </summary>
        public static AdvanceAuthenticationReply AdvanceAuthentication(string sessionId, string mechanismName, AdvanceAuthentication answer)
        {
            return Send<AdvanceAuthenticationReply>(new AdvanceAuthenticationRequest { SessionId = sessionId, MechanismName = mechanismName, AdvanceAuthentication = answer });
        }

        /// <summary>
        /// Has the agent save a new offline shared token (base-64) for the calling user; false when
        /// the passcode is not the token's current one.
        /// </summary>
        public static bool SetOfflinePasscode(string sharedToken, string passcode)
        {
            return Send<SetOfflinePasscodeReply>(new SetOfflinePasscodeRequest { SharedToken = sharedToken, Passcode = passcode }).Succeeded;
        }

        private static TReply Send<TReply>(AgentMessage request) where TReply : AgentMessage
        {
            AgentMessage reply;
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect((int)AgentSettings.ConnectAgentTimeout.TotalMilliseconds);
                    pipe.WriteByte(1);
                    byte[] data = request.ToByteArray();
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                    reply = AgentMessage.DeserializeMessage(pipe);
                }
            }
            catch (Exception ex)
            {
                throw new ZalmevikException(SafeFormat.Format("Unable to communicate with the DirectAuthorize agent: {0}", ex.Message), ex);
            }

            var error = reply as AgentErrorReply;
            if (error != null)
                throw new DirectAuthorizeException(error.ShortMessage ?? error.Detail);
            return (TReply)reply;
        }
    }
}
