/*
 * Exposes one license entry to COM callers as read-only properties: its type, licensed and used
 * counts, evaluation flag and keys. Keys is wrapped in a new VbsKeys on every read, or returned as
 * null when the license has no key list.
 */
using System;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsLicense
    {
        private readonly ILicense m_lic;

        internal VbsLicense(ILicense license)
        {
            m_lic = license;
        }

        internal ILicense License
        {
            get { return m_lic; }
        }

        public LicenseType Type
        {
            get { return m_lic.Type; }
        }

        public int Count
        {
            get { return m_lic.Count; }
        }

        public int UsedCount
        {
            get { return m_lic.UsedCount; }
        }

        public VbsKeys Keys
        {
            get
            {
                var keys = m_lic.Keys;
                return keys != null ? new VbsKeys(keys) : null;
            }
        }

        public bool IsEval
        {
            get { return m_lic.IsEval; }
        }
    }
}
