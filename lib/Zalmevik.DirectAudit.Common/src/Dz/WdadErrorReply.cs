using System.IO;

namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// wdad's answer to a request it could not carry out.
    /// </summary>
    public class WdadErrorReply : WdadMessage
    {
        public string Message { get; set; }

        protected override void WritePayload(BinaryWriter writer)
        {
            MessageFrame.WriteString(writer, Message);
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            Message = MessageFrame.ReadString(reader);
        }

        public override string ToString()
        {
            return "WdadErrorReply: " + Message;
        }
    }
}
