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
    /// The agent's answer to GetDesktopRolesRequest.
    /// </summary>
    [Serializable]
    public class GetDesktopRolesReply : AgentMessage
    {
        public string RoleNotFoundMessage { get; set; }

        /// <summary>
        /// Desktop and network roles come back in two separate lists, so readers must check both.
        /// </summary>
        public List<Role> DesktopRoles { get; set; }

        public List<Role> NetworkRoles { get; set; }

        /// <summary>
        /// False unless the agent sets it.
        /// </summary>
        public bool IsLocalUser { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetDesktopRolesReply(RoleNotFoundMessage={0}, DesktopRoles={1}, NetworkRoles={2}, IsLocalUser={3})", RoleNotFoundMessage, DesktopRoles, NetworkRoles, IsLocalUser);
        }
    }
}
