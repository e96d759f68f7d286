namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// A directory attribute by its LDAP name; multi-valued ones always read as arrays.
    /// </summary>
    public sealed class AttributeType
    {
        /// <summary>
        /// The constructor is private, so these fields are the only instances. AttributeType does
        /// not override Equals, so comparisons are by reference.
        /// </summary>
        public static readonly AttributeType CanonicalName = new AttributeType("canonicalName", false);
        public static readonly AttributeType CommonName = new AttributeType("cn", false);
        public static readonly AttributeType Description = new AttributeType("description", true);
        public static readonly AttributeType DisplayName = new AttributeType("displayName", false);
        /// <summary>
        /// ADDomain.UsingDirectoryObject and DirectoryObject.Find always load distinguishedName and
        /// objectClass, so DN and ClassType can be read from every object they return.
        /// </summary>
        public static readonly AttributeType DistinguishedName = new AttributeType("distinguishedName", false);
        public static readonly AttributeType DnsHostName = new AttributeType("dNSHostName", false);
        public static readonly AttributeType Keywords = new AttributeType("keywords", true);
        public static readonly AttributeType MSDSApplicationData = new AttributeType("msDS-AzApplicationData", true);
        public static readonly AttributeType MSDSAzScopeName = new AttributeType("msDS-AzScopeName", false);
        public static readonly AttributeType MSDSMembersForAzRole = new AttributeType("msDS-MembersForAzRole", true);
        public static readonly AttributeType MSDSOperationsForAzTask = new AttributeType("msDS-OperationsForAzTask", true);
        public static readonly AttributeType MSDSTasksForAzRole = new AttributeType("msDS-TasksForAzRole", true);
        public static readonly AttributeType ObjectCategory = new AttributeType("objectCategory", false);
        public static readonly AttributeType ObjectClass = new AttributeType("objectClass", true);
        /// <summary>
        /// DirectoryObject.ObjectGuid reads this value either as bytes or as text.
        /// </summary>
        public static readonly AttributeType ObjectGuid = new AttributeType("objectGUID", false);
        /// <summary>
        /// The directory returns this as bytes. ADDomain.GetObjectInfo converts it to text.
        /// </summary>
        public static readonly AttributeType ObjectSid = new AttributeType("objectSid", false);
        public static readonly AttributeType SamAccountName = new AttributeType("sAMAccountName", false);
        public static readonly AttributeType ServiceBindingInformation = new AttributeType("serviceBindingInformation", true);
        public static readonly AttributeType TokenGroups = new AttributeType("tokenGroups", true);
        public static readonly AttributeType TokenGroupsNoGcAcceptable = new AttributeType("tokenGroupsNoGCAcceptable", true);
        public static readonly AttributeType UserPrincipalName = new AttributeType("userPrincipalName", false);

        /// <summary>
        /// PropertyValues also looks names up lowercased, because search results key their
        /// properties that way.
        /// </summary>
        private AttributeType(string attributeName, bool isMultiValued)
        {
            AttributeName = attributeName;
            IsMultiValued = isMultiValued;
        }

        public string AttributeName { get; private set; }

        public bool IsMultiValued { get; private set; }

        public override string ToString()
        {
            return AttributeName;
        }
    }
}
