using System;
using System.IO;

namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// Tells wdad that a session is about to switch to a desktop.
    /// </summary>
    public class SwitchDesktopRequest : WdadMessage
    {
        public int SessionId { get; set; }

        public string DesktopName { get; set; }

        public Guid DesktopGuid { get; set; }

        /// <summary>
        /// The wire order is session id, name, then the 16 GUID bytes. ReadPayload must read the
        /// fields in exactly this order.
        /// </summary>
        protected override void WritePayload(BinaryWriter writer)
        {
            writer.Write(SessionId);
            MessageFrame.WriteString(writer, DesktopName);
            writer.Write(DesktopGuid.ToByteArray());
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            SessionId = reader.ReadInt32();
            DesktopName = MessageFrame.ReadString(reader);
            // The bytes from ToByteArray round-trip through new Guid(byte[]).
            DesktopGuid = new Guid(reader.ReadBytes(16));
        }

        public override string ToString()
        {
            return string.Format("SwitchDesktopRequest: session {0}, desktop '{1}' {2}", SessionId, DesktopName, DesktopGuid);
        }
    }
}
