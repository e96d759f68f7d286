/*
 * Declares a serializable exception type deriving from ApplicationException whose constructors
 * pass message and inner exception straight to the base class.
 */
using System;

namespace Zalmevik.SolraFen.API.Import
{
    [Serializable]
    public class GroupMemberFullException : ApplicationException
    {
        public GroupMemberFullException() { }
        public GroupMemberFullException(string message) : base(message) { }
        public GroupMemberFullException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// The runtime's serialization machinery calls this constructor when deserializing; the
        /// base restores all stored state.
        /// </summary>
        protected GroupMemberFullException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
