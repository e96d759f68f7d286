/*
 * Defines a serializable exception derived from SystemException rather than Exception. Its four
 * constructors only pass a message, an inner exception or serialization data to the base.
 */
using System;
using System.Runtime.Serialization;

namespace Zalmevik.SolraFen.Util
{
    [Serializable()]
    public class ReferralException : SystemException
    {
        public ReferralException()
            : base()
        { }


        public ReferralException(string message)
            : base(message)
        { }


        public ReferralException(string message, Exception inner)
            : base(message, inner)
        { }


        protected ReferralException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
