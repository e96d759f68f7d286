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
    /// The agent's answer to GetNetworkSessionAccessTokenRequest.
    /// </summary>
    [Serializable]
    public class GetNetworkSessionAccessTokenReply : AgentMessage
    {
        /// <summary>
        /// Unlike GetServerAccessTokenReply there is no Found flag here, so a null AccessTokenInfo
        /// is the only sign of no token.
        /// </summary>
        public AccessTokenInfo AccessTokenInfo { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetNetworkSessionAccessTokenReply(AccessTokenInfo={0})", AccessTokenInfo);
        }
    }
}
