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
    /// The agent's answer to GetServerAccessTokenRequest.
    /// </summary>
    [Serializable]
    public class GetServerAccessTokenReply : AgentMessage
    {
        /// <summary>
        /// Found and AccessTokenInfo are set separately, so check Found rather than rely on
        /// AccessTokenInfo being null.
        /// </summary>
        public bool Found { get; set; }

        public AccessTokenInfo AccessTokenInfo { get; set; }

        /// <summary>
        /// A list of SidAndAttributes, not the SerializableSid list that ElevatedSelfAccount uses.
        /// </summary>
        public List<SidAndAttributes> AdditionalGroups { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetServerAccessTokenReply(Found={0}, AccessTokenInfo={1}, AdditionalGroups={2})", Found, AccessTokenInfo, AdditionalGroups);
        }
    }
}
