using System.IO;

namespace Zalmevik.DirectAudit.Wash.WashContract
{
    /// <summary>
    /// The data a message between wdad and a session's recorder (wash) carries: each message
    /// writes and reads its own fields.
    /// </summary>
    public abstract class WashSessionMessageData
    {
        protected virtual void WritePayload(BinaryWriter writer)
        {
        }

        protected virtual void ReadPayload(BinaryReader reader)
        {
        }
    }
}
