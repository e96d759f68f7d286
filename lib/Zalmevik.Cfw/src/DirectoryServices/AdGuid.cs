using System;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// A directory object's GUID with the domain it lives in, written "domain/guid" (the domain
    /// may be absent: "guid").
    /// </summary>
    [Serializable]
    public class AdGuid : IEquatable<AdGuid>
    {
        public AdGuid(string text)
        {
            // The text is split at the last slash. Everything before it is the domain name. With
            // no slash, slash is -1 and the whole text is parsed as the GUID. Bad GUID text throws
            // FormatException.
            int slash = text.LastIndexOf('/');
            DomainName = slash < 0 ? null : text.Substring(0, slash);
            Guid = new Guid(text.Substring(slash + 1));
        }

        public AdGuid(string domainName, Guid guid)
        {
            DomainName = domainName;
            Guid = guid;
        }

        public string DomainName { get; private set; }

        public Guid Guid { get; private set; }

        public static implicit operator AdGuid(string text)
        {
            // Null or empty text converts to null instead of throwing.
            return string.IsNullOrEmpty(text) ? null : new AdGuid(text);
        }

        public bool Equals(AdGuid other)
        {
            return other != null && Guid == other.Guid && string.Equals(DomainName, other.DomainName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AdGuid);
        }

        public override int GetHashCode()
        {
            // Only the GUID is hashed. Objects that are equal always share it, and this avoids
            // hashing a domain name that is compared ignoring case.
            return Guid.GetHashCode();
        }

        public override string ToString()
        {
            // The output has the form the string constructor parses.
            return string.IsNullOrEmpty(DomainName) ? Guid.ToString() : DomainName + "/" + Guid;
        }
    }
}
