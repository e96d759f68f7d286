using System;
using System.IO;
using Zalmevik.DirectAudit.Common;

namespace Zalmevik.DirectAudit.Wash.WashContract
{
    /// <summary>
    /// A desktop of a session as the recorder sees it: its name, GUID and audit flags.
    /// </summary>
    public class DesktopData
    {
        public string DesktopName { get; set; }

        public Guid DesktopGuid { get; set; }

        public bool AlwaysAudit { get; set; }

        public bool AuditNow { get; set; }

        /// <summary>
        /// The wire order is name, 16 GUID bytes, AlwaysAudit, then AuditNow. Read must match this
        /// order.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            MessageFrame.WriteString(writer, DesktopName);
            writer.Write(DesktopGuid.ToByteArray());
            writer.Write(AlwaysAudit);
            writer.Write(AuditNow);
        }

        public static DesktopData Read(BinaryReader reader)
        {
            // Initializers run in the order written, which keeps the reads in line with Write.
            return new DesktopData
            {
                DesktopName = MessageFrame.ReadString(reader),
                DesktopGuid = new Guid(reader.ReadBytes(16)),
                AlwaysAudit = reader.ReadBoolean(),
                AuditNow = reader.ReadBoolean(),
            };
        }

        public override string ToString()
        {
            return string.Format("(Name={0}, Guid={1}, AlwaysAudit={2}, AuditNow={3})", DesktopName, DesktopGuid, AlwaysAudit, AuditNow);
        }
    }
}
