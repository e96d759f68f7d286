using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// What is to be created or registered exists already.
    /// </summary>
    public class AlreadyExistsException : ZalmevikException
    {
        public AlreadyExistsException(string message) : base(message)
        {
        }

        public AlreadyExistsException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
