using System;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// A directory attribute by its LDAP name (ToString gives the name).
    /// </summary>
    public sealed class AttributeType
    {
        public static readonly AttributeType CommonName = new AttributeType("cn");

        public static readonly AttributeType Description = new AttributeType("description");

        public static readonly AttributeType DisplayName = new AttributeType("displayName");

        public static readonly AttributeType DistinguishedName = new AttributeType("distinguishedName");

        public static readonly AttributeType DnsHostName = new AttributeType("dNSHostName");

        public static readonly AttributeType Keywords = new AttributeType("keywords");

        public static readonly AttributeType MSDSApplicationData = new AttributeType("msDS-AzApplicationData");

        public static readonly AttributeType MSDSAzScopeName = new AttributeType("msDS-AzScopeName");

        public static readonly AttributeType MSDSMembersForAzRole = new AttributeType("msDS-MembersForAzRole");

        public static readonly AttributeType MSDSOperationsForAzTask = new AttributeType("msDS-OperationsForAzTask");

        public static readonly AttributeType MSDSTasksForAzRole = new AttributeType("msDS-TasksForAzRole");

        public static readonly AttributeType ObjectClass = new AttributeType("objectClass");

        public static readonly AttributeType ObjectSid = new AttributeType("objectSid");

        public static readonly AttributeType TokenGroups = new AttributeType("tokenGroups");

        public static readonly AttributeType TokenGroupsNoGcAcceptable = new AttributeType("tokenGroupsNoGCAcceptable");

        private readonly string m_ldapName;

        private AttributeType(string ldapName)
        {
            m_ldapName = ldapName;
        }

        public override string ToString()
        {
            return m_ldapName;
        }
    }
}
