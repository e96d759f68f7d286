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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler GetServerAccessToken with GetServerAccessTokenReply.
    /// </summary>
    [Serializable]
    public class GetServerAccessTokenRequest : AgentMessage
    {
        /// <summary>
        /// ClientSid, ThreadId and BaseLogonId are the whole request sent to the
        /// GetServerAccessToken handler. A field added here must also be added to ToString to
        /// appear in its text.
        /// </summary>
        public SerializableSid ClientSid { get; set; }

        public int ThreadId { get; set; }

        public Luid BaseLogonId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetServerAccessTokenRequest(ClientSid={0}, ThreadId={1}, BaseLogonId={2})", ClientSid, ThreadId, BaseLogonId);
        }
    }
}
