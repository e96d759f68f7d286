using System;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Thrown when the computer is not joined to a zone.
    /// </summary>
    [Serializable]
    public class NotJoinedException : Exception
    {
        public NotJoinedException()
        {
        }

        public NotJoinedException(string message) : base(message)
        {
        }

        public NotJoinedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
