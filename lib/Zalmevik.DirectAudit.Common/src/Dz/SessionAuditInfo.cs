using System.Collections.Generic;
using System.IO;
using Zalmevik.DirectAudit.Wash.WashContract;

namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// One session's audit state: whether the session is always audited, and its desktops.
    /// </summary>
    public class SessionAuditInfo
    {
        public int SessionId { get; set; }

        public bool AlwaysAudit { get; set; }

        public List<DesktopData> Desktops { get; set; } = new List<DesktopData>();

        /// <summary>
        /// The session is video audited when it always is, or when one of its desktops is.
        /// </summary>
        public bool VideoAudit
        {
            get { return AlwaysAudit || Desktops.Exists(d => d.AlwaysAudit || d.AuditNow); }
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(SessionId);
            writer.Write(AlwaysAudit);
            writer.Write(Desktops.Count);
            foreach (DesktopData desktop in Desktops)
            {
                desktop.Write(writer);
            }
        }

        internal static SessionAuditInfo Read(BinaryReader reader)
        {
            SessionAuditInfo info = new SessionAuditInfo { SessionId = reader.ReadInt32(), AlwaysAudit = reader.ReadBoolean() };
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                info.Desktops.Add(DesktopData.Read(reader));
            }
            return info;
        }

        public override string ToString()
        {
            return string.Format("(SessionId={0}, AlwaysAudit={1}, Desktops=[{2}])", SessionId, AlwaysAudit, string.Join(", ", Desktops));
        }
    }
}
