using System;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The agent's reply when a handler failed: a message for the user and the details for the log.
    /// </summary>
    [Serializable]
    public class AgentErrorReply : AgentMessage
    {
        public string ShortMessage { get; set; }

        public string Detail { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("AgentErrorReply(ShortMessage={0}, Detail={1})", ShortMessage, Detail);
        }
    }
}
