using System.IO;

namespace Zalmevik.DirectAudit.Wash.WashContract
{
    public class DesktopInfoUpdateWashReply : WashSessionMessage
    {
        public int ErrorCode { get; set; }

        protected override void WritePayload(BinaryWriter writer)
        {
            // The payload is one 32-bit value, which ReadPayload reads back.
            writer.Write(ErrorCode);
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            ErrorCode = reader.ReadInt32();
        }
    }
}
