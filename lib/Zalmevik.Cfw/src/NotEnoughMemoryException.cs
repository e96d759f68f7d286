using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Thrown when Windows runs out of memory (or desktop heap).
    /// </summary>
    [Serializable]
    public class NotEnoughMemoryException : Exception
    {
        public NotEnoughMemoryException()
        {
        }

        public NotEnoughMemoryException(string message) : base(message)
        {
        }

        public NotEnoughMemoryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
