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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler SetExitWindows with SetExitWindowsReply.
    /// </summary>
    [Serializable]
    public class SetExitWindowsRequest : AgentMessage
    {
        public uint Flags { get; set; }

        public uint Reason { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("SetExitWindowsRequest(Flags={0}, Reason={1})", Flags, Reason);
        }
    }
}
