using System;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A group of a token with its attributes.
    /// </summary>
    [Serializable]
    public class SidAndAttributes
    {
        public SerializableSid Sid { get; set; }

        public GroupAttributes Attributes { get; set; }

        /// <summary>
        /// Relies on the enum's own ToString, so the text follows the GroupAttributes names, and a
        /// value with no matching name prints as a number.
        /// </summary>
        public static string FormatAttributes(GroupAttributes attributes)
        {
            return attributes.ToString();
        }

        public override string ToString()
        {
            return SafeFormat.Format("({0}, {1})", Sid, FormatAttributes(Attributes));
        }
    }
}
