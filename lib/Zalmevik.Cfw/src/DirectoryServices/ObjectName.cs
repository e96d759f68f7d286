namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Names of directory objects in their forms.
    /// </summary>
    public static class ObjectName
    {
        /// <summary>
        /// A distinguished name and its canonical form.
        /// </summary>
        public class _DN
        {
            private readonly DistinguishedName m_dn;

            private _DN(DistinguishedName dn)
            {
                m_dn = dn;
            }

            public static _DN Get(string dn)
            {
                return new _DN(DistinguishedName.Get(dn));
            }

            public string CanonicalName
            {
                get { return m_dn.CanonicalName; }
            }
        }
    }
}
