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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler IsTargetDzEnabled with IsTargetDzEnabledReply.
    /// </summary>
    [Serializable]
    public class IsTargetDzEnabledRequest : AgentMessage
    {
        public string ServicePrincipalName { get; set; }

        public Luid DzLogonId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("IsTargetDzEnabledRequest(ServicePrincipalName={0}, DzLogonId={1})", ServicePrincipalName, DzLogonId);
        }
    }
}
