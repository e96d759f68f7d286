using System;
using System.DirectoryServices;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// An account name in the form DOMAIN\user (or a plain name for a local account).
    /// </summary>
    [Serializable]
    public class SamName : Serializable, IEquatable<SamName>
    {
        public SamName()
        {
        }

        public SamName(string name)
        {
            if (name == null) throw new ArgumentNullException("name");
            var index = name.IndexOf('\\');
            Domain = index < 0 ? string.Empty : name.Substring(0, index);
            Name = index < 0 ? name : name.Substring(index + 1);
        }

        public SamName(string domain, string name)
        {
            Domain = domain ?? string.Empty;
            Name = name;
        }

        public string Domain { get; private set; }

        public string Name { get; private set; }

        public bool Equals(SamName other)
        {
            return other != null && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SamName);
        }

        public override int GetHashCode()
        {
            return ToString().ToUpperInvariant().GetHashCode();
        }

        /// <summary>
        /// The userPrincipalName the directory holds for the account with the SID; empty when it
        /// has none.
        /// </summary>
        public string ToUpn(SecurityIdentifier sid)
        {
            using (DirectoryEntry entry = new DirectoryEntry("LDAP://<SID=" + sid.Value + ">"))
            {
                entry.RefreshCache(new[] { "userPrincipalName" });
                return entry.Properties["userPrincipalName"].Value as string ?? string.Empty;
            }
        }

        /// <summary>
        /// The implicit UPN of the account: its name at the DNS name of the domain that holds it.
        /// </summary>
        public string ToImplicitUpn(SecurityIdentifier sid)
        {
            using (DirectoryEntry entry = new DirectoryEntry("LDAP://<SID=" + sid.Value + ">"))
            {
                entry.RefreshCache(new[] { "distinguishedName" });
                return Name + "@" + DistinguishedName.Get((string)entry.Properties["distinguishedName"].Value).DomainName;
            }
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Domain) ? Name : Domain + "\\" + Name;
        }
    }
}
