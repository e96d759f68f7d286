/*
 * Wraps one set of licenses for COM callers. License keys are added and removed by string, a
 * license is looked up by LicenseType, and Refresh and Commit are forwarded unchanged. IsReadable
 * and IsWritable report access to the set, and enumeration yields a VbsLicense for each entry.
 */
using System.Collections;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsLicenses
    {
        private readonly ILicenses m_licenses;

        internal VbsLicenses(ILicenses licenses)
        {
            m_licenses = licenses;
        }

        internal ILicenses Licenses
        {
            get { return m_licenses; }
        }

        public VbsKey AddLicenseKey(string key)
        {
          // The key returned by the set is wrapped in a VbsKey, or null is returned when none
          // comes back.
          var y = m_licenses.AddLicenseKey(key);
            return y != null ? new VbsKey(y) : null;
        }

        public void RemoveLicenseKey(string key)
        {
            m_licenses.RemoveLicenseKey(key);
        }

        public VbsLicense GetLicense(LicenseType type)
        {
            // Looks the license up through the set's indexer keyed by LicenseType, and a null
            // result stays null.
            var l = m_licenses[type];
            return l != null ? new VbsLicense(l) : null;
        }

        public int Count
        {
            get { return m_licenses.Count; }
        }

        public bool IsReadable
        {
            get { return m_licenses.IsReadable; }
        }

        public bool IsWritable
        {
            get { return m_licenses.IsWritable; }
        }

        public void Refresh()
        {
            m_licenses.Refresh();
        }

        public void Commit()
        {
            m_licenses.Commit();
        }

        public IEnumerator GetEnumerator()
        {
            return new VbsLicensesEnumerator(m_licenses.GetEnumerator());
        }

        public bool HasEvaluation
        {
            get { return m_licenses.HasEvaluation; }
        }
        
        public bool HasMachineLicense
        {
            get { return m_licenses.HasMachineLicense; }
        }

        public string ID
        {
            get { return m_licenses.ID; }
        }

        /// <summary>
        /// Each read of Current wraps the current item, cast to ILicense, in a new VbsLicense.
        /// </summary>
        class VbsLicensesEnumerator : IEnumerator
        {
            private IEnumerator m_itr;

            public VbsLicensesEnumerator(IEnumerator itr)
            {
                m_itr = itr;
            }

            public object Current
            {
                get
                {
                    return new VbsLicense((ILicense)m_itr.Current);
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
