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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler GetLogonInfo with GetLogonInfoReply.
    /// </summary>
    [Serializable]
    public class GetLogonInfoRequest : AgentMessage
    {
        public Luid DzLogonId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetLogonInfoRequest(DzLogonId={0})", DzLogonId);
        }
    }
}
