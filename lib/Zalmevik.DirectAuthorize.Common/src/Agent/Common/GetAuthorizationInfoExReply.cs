using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Agent.Common.RestPost;
using Zalmevik.DirectAuthorize.Agent.Common.RestResponses;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The agent's answer to GetAuthorizationInfoExRequest.
    /// </summary>
    [Serializable]
    public class GetAuthorizationInfoExReply : AgentMessage
    {
        /// <summary>
        /// Holds exactly the same fields as GetAuthorizationInfoReply; a field added to one must
        /// also be added to the other to keep them alike.
        /// </summary>
        public SamName SamName { get; set; }

        public AuthorizationRoleInfo RoleInfo { get; set; }

        public List<AuthorizationSession> Sessions { get; set; }

        public string Version { get; set; }

        public string Computer { get; set; }

        public string JoinedDomain { get; set; }

        public string ZoneCanonicalName { get; set; }

        public AgentState AgentState { get; set; }

        public bool IsAuditingAvailable { get; set; }

        /// <summary>
        /// Prints all nine fields in declaration order; keep it in step when fields change.
        /// </summary>
        public override string ToString()
        {
            return SafeFormat.Format("GetAuthorizationInfoExReply(SamName={0}, RoleInfo={1}, Sessions={2}, Version={3}, Computer={4}, JoinedDomain={5}, ZoneCanonicalName={6}, AgentState={7}, IsAuditingAvailable={8})", SamName, RoleInfo, Sessions, Version, Computer, JoinedDomain, ZoneCanonicalName, AgentState, IsAuditingAvailable);
        }
    }
}
