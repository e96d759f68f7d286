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
    /// The agent's answer to GetRolesForApplicationExRequest.
    /// </summary>
    [Serializable]
    public class GetRolesForApplicationExReply : AgentMessage
    {
        public string RoleNotFoundMessage { get; set; }

        /// <summary>
        /// Returns RoleReference lists, while GetRolesForApplicationReply returns Role lists, so
        /// code for the two cannot share list handling.
        /// </summary>
        public List<RoleReference> RoleReferences { get; set; }

        public List<RoleReference> NetworkRoleReferences { get; set; }

        /// <summary>
        /// False unless the agent sets it.
        /// </summary>
        public bool IsLocalUser { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetRolesForApplicationExReply(RoleNotFoundMessage={0}, RoleReferences={1}, NetworkRoleReferences={2}, IsLocalUser={3})", RoleNotFoundMessage, RoleReferences, NetworkRoleReferences, IsLocalUser);
        }
    }
}
