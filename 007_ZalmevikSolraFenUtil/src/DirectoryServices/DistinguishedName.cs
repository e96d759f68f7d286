using System;
using System.DirectoryServices;

using Zalmevik.SolraFen.Util.AD;


namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    /// <summary>
    /// This class encapsulates what distinguished name means.  Thread safety: Value class (instances are never written to).
    /// </summary>
    public class DistinguishedName
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        private DistinguishedName()
        {
        }

        #region Member Functions
        #region Public Static Member Functions
        /// <summary>
        /// Creates object representing distingushed name.  When this is applied to parent object, it is the same distinguished name as distingushedName attribute.
        /// </summary>
        /// <param name="de">object to retrieve dn from</param>
        /// <returns>object representing distingushed name</returns>
        internal static DistinguishedName CreateInstance(DirectoryEntry de)
        {
            // Reads the distinguishedName attribute of the entry; a value that is not a string
            // throws InvalidCastException.
            DistinguishedName dn = new DistinguishedName();
            dn.m_dn = (string)DirectoryEntryEx.GetProperties(de, ATTRIBUTE_DN).Value;
            return dn;
        }


        /// <summary>
        /// Creates object representing distingushed name.  This is usually paired with GetParentDistinguishedName().
        /// </summary>
        /// <param name="dn">dn to instantiate object from</param>
        /// <returns>object representing distingushed name</returns>
        internal static DistinguishedName CreateInstance(string dn)
        {
            DistinguishedName name = new DistinguishedName();
            name.m_dn = dn;
            return name;
        }
        #endregion Public Static Member Functions


        #region Public Properties
        /// <summary>
        /// Gets canonical name.
        /// </summary>
        public CanonicalName CanonicalName
        {
            get
            {
                // Built on first read and then kept; m_dn never changes, so the kept value stays
                // valid.
                if (m_canonicalName == null)
                {
                    m_canonicalName = CanonicalName.CreateInstanceFromDN(m_dn);
                }

                return m_canonicalName;
            }
        }


        /// <summary>
        /// Gets parent distinguished name.
        /// </summary>
        public DistinguishedName ParentDN
        {
            get
            {
                if (m_parentDN == null)
                {
                    // Splits only at the first unescaped comma and keeps the rest. Example: "CN=a,OU=b,DC=c"
                    // gives "OU=b,DC=c". A value with no comma throws IndexOutOfRangeException.
                    string parentDN = SplitAtFirstComma(m_dn)[1];

                    m_parentDN = CreateInstance(parentDN);
                }

                return m_parentDN;
            }
        }
        #endregion Public Properties


        #region Overriden Functions
        public override string ToString()
        {
            return m_dn;
        }


        public override bool Equals(object obj)
        {
            DistinguishedName dn = obj as DistinguishedName;
            // Ordinal comparison, so "CN=a,DC=b" and "cn=a,dc=b" are not equal.
            return dn != null && m_dn.Equals(dn.m_dn);
        }


        public override int GetHashCode()
        {
            // Uses the same string as Equals, so equal names share a hash code.
            return m_dn.GetHashCode();
        }
        #endregion Overriden Functions


        private static string[] SplitAtFirstComma(string dn)
        {
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                {
                    i++;
                }
                else if (dn[i] == ',')
                {
                    return new string[] { dn.Substring(0, i), dn.Substring(i + 1) };
                }
            }

            return new string[] { dn };
        }
        #endregion Member Functions


        #region Member Variables
        private const string ATTRIBUTE_DN = "distinguishedName";
        // these actually are const, but set by constructor
        private string m_dn;
        private CanonicalName m_canonicalName;
        private DistinguishedName m_parentDN;
        #endregion Member Variables
    }
}
