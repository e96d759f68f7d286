using System;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// A directory object's GUID with the domain it lives in, written "domain/guid" (the domain
    /// may be absent: "guid").
    /// </summary>
    [Serializable]
    public class AdGuid
    {
        public AdGuid(string text)
        {
            int slash = text.LastIndexOf('/');
            DomainName = slash < 0 ? null : text.Substring(0, slash);
            Guid = new Guid(text.Substring(slash + 1));
        }

        public string DomainName { get; private set; }

        public Guid Guid { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DomainName) ? Guid.ToString() : DomainName + "/" + Guid;
        }
    }
}
