using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The product's own error, raised where an operation of the framework fails.
    /// </summary>
    public class ZalmevikException : Exception
    {
        public ZalmevikException(string message) : base(message)
        {
        }

        public ZalmevikException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
