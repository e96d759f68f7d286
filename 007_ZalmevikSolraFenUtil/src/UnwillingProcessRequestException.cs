/*
 * Defines a serializable exception derived directly from Exception that adds nothing of its own.
 * Its four constructors pass a message, an inner exception or serialization data straight to the
 * base class.
 */
using System;
using System.Runtime.Serialization;

namespace Zalmevik.SolraFen.Util
{
    [Serializable()]
    public class UnwillingProcessRequestException : Exception
    {
        public UnwillingProcessRequestException()
            : base()
        { }

        
        public UnwillingProcessRequestException(string message)
            : base(message)
        {  }


        public UnwillingProcessRequestException(string message, Exception inner)
            : base(message, inner)
        { }


        protected UnwillingProcessRequestException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
