/*
 * Defines four serializable exception types derived from ApplicationException. Three carry only a
 * message and an optional inner exception through the usual constructor set. NoGcException builds
 * its own message from a server name and also carries the IsFirstException flag. Gc.GetEntry sets
 * that flag to true only on the call that first finds no server, and to false on later calls that
 * throw from the cached failure. The flag survives serialization because GetObjectData stores it
 * under a fixed key that the protected constructor reads back.
 */
using System;
using System.Runtime.Serialization;

namespace Zalmevik.SolraFen.Util.AD
{
    [Serializable]
    public class InvalidOperationOnRodcException : ApplicationException
    {
        public InvalidOperationOnRodcException()
        {
        }

        public InvalidOperationOnRodcException(string message)
            : base(message)
        {
        }

        public InvalidOperationOnRodcException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt when deserialized; the other three types add no fields, so
        /// the base data is enough for them.
        /// </summary>
        protected InvalidOperationOnRodcException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class IncompleteUpdateMapEntriesException : ApplicationException
    {
        public IncompleteUpdateMapEntriesException()
        {
        }

        public IncompleteUpdateMapEntriesException(string message)
            : base(message)
        {
        }

        public IncompleteUpdateMapEntriesException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected IncompleteUpdateMapEntriesException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class AccessDeniedException : ApplicationException
    {
        public AccessDeniedException()
        {
        }

        public AccessDeniedException(string message)
            : base(message)
        {
        }

        public AccessDeniedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected AccessDeniedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class NoGcException : ApplicationException
    {
        /// <summary>
        /// Defaults firstTime to true, so an exception built from a server name alone reports
        /// itself as the first failure.
        /// </summary>
        public NoGcException(string server)
            : this(server, true)
        {
        }

        public NoGcException(string server, bool firstTime)
            : base("No available GC server for '" + server + "'")
        {
            m_firstTime = firstTime;
        }

        protected NoGcException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one written in GetObjectData; GetValue throws a
            // SerializationException when the named value is missing.
            m_firstTime = (bool)info.GetValue("NoGcException.m_firstTime", typeof(bool));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("NoGcException.m_firstTime", m_firstTime);
            base.GetObjectData(info, context);
        }

        public bool IsFirstException { get { return m_firstTime; } }

        private bool m_firstTime;
    }
}
