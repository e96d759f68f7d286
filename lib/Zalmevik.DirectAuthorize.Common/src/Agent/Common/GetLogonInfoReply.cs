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
    /// The agent's answer to GetLogonInfoRequest.
    /// </summary>
    [Serializable]
    public class GetLogonInfoReply : AgentMessage
    {
        /// <summary>
        /// Found separates a real answer from an empty one; LogonGuid is a value type and reads as
        /// Guid.Empty when unset.
        /// </summary>
        public bool Found { get; set; }

        public Luid BaseLogonId { get; set; }

        public string LocalRole { get; set; }

        public List<string> NetworkRoles { get; set; }

        /// <summary>
        /// A second list beside NetworkRoles; code reading the reply has to choose which one it
        /// uses.
        /// </summary>
        public List<string> NetworkRolesV1 { get; set; }

        public SerializableSid ElevatedAccount { get; set; }

        public Guid LogonGuid { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetLogonInfoReply(Found={0}, BaseLogonId={1}, LocalRole={2}, NetworkRoles={3}, NetworkRolesV1={4}, ElevatedAccount={5}, LogonGuid={6})", Found, BaseLogonId, LocalRole, NetworkRoles, NetworkRolesV1, ElevatedAccount, LogonGuid);
        }
    }
}
