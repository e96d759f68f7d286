using System.IO;
using Zalmevik.DirectAudit.Common;

namespace Zalmevik.DirectAudit.Wash.WashContract
{
    /// <summary>
    /// The recorder's answer to a request it could not carry out.
    /// </summary>
    public class WashSessionErrorReply : WashSessionMessage
    {
        public string ShortMessage { get; set; }

        public string Detail { get; set; }

        protected override void WritePayload(BinaryWriter writer)
        {
            // ShortMessage is written before Detail, and ReadPayload reads them in the same order.
            MessageFrame.WriteString(writer, ShortMessage);
            MessageFrame.WriteString(writer, Detail);
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            ShortMessage = MessageFrame.ReadString(reader);
            Detail = MessageFrame.ReadString(reader);
        }
    }
}
