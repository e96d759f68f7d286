/*
 * Defines a serializable exception derived directly from Exception. Its four constructors only
 * pass their arguments to the base class, and it adds no fields or behaviour.
 */
using System;
using System.Runtime.Serialization;

namespace Zalmevik.SolraFen.Util
{
    [Serializable()]
    public class AlreadyExistsException : Exception
    {
        public AlreadyExistsException()
            : base()
        { }

        
        public AlreadyExistsException(string message)
            : base(message)
        {  }


        public AlreadyExistsException(string message, Exception inner)
            : base(message, inner)
        { }


        protected AlreadyExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
