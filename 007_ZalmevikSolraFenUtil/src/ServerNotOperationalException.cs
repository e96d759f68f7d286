/*
 * Defines a serializable exception derived from SystemException. Its four constructors only pass
 * their arguments to the base, and the protected one lets serialization rebuild it from
 * SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Zalmevik.SolraFen.Util
{
    [Serializable()]
    public class ServerNotOperationalException : SystemException
    {
        public ServerNotOperationalException()
            : base()
        { }

        
        public ServerNotOperationalException(string message)
            : base(message)
        {  }


        public ServerNotOperationalException(string message, Exception inner)
            : base(message, inner)
        { }


        protected ServerNotOperationalException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
