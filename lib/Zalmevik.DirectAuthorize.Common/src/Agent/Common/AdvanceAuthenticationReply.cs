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
    /// The agent's answer to AdvanceAuthenticationRequest.
    /// </summary>
    [Serializable]
    public class AdvanceAuthenticationReply : AgentMessage
    {
        public CallResponse CallResponse { get; set; }

        public AuthenticationResponse AuthenticationResponse { get; set; }

        /// <summary>
        /// Formats both parts through their own text forms, so the log shows each part's own
        /// detail.
        /// </summary>
        public override string ToString()
        {
            return SafeFormat.Format("AdvanceAuthenticationReply(CallResponse={0}, AuthenticationResponse={1})", CallResponse, AuthenticationResponse);
        }
    }
}
