using System;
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

        /// <summary>
        /// The account name without its domain.
        /// </summary>
        public string User
        {
            get { return Name; }
        }

        /// <summary>
        /// The user principal name of the account (its SID given for the lookup), or the implicit
        /// name@domain when the directory has none.
        /// </summary>
        public string ToUpn(SecurityIdentifier sid)
        {
            return NameFormats.TranslateName(ToString(), NameFormats.ExtendedNameFormat.NT4, NameFormats.ExtendedNameFormat.UserPrincipal) ?? ToImplicitUpn(sid);
        }

        /// <summary>
        /// name@domain.
        /// </summary>
        public string ToImplicitUpn(SecurityIdentifier sid)
        {
            return string.IsNullOrEmpty(Domain) ? Name : Name + "@" + Domain;
        }

        /// <summary>
        /// DOMAIN\name as the SID resolves, or this name in UPN form when it does not.
        /// </summary>
        public string ToUpnSam(SecurityIdentifier sid)
        {
            var name = NameFormats.GetAccountName(sid);
            return string.IsNullOrEmpty(name) ? ToImplicitUpn(sid) : name;
        }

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

        public override string ToString()
        {
            return string.IsNullOrEmpty(Domain) ? Name : Domain + "\\" + Name;
        }
    }
}
