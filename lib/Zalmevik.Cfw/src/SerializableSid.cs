using System;
using System.Security.Principal;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// A security identifier that can cross a pipe or be written to a cache file: it is kept in
    /// its string form.
    /// </summary>
    [Serializable]
    public class SerializableSid : Serializable, IEquatable<SerializableSid>, IComparable<SerializableSid>
    {
        /// <summary>
        /// The value may be null; ToString then returns an empty string.
        /// </summary>
        private string m_sid;

        public SerializableSid()
        {
        }

        public SerializableSid(string sid)
        {
            m_sid = sid;
        }

        public SerializableSid(SecurityIdentifier sid)
        {
            m_sid = sid == null ? null : sid.Value;
        }

        public SecurityIdentifier Value
        {
            // A new SecurityIdentifier is built on every get, and it throws ArgumentException if
            // the string is not a valid SID.
            get { return m_sid == null ? null : new SecurityIdentifier(m_sid); }
        }

        public bool Equals(SerializableSid other)
        {
            // Case is ignored, so "s-1-5-18" equals "S-1-5-18". Two null values are equal.
            return other != null && string.Equals(m_sid, other.m_sid, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SerializableSid);
        }

        public override int GetHashCode()
        {
            // Upper-casing keeps hash codes the same for values that Equals treats as equal.
            return m_sid == null ? 0 : m_sid.ToUpperInvariant().GetHashCode();
        }

        public int CompareTo(SerializableSid other)
        {
            // A null value sorts before any string.
            return string.Compare(m_sid, other == null ? null : other.m_sid, StringComparison.OrdinalIgnoreCase);
        }

        public static implicit operator SerializableSid(SecurityIdentifier sid)
        {
            return sid == null ? null : new SerializableSid(sid);
        }

        public static implicit operator SecurityIdentifier(SerializableSid sid)
        {
            return sid == null ? null : sid.Value;
        }

        public override string ToString()
        {
            return m_sid ?? string.Empty;
        }
    }
}
