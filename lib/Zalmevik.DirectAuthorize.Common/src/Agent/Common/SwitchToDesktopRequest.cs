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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler SwitchToDesktop with SwitchToDesktopReply.
    /// </summary>
    [Serializable]
    public class SwitchToDesktopRequest : AgentMessage
    {
        public string DesktopName { get; set; }

        /// <summary>
        /// Carries the same encrypted fields and SessionId as the other desktop requests but no
        /// role references, so this request names only the desktop.
        /// </summary>
        public byte[] EncryptedPassword { get; set; }

        public byte[] EncryptedSessionKey { get; set; }

        public byte[] IV { get; set; }

        public string SessionId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("SwitchToDesktopRequest(DesktopName={0}, EncryptedPassword={1}, EncryptedSessionKey={2}, IV={3}, SessionId={4})", DesktopName, EncryptedPassword, EncryptedSessionKey, IV, SessionId);
        }
    }
}
