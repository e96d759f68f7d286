using System;
using System.IO;

namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// A request to the audit agent (wdad) on its pipe, or its reply. The position of a message's
    /// type in MessageTypes is its code on the wire.
    /// </summary>
    public abstract class WdadMessage
    {
        private static readonly Type[] MessageTypes =
        {
            typeof(WdadErrorReply),
            typeof(IsWdadRunningRequest),
            typeof(IsWdadRunningReply),
            typeof(UpdateAuditStateRequest),
            typeof(UpdateAuditStateReply),
            typeof(SwitchDesktopRequest),
            typeof(SwitchDesktopReply),
        };

        protected virtual void WritePayload(BinaryWriter writer)
        {
        }

        protected virtual void ReadPayload(BinaryReader reader)
        {
        }

        public byte[] ToByteArray()
        {
            return MessageFrame.ToByteArray(Array.IndexOf(MessageTypes, GetType()), WritePayload);
        }

        /// <summary>
        /// Reads the next message; EndOfStreamException when the other end has closed.
        /// </summary>
        public static WdadMessage DeserializeMessage(Stream stream)
        {
            int typeCode;
            using (BinaryReader reader = MessageFrame.Read(stream, out typeCode))
            {
                if (typeCode < 0 || typeCode >= MessageTypes.Length)
                {
                    throw new InvalidDataException("Unknown wdad message type " + typeCode);
                }
                WdadMessage message = (WdadMessage)Activator.CreateInstance(MessageTypes[typeCode]);
                message.ReadPayload(reader);
                return message;
            }
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
