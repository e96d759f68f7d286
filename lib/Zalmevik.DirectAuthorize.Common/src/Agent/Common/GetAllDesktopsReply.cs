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
    /// The agent's answer to GetAllDesktopsRequest.
    /// </summary>
    [Serializable]
    public class GetAllDesktopsReply : AgentMessage
    {
        public List<DesktopInfo> Desktops { get; set; }

        public override string ToString()
        {
            // Each DesktopInfo in the list prints through its own ToString, showing its name and
            // roles.
            return SafeFormat.Format("GetAllDesktopsReply(Desktops={0})", Desktops);
        }
    }
}
