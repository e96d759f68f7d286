using System;
using System.IO;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// A request or reply between the agent and dzsession on the pipe dzsession-&lt;id&gt;, framed
    /// like AgentMessage: a 4-byte length, then the binary-serialized object.
    /// </summary>
    [Serializable]
    public abstract class SessionMessage
    {
        public byte[] ToByteArray()
        {
            return AgentMessage.Frame(this);
        }

        /// <summary>
        /// Reads one message. Throws EndOfStreamException when the other end has closed.
        /// </summary>
        public static SessionMessage DeserializeMessage(Stream stream)
        {
            return (SessionMessage)AgentMessage.Unframe(stream);
        }
    }
}
