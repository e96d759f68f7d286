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
    /// The agent's answer to GetRolesForApplicationRequest.
    /// </summary>
    [Serializable]
    public class GetRolesForApplicationReply : AgentMessage
    {
        /// <summary>
        /// Plain text kept beside the lists; nothing here ties it to either list being empty.
        /// </summary>
        public string RoleNotFoundMessage { get; set; }

        /// <summary>
        /// Role lists, whereas the Ex reply returns RoleReference lists instead.
        /// </summary>
        public List<Role> ApplicationRoles { get; set; }

        public List<Role> NetworkRoles { get; set; }

        public bool IsLocalUser { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetRolesForApplicationReply(RoleNotFoundMessage={0}, ApplicationRoles={1}, NetworkRoles={2}, IsLocalUser={3})", RoleNotFoundMessage, ApplicationRoles, NetworkRoles, IsLocalUser);
        }
    }
}
