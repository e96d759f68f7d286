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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler SetOfflinePasscode with SetOfflinePasscodeReply.
    /// The base-64 shared token is saved as the calling user's once the passcode is its current one.
    /// </summary>
    [Serializable]
    public class SetOfflinePasscodeRequest : AgentMessage
    {
        public string SharedToken { get; set; }

        public string Passcode { get; set; }

        public override string ToString()
        {
            // The token and the passcode stay out of the log.
            return "SetOfflinePasscodeRequest()";
        }
    }
}
