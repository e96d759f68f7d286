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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler ClearDesktopInfo with ClearDesktopInfoReply.
    /// </summary>
    [Serializable]
    public class ClearDesktopInfoRequest : AgentMessage
    {
        public string DesktopName { get; set; }

        public bool Force { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("ClearDesktopInfoRequest(DesktopName={0}, Force={1})", DesktopName, Force);
        }
    }
}
