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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler SetDesktopInfo with SetDesktopInfoReply.
    /// </summary>
    [Serializable]
    public class SetDesktopInfoRequest : AgentMessage
    {
        public string DesktopName { get; set; }

        public RoleReference RoleReference { get; set; }

        public List<RoleReference> NetworkRoleReferences { get; set; }

        /// <summary>
        /// UseRestrictedToken appears only in this request. RunApplicationRequest and
        /// SwitchToDesktopRequest have no such flag.
        /// </summary>
        public bool UseRestrictedToken { get; set; }

        /// <summary>
        /// EncryptedPassword, EncryptedSessionKey and IV are raw byte arrays passed as is. The
        /// request neither encrypts nor checks them.
        /// </summary>
        public byte[] EncryptedPassword { get; set; }

        public byte[] EncryptedSessionKey { get; set; }

        public byte[] IV { get; set; }

        public bool MapNetworkDrives { get; set; }

        public string SessionId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("SetDesktopInfoRequest(DesktopName={0}, RoleReference={1}, NetworkRoleReferences={2}, UseRestrictedToken={3}, EncryptedPassword={4}, EncryptedSessionKey={5}, IV={6}, MapNetworkDrives={7}, SessionId={8})", DesktopName, RoleReference, NetworkRoleReferences, UseRestrictedToken, EncryptedPassword, EncryptedSessionKey, IV, MapNetworkDrives, SessionId);
        }
    }
}
