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
    /// The agent's answer to SetOfflinePasscodeRequest.
    /// </summary>
    [Serializable]
    public class SetOfflinePasscodeReply : AgentMessage
    {
        /// <summary>
        /// Defaults to false, so a reply built without setting it reports failure.
        /// </summary>
        public bool Succeeded { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("SetOfflinePasscodeReply(Succeeded={0})", Succeeded);
        }
    }
}
