using System;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// A directory object by the DNS name of its domain and its object GUID, written
    /// "domain/guid".
    /// </summary>
    [Serializable]
    public class AdGuid : IEquatable<AdGuid>
    {
        public AdGuid(string text)
        {
            var index = text.LastIndexOf('/');
            DomainName = index < 0 ? string.Empty : text.Substring(0, index);
            Guid = new Guid(text.Substring(index + 1));
        }

        public AdGuid(string domainName, Guid guid)
        {
            DomainName = domainName;
            Guid = guid;
        }

        public string DomainName { get; private set; }

        public Guid Guid { get; private set; }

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
            return Guid.GetHashCode();
        }

        public override string ToString()
        {
            return DomainName + "/" + Guid;
        }
    }
}
