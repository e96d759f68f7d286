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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler GetAuthorizationInfoEx with GetAuthorizationInfoExReply.
    /// </summary>
    [Serializable]
    public class GetAuthorizationInfoExRequest : AgentMessage
    {
        public SamName SamName { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetAuthorizationInfoExRequest(SamName={0})", SamName);
        }
    }
}
