using System;
using System.Runtime.Serialization;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// Serializable so the exception can cross AppDomain or remoting boundaries.
    /// </summary>
    [Serializable()]
    class ClientContextBindingException: ApplicationException
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ClientContextBindingException()
        {
        }

        /// <summary>
        /// Constructor with a message
        /// </summary>
        /// <param name="message">error message</param>
        public ClientContextBindingException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor with a message and an inner exception
        /// </summary>
        /// <param name="message">error message</param>
        /// <param name="inner">inner exception</param>
        public ClientContextBindingException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Constructor for deserialization
        /// </summary>
        /// <param name="info">SerializationInfo containing stream data</param>
        /// <param name="context">StreamingContext</param>
        protected ClientContextBindingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
