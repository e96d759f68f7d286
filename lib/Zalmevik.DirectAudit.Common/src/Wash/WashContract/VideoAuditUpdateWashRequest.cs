using System.IO;

namespace Zalmevik.DirectAudit.Wash.WashContract
{
    /// <summary>
    /// Whether the session's screen is to be recorded.
    /// </summary>
    public class VideoAuditUpdateWashRequest : WashSessionMessage
    {
        public bool videoAudit;

        protected override void WritePayload(BinaryWriter writer)
        {
            writer.Write(videoAudit);
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            videoAudit = reader.ReadBoolean();
        }
    }
}
