using System;

using Zalmevik.SolraFen.Util.DirectoryServices;


namespace Zalmevik.SolraFen.Util.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// Represents an Active Directory domain naming context
    /// </summary>
    public class ADDomain : NamingContext
    {
        /// <summary>
        /// The constructor is private, so instances come only from CreateInstance.
        /// </summary>
        private ADDomain(DirectoryService ds, DirectoryObject rootObj)
            : base(ds, rootObj)
        {
        }

        internal static ADDomain CreateInstance(DirectoryService ds, DirectoryObject rootObj)
        {
            // Create an AD domain instance
            ADDomain domain = new ADDomain(ds, rootObj);

            return domain;
        }

        // Verify a crossRef object is a domain
        internal static bool IsDomain(DirectoryObject crossRefObj)
        {
            // The object is a domain if system flags has SYSTEM_FLAG_CR_NTDS_DOMAIN flag
            // Ref http://msdn.microsoft.com/en-us/library/cc223768(PROT.10).aspx crossRef class
            SchemaAttribute.AttributeType attributeType = SchemaAttribute.AttributeType.SystemFlags;
            // This is an unboxing cast: the property must hold a boxed Int32, and a missing or
            // differently typed value throws.
            Int32 systemFlags = (Int32)crossRefObj.Properties[attributeType];
            // Only bit 0x2 is tested. Example: systemFlags 3 gives true, 1 gives false.
            return (systemFlags & 0x00000002) != 0;
        }

        #region Properties

        /// <summary>
        /// Root container of domain
        /// </summary>
        public override DirectoryObject Root
        {
            get { return base.Root; }
        }

        #endregion

        //------------------ Public methods -----------------------------

        public override string ToString()
        {
            // e.g. 'sports.org'
            string domain = base.NCName;
            // Order matters. "DC=sports,DC=org" becomes "DC=sports.org" and then "sports.org";
            // stripping "DC=" first would leave "sports,org". Matching is case-sensitive, so "dc="
            // and RDNs other than DC= pass through unchanged.
            domain = domain.Replace(",DC=", ".").Replace("DC=",string.Empty);
            return domain;
        }

        #region System default values

        /// <summary>
        /// Values are numbered consecutively from 0, so Windows2003Mode is 3.
        /// </summary>
        public enum FunctionalityLevel
        {
            Windows2000MixedMode = 0,
            Windows2000NativeMode,
            Windows2003InterimMode,
            Windows2003Mode
        }

        #endregion
    }
}
