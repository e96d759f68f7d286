using System;
using System.Collections;
using System.Linq;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The values of one attribute of a directory object. Set replaces them; DirectoryObject.Commit
    /// writes the change.
    /// </summary>
    public class ADValueCollection : IEnumerable
    {
        private object[] m_values;

        public ADValueCollection(object[] values)
        {
            m_values = values ?? new object[0];
        }

        public bool IsChanged { get; private set; }

        public int Count
        {
            get { return m_values.Length; }
        }

        public object this[int index]
        {
            get { return m_values[index]; }
        }

        public bool Contains(object value)
        {
            return m_values.Contains(value);
        }

        public void Set(object[] values)
        {
            m_values = values;
            IsChanged = true;
        }

        public object[] ToArray()
        {
            return m_values;
        }

        public IEnumerator GetEnumerator()
        {
            return m_values.GetEnumerator();
        }

        /// <summary>
        /// The first value as text (null when there is none).
        /// </summary>
        public static explicit operator string(ADValueCollection values)
        {
            return values.m_values.Length == 0 ? null : values.m_values[0] as string ?? values.m_values[0].ToString();
        }

        public static explicit operator string[](ADValueCollection values)
        {
            return values.m_values.Select(v => v.ToString()).ToArray();
        }

        public static explicit operator SecurityIdentifier[](ADValueCollection values)
        {
            return values.m_values.Select(v => v is byte[] ? new SecurityIdentifier((byte[])v, 0) : new SecurityIdentifier(v.ToString())).ToArray();
        }

        /// <summary>
        /// The first value as a SID: binary, or in text form.
        /// </summary>
        public static explicit operator SecurityIdentifier(ADValueCollection values)
        {
            if (values.m_values.Length == 0) return null;
            var bytes = values.m_values[0] as byte[];
            return bytes != null ? new SecurityIdentifier(bytes, 0) : new SecurityIdentifier(values.m_values[0].ToString());
        }
    }
}
