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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler StartAuthentication with StartAuthenticationReply.
    /// </summary>
    [Serializable]
    public class StartAuthenticationRequest : AgentMessage
    {
        public string SessionId { get; set; }

        public string MechanismName { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("StartAuthenticationRequest(SessionId={0}, MechanismName={1})", SessionId, MechanismName);
        }
    }
}
