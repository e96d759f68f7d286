using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Thrown when an object to be created exists already.
    /// </summary>
    [Serializable]
    public class AlreadyExistsException : Exception
    {
        public AlreadyExistsException()
        {
        }

        public AlreadyExistsException(string message) : base(message)
        {
        }

        public AlreadyExistsException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
