using System;
using System.Collections.Generic;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// One result of a query: a row read by QueryRun, seen through the factory that made it.
    /// </summary>
    public class Output
    {
        private readonly OutputFactory m_outputFactory;
        private readonly QueryRun.Output m_queryOutput;

        protected internal Output(OutputFactory outputFactory, QueryRun.Output queryOutput)
        {
            m_outputFactory = outputFactory;
            m_queryOutput = queryOutput;
        }

        public OutputFactory OutputFactory
        {
            get { return m_outputFactory; }
        }

        /// <summary>
        /// Identifies the output, so that one item read from several records is sent once.
        /// </summary>
        public string Key
        {
            get { return InternalKey; }
        }

        /// <summary>
        /// By default the values of all columns of the row.
        /// </summary>
        protected virtual string InternalKey
        {
            get
            {
                List<string> values = new List<string>();
                foreach (Enum column in m_queryOutput.GetColumns())
                {
                    values.Add(column + "=" + this[column]);
                }
                values.Sort(StringComparer.Ordinal);
                return string.Join(":", values.ToArray());
            }
        }

        /// <summary>
        /// The value of a column, DBNull when the row has none.
        /// </summary>
        public object this[Enum column]
        {
            get
            {
                object value;
                return m_queryOutput.TryGetValue(column, out value) ? value : DBNull.Value;
            }
            set
            {
                m_queryOutput.SetValue(column, value);
            }
        }

        public object this[Property property]
        {
            get
            {
                return m_outputFactory.GetPropertyValue(this, property);
            }
            set
            {
                Enum column = m_outputFactory.GetColumn(property);
                foreach (Enum candidate in m_queryOutput.GetColumns())
                {
                    if (column == null && property.Equals(m_outputFactory.GetProperty(candidate)))
                    {
                        column = candidate;
                    }
                }
                if (column != null)
                {
                    this[column] = value;
                }
            }
        }

        public virtual string GetDisplayValue(Property property)
        {
            object value = this[property];
            return value == null || value is DBNull ? string.Empty : value.ToString();
        }
    }
}
