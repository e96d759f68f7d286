using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A request or reply on the agent's pipe DirectAuthorizeUser. On the wire each message is a
    /// 4-byte little-endian length followed by that many bytes of the binary-serialized object,
    /// so a reader finds the end of each message from the stream itself.
    /// </summary>
    [Serializable]
    public abstract class AgentMessage
    {
        public byte[] ToByteArray()
        {
            return Frame(this);
        }

        /// <summary>
        /// Reads one message. Throws EndOfStreamException when the other end has closed.
        /// </summary>
        public static AgentMessage DeserializeMessage(Stream stream)
        {
            return (AgentMessage)Unframe(stream);
        }

        internal static byte[] Frame(object message)
        {
            using (var stream = new MemoryStream())
            {
                stream.Write(new byte[4], 0, 4);
                new BinaryFormatter().Serialize(stream, message);
                var data = stream.ToArray();
                BitConverter.GetBytes(data.Length - 4).CopyTo(data, 0);
                return data;
            }
        }

        internal static object Unframe(Stream stream)
        {
            var length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            using (var payload = new MemoryStream(ReadExactly(stream, length)))
            {
                return new BinaryFormatter().Deserialize(payload);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
    }
}
