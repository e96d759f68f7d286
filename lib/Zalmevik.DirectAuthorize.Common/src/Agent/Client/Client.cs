using System;
using System.Collections.Generic;
using System.IO.Pipes;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Calls the agent over its pipe: each call connects, sends the handshake byte and one
    /// request, and reads one reply. An AgentErrorReply, or an agent that can't be reached, is
    /// thrown as a ZalmevikException carrying its message.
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
                throw new ZalmevikException(error.ShortMessage ?? error.Detail);
            return (TReply)reply;
        }
    }
}
