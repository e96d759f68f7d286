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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler ClearLogonInfo with ClearLogonInfoReply.
    /// </summary>
    [Serializable]
    public class ClearLogonInfoRequest : AgentMessage
    {
        public Luid DzLogonId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("ClearLogonInfoRequest(DzLogonId={0})", DzLogonId);
        }
    }
}
