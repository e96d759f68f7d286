using System;
using System.Collections.Generic;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// Turns the rows a query returns into outputs, and maps output properties to the columns
    /// that hold them.
    /// </summary>
    public abstract class OutputFactory : ICloneable
    {
        /// <summary>
        /// One column per property; AddProperty with a property already present replaces its
        /// column.
        /// </summary>
        private Dictionary<Property, Enum> m_properties = new Dictionary<Property, Enum>();

        protected void AddProperty(Property property, Enum column)
        {
            m_properties[property] = column;
        }

        public abstract Output Parse(QueryRun.Output queryOutput);

        public virtual Property GetProperty(Enum column)
        {
            // Reverse lookup by linear scan. If two properties share a column, which one is
            // returned follows the dictionary's enumeration order.
            foreach (KeyValuePair<Property, Enum> pair in m_properties)
            {
                if (pair.Value.Equals(column))
                {
                    return pair.Key;
                }
            }
            return null;
        }

        internal Enum GetColumn(Property property)
        {
            Enum column;
            return m_properties.TryGetValue(property, out column) ? column : null;
        }

        public virtual object GetPropertyValue(Output output, Property property)
        {
            Enum column = GetColumn(property);
            // A property without a column reads as DBNull.Value, the same as a NULL column.
            return column == null ? DBNull.Value : output[column];
        }

        public abstract object Clone();

        protected virtual void CloneBaseMembersTo(OutputFactory clone)
        {
            // The dictionary is copied, so AddProperty on the clone leaves this factory unchanged.
            // The Property and Enum keys themselves are shared.
            clone.m_properties = new Dictionary<Property, Enum>(m_properties);
        }
    }
}
