using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// The attribute is to indicate the format of the output event type
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class EventOutputAttribute : Attribute
    {
        Type m_type;
        /// <summary>
        /// Stores the type that describes an output class's event format. One attribute is allowed
        /// per class, and subclasses inherit it.
        /// </summary>
        public EventOutputAttribute(Type type)
        {
            m_type = type;
        }

        /// <summary>
        /// Indicate the format of event output.
        /// </summary>
        public Type Type
        {
            get
            {
                return m_type;
            }
        }
    }
}
