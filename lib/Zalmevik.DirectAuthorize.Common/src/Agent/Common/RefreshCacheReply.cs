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
    /// The agent's answer to RefreshCacheRequest.
    /// </summary>
    [Serializable]
    public class RefreshCacheReply : AgentMessage
    {
        /// <summary>
        /// The reply has no fields, so receiving it is the whole answer and its text never varies.
        /// </summary>
        public override string ToString()
        {
            return "RefreshCacheReply";
        }
    }
}
