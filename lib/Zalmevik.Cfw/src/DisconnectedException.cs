using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Thrown when the directory can't be reached.
    /// </summary>
    [Serializable]
    public class DisconnectedException : Exception
    {
        public DisconnectedException()
        {
        }

        public DisconnectedException(string message) : base(message)
        {
        }

        public DisconnectedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
