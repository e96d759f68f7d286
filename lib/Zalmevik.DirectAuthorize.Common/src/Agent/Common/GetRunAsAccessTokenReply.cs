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
    /// The agent's answer to GetRunAsAccessTokenRequest.
    /// </summary>
    [Serializable]
    public class GetRunAsAccessTokenReply : AgentMessage
    {
        public string MachineName { get; set; }

        /// <summary>
        /// A reference type with no Found flag beside it, so a null value is the only sign of no
        /// token.
        /// </summary>
        public AccessTokenInfo AccessTokenInfo { get; set; }

        public Luid BaseLogonId { get; set; }

        /// <summary>
        /// Defaults to false when the agent leaves it unset.
        /// </summary>
        public bool Reauthentication { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetRunAsAccessTokenReply(MachineName={0}, AccessTokenInfo={1}, BaseLogonId={2}, Reauthentication={3})", MachineName, AccessTokenInfo, BaseLogonId, Reauthentication);
        }
    }
}
