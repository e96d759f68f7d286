/*
 * Wraps a collection of license sets for COM callers, exposing each set as a VbsLicenses. Licensed
 * and used counts per LicenseType, and the machine-license and evaluation flags, are read from the
 * collection as a whole. Get and enumeration reach the individual sets.
 */
using System.Collections;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsLicensesCollection
    {
        private readonly ILicensesCollection m_licenses;

        internal VbsLicensesCollection(ILicensesCollection licenses)
        {
            m_licenses = licenses;
        }

        internal ILicensesCollection LicensesCollection
        {
            get { return m_licenses; }
        }

        public int GetLicensedCount(LicenseType type)
        {
            // Forwarded to the wrapped collection, which computes the count for the given type.
            return m_licenses.GetLicensedCount(type);
        }

        public int GetUsedCount(LicenseType type)
        {
            return m_licenses.GetUsedCount(type);
        }

        public bool HasMachineLicense
        {
            get { return m_licenses.HasMachineLicense; }
        }

        public bool HasEvaluation
        {
            get { return m_licenses.HasEvaluation; }
        }

        public int Count
        {
            get { return m_licenses.Count; }
        }

        public VbsLicenses Get(int index)
        {
            var licenses = m_licenses[index];
            // Indexed by position. A null entry is returned as null, and out-of-range handling is
            // left to the collection.
            return licenses != null ? new VbsLicenses(licenses) : null;
        }

        public IEnumerator GetEnumerator()
        {
            return new  VbsLicensesCollectionEtr(m_licenses.GetEnumerator());
        }

        /// <summary>
        /// Each read of Current builds a new VbsLicenses around the current item, cast to
        /// ILicenses.
        /// </summary>
        class VbsLicensesCollectionEtr : IEnumerator
        {
            private IEnumerator m_itr;

            public VbsLicensesCollectionEtr(IEnumerator itr)
            {
                m_itr = itr;
            }

            public object Current
            {
                get
                {
                    return new VbsLicenses((ILicenses)m_itr.Current);
                }
            }

            public bool MoveNext()
            {
                return m_itr.MoveNext();
            }

            public void Reset()
            {
                m_itr.Reset();
            }
        }
    }
}
