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
    /// The agent's answer to GetLoopBackClientLogonInfoRequest.
    /// </summary>
    [Serializable]
    public class GetLoopBackClientLogonInfoReply : AgentMessage
    {
        public bool Found { get; set; }

        /// <summary>
        /// BaseLogonId and DzLogonId share the Luid type, so the compiler will not catch them being
        /// swapped.
        /// </summary>
        public Luid BaseLogonId { get; set; }

        public Luid DzLogonId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetLoopBackClientLogonInfoReply(Found={0}, BaseLogonId={1}, DzLogonId={2})", Found, BaseLogonId, DzLogonId);
        }
    }
}
