using System;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Thrown when data was written by an incompatible version.
    /// </summary>
    [Serializable]
    public class IncompatibleVersionException : Exception
    {
        public IncompatibleVersionException()
        {
        }

        public IncompatibleVersionException(string message) : base(message)
        {
        }

        public IncompatibleVersionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
