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
    /// The agent's answer to IsLogonPermittedRequest.
    /// </summary>
    [Serializable]
    public class IsLogonPermittedReply : AgentMessage
    {
        /// <summary>
        /// Defaults to false, so a reply that never sets it refuses the logon.
        /// </summary>
        public bool IsPermitted { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("IsLogonPermittedReply(IsPermitted={0})", IsPermitted);
        }
    }
}
