using System;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The directory server could not be reached.
    /// </summary>
    [Serializable]
    public class ServerNotOperationalException : ZalmevikException
    {
        public ServerNotOperationalException(string message, Exception inner) : base(message, inner)
        {
        }

        internal const int ErrorCode = unchecked((int)0x8007203A);
    }
}
