using System;
using System.IO;
using Zalmevik.DirectAudit.Common;

namespace Zalmevik.DirectAudit.Wash.WashContract
{
    /// <summary>
    /// A message on a session's pipe WashPipe-{session id}. The position of a message's type in
    /// MessageTypes is its code on the wire.
    /// </summary>
    public abstract class WashSessionMessage : WashSessionMessageData
    {
        private static readonly Type[] MessageTypes =
        {
            typeof(WashSessionErrorReply),
            typeof(DesktopInfoUpdateWashRequest),
            typeof(DesktopInfoUpdateWashReply),
            typeof(DesktopSwitchWashRequest),
            typeof(DesktopSwitchWashReply),
            typeof(VideoAuditUpdateWashRequest),
            typeof(VideoAuditUpdateWashReply),
        };

        public byte[] ToByteArray()
        {
            return MessageFrame.ToByteArray(Array.IndexOf(MessageTypes, GetType()), WritePayload);
        }

        /// <summary>
        /// Reads the next message; EndOfStreamException when the other end has closed.
        /// </summary>
        public static WashSessionMessage DeserializeMessage(Stream stream)
        {
            int typeCode;
            using (BinaryReader reader = MessageFrame.Read(stream, out typeCode))
            {
                if (typeCode < 0 || typeCode >= MessageTypes.Length)
                {
                    throw new InvalidDataException("Unknown wash message type " + typeCode);
                }
                WashSessionMessage message = (WashSessionMessage)Activator.CreateInstance(MessageTypes[typeCode]);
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
