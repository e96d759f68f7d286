/*
 * Lets script callers loop over a windows application collection while handing them wrapper
 * objects instead of the underlying items. GetEnumerator wraps the collection's own enumerator in
 * the private Enumerator, which passes MoveNext and Reset straight through and builds a
 * VbsWindowsApplication only when Current is read. The VbsCims given at construction travels to
 * every wrapper produced.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// VBScript wrapper object for <see cref="Zalmevik.SolraFen.API.Dz.WindowsApplication.WindowsApplications"/>.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsWindowsApplications
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VbsWindowsApplications"/> class.
        /// </summary>
        internal VbsWindowsApplications(VbsCims cims, IWindowsApplications windowsApplications)
        {
            m_cims = cims;
            m_windowsApplications = windowsApplications;
        }

        internal IWindowsApplications WindowsApplications { get { return m_windowsApplications; } }
        private readonly VbsCims m_cims;
        private readonly IWindowsApplications m_windowsApplications;

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>The enumerator of this collection.</returns>
        public IEnumerator GetEnumerator()
        {
            // Each call starts a separate pass over the underlying collection, so nested or
            // repeated loops do not share position.
            return new Enumerator(m_cims, m_windowsApplications.GetEnumerator());
        }

        private class Enumerator : IEnumerator
        {
            private readonly VbsCims m_cims;
            private readonly IEnumerator m_itr;

            public Enumerator(VbsCims cims, IEnumerator itr)
            {
                m_cims = cims;
                m_itr = itr;
            }

            /// <summary>
            /// A new wrapper is built on every read, so reading Current twice for one item yields
            /// two distinct objects; an item that is not an IWindowsApplication makes the cast
            /// throw InvalidCastException.
            /// </summary>
            public object Current { get { return new VbsWindowsApplication(m_cims, (IWindowsApplication)m_itr.Current); } }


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
