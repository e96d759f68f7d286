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
    /// The agent's answer to IsTargetDzEnabledRequest.
    /// </summary>
    [Serializable]
    public class IsTargetDzEnabledReply : AgentMessage
    {
        public bool IsTargetDzEnabled { get; set; }

        /// <summary>
        /// A reply that sets only IsTargetDzEnabled carries Guid.Empty for NetworkSessionId and
        /// false for IsLoopBack, since both are plain defaults.
        /// </summary>
        public Guid NetworkSessionId { get; set; }

        public bool IsLoopBack { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("IsTargetDzEnabledReply(IsTargetDzEnabled={0}, NetworkSessionId={1}, IsLoopBack={2})", IsTargetDzEnabled, NetworkSessionId, IsLoopBack);
        }
    }
}
