using System.Collections.Generic;
using System.IO;

namespace Zalmevik.DirectAudit.Wash.WashContract
{
    /// <summary>
    /// The full list of a session's desktops.
    /// </summary>
    public class DesktopInfoUpdateWashRequest : WashSessionMessage
    {
        public List<DesktopData> Desktops { get; set; } = new List<DesktopData>();

        protected override void WritePayload(BinaryWriter writer)
        {
            // A count prefix, then each desktop; an empty list writes just 0.
            writer.Write(Desktops.Count);
            foreach (DesktopData desktop in Desktops)
            {
                desktop.Write(writer);
            }
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // A negative count throws ArgumentOutOfRangeException when it is used as the capacity.
            Desktops = new List<DesktopData>(count);
            for (int i = 0; i < count; i++)
            {
                Desktops.Add(DesktopData.Read(reader));
            }
        }
    }
}
