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
    /// The agent's answer to NotifyChangeZoneRequest.
    /// </summary>
    [Serializable]
    public class NotifyChangeZoneReply : AgentMessage
    {
        /// <summary>
        /// Free text for the requester. It may be null, and a default reply carries none.
        /// </summary>
        public string Message { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("NotifyChangeZoneReply(Message={0})", Message);
        }
    }
}
