using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Thrown when an object asked for does not exist.
    /// </summary>
    [Serializable]
    public class NotFoundException : Exception
    {
        public NotFoundException()
        {
        }

        public NotFoundException(string message) : base(message)
        {
        }

        public NotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
