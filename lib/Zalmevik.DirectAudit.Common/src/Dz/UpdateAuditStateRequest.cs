using System.Collections.Generic;
using System.IO;

namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// The authorization agent's audit state of every session: which sessions and desktops must
    /// be audited.
    /// </summary>
    public class UpdateAuditStateRequest : WdadMessage
    {
        public List<SessionAuditInfo> Sessions { get; set; } = new List<SessionAuditInfo>();

        protected override void WritePayload(BinaryWriter writer)
        {
            // A count prefix, then each session; an empty list writes just 0.
            writer.Write(Sessions.Count);
            foreach (SessionAuditInfo session in Sessions)
            {
                session.Write(writer);
            }
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // The count is used as the capacity, so a negative count throws
            // ArgumentOutOfRangeException.
            Sessions = new List<SessionAuditInfo>(count);
            for (int i = 0; i < count; i++)
            {
                Sessions.Add(SessionAuditInfo.Read(reader));
            }
        }

        public override string ToString()
        {
            return "UpdateAuditStateRequest: " + string.Join(", ", Sessions);
        }
    }
}
