using System.IO;

namespace Zalmevik.DirectAudit.Common.Dz
{
    public class IsWdadRunningReply : WdadMessage
    {
        public bool IsRunning { get; set; }

        /// <summary>
        /// The payload is a single Boolean byte, and ReadPayload reads it back.
        /// </summary>
        protected override void WritePayload(BinaryWriter writer)
        {
            writer.Write(IsRunning);
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            IsRunning = reader.ReadBoolean();
        }
    }
}
