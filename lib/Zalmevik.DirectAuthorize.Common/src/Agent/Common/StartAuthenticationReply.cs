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
    /// The agent's answer to StartAuthenticationRequest.
    /// </summary>
    [Serializable]
    public class StartAuthenticationReply : AgentMessage
    {
        /// <summary>
        /// Both responses travel in one reply. Either may be null, since no constructor sets them.
        /// </summary>
        public CallResponse CallResponse { get; set; }

        public ChallengeResponse ChallengeResponse { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("StartAuthenticationReply(CallResponse={0}, ChallengeResponse={1})", CallResponse, ChallengeResponse);
        }
    }
}
