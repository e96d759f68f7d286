using System;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// A directory object class by its LDAP name (ToString gives the name); two ClassTypes are
    /// equal when their names are.
    /// </summary>
    public sealed class ClassType : IEquatable<ClassType>
    {
        public static readonly ClassType AzRole = new ClassType("msDS-AzRole");

        public static readonly ClassType User = new ClassType("user");

        public static readonly ClassType Group = new ClassType("group");

        public static readonly ClassType Computer = new ClassType("computer");

        public static readonly ClassType AzAdminManager = new ClassType("msDS-AzAdminManager");

        public static readonly ClassType Scp = new ClassType("serviceConnectionPoint");

        private readonly string m_ldapName;

        public ClassType(string ldapName)
        {
            // The constructor is public, and DirectoryObject.ClassType creates a new instance on
            // every read. Compare with == or Equals, never by reference.
            m_ldapName = ldapName;
        }

        public bool Equals(ClassType other)
        {
            // LDAP class names compare without regard to case.
            return !ReferenceEquals(other, null) && string.Equals(m_ldapName, other.m_ldapName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ClassType);
        }

        public override int GetHashCode()
        {
            // The name is lowercased so that names differing only in case hash the same, matching
            // Equals.
            return m_ldapName.ToLowerInvariant().GetHashCode();
        }

        public static bool operator ==(ClassType a, ClassType b)
        {
            // ReferenceEquals is used so the null check does not call this operator again and
            // recurse.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ClassType a, ClassType b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return m_ldapName;
        }
    }
}
