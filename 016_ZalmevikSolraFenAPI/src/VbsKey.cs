/*
 * Exposes one license key to COM callers as read-only properties: license type, expiry date,
 * count, validity, evaluation flag and serial number. Each read is forwarded to the wrapped IKey,
 * and nothing can be changed through this wrapper.
 */
using System;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsKey
    {
        private readonly IKey m_key;

        internal VbsKey(IKey key)
        {
            m_key = key;
        }

        /// <summary>
        /// Lets other wrappers reach the wrapped key.
        /// </summary>
        internal IKey Key
        {
            get { return m_key; }
        }

        public LicenseType Type
        {
            get { return m_key.Type; }
        }

        public DateTime ExpiryDate
        {
            get { return m_key.ExpiryDate; }
        }

        public int Count
        {
            get { return m_key.Count; }
        }

        public bool IsValid
        {
            get { return m_key.IsValid; }
        }

        public bool IsEval
        {
            get { return m_key.IsEval; }
        }

        public int SerialNumber
        {
            get { return m_key.SerialNumber; }
        }
    }
}
