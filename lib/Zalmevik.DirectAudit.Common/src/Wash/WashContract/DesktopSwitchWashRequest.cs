using System.IO;

namespace Zalmevik.DirectAudit.Wash.WashContract
{
    /// <summary>
    /// The desktop a session is switching to.
    /// </summary>
    public class DesktopSwitchWashRequest : WashSessionMessage
    {
        public DesktopData Desktop { get; set; }

        protected override void WritePayload(BinaryWriter writer)
        {
            // Desktop must be set first; a null value throws NullReferenceException.
            Desktop.Write(writer);
        }

        protected override void ReadPayload(BinaryReader reader)
        {
            Desktop = DesktopData.Read(reader);
        }
    }
}
