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
    /// The agent's answer to GetAgentStateRequest.
    /// </summary>
    [Serializable]
    public class GetAgentStateReply : AgentMessage
    {
        /// <summary>
        /// The two flags are separate fields, and nothing in this class makes IsConnected depend on
        /// IsJoined.
        /// </summary>
        public bool IsJoined { get; set; }

        public bool IsConnected { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetAgentStateReply(IsJoined={0}, IsConnected={1})", IsJoined, IsConnected);
        }
    }
}
