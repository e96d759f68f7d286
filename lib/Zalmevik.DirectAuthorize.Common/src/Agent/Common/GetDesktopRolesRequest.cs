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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler GetDesktopRoles with GetDesktopRolesReply.
    /// </summary>
    [Serializable]
    public class GetDesktopRolesRequest : AgentMessage
    {
        public override string ToString()
        {
            return "GetDesktopRolesRequest";
        }
    }
}
