/*
 * Lets script callers loop over a windows desktop collection while receiving VbsWindowsDesktop
 * wrappers instead of the raw items. The private Enumerator forwards MoveNext and Reset to the
 * collection's own enumerator and wraps the current item only when Current is read. Every wrapper
 * carries the VbsCims passed to this object's constructor.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// VBScript wrapper object for <see cref="Zalmevik.SolraFen.API.Dz.WindowsDesktops"/>.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsWindowsDesktops
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VbsWindowsDesktops"/> class.
        /// </summary>
        internal VbsWindowsDesktops(VbsCims cims, IWindowsDesktops windowsDesktops)
        {
            m_cims = cims;
            m_windowsDesktops = windowsDesktops;
        }

        internal IWindowsDesktops WindowsDesktops{ get { return m_windowsDesktops; } }
        private readonly VbsCims m_cims;
        private readonly IWindowsDesktops m_windowsDesktops;

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>The enumerator of this collection.</returns>
        public IEnumerator GetEnumerator()
        {
            // A fresh underlying enumerator is requested per call, so each loop begins at the
            // start independently.
            return new Enumerator(m_cims, m_windowsDesktops.GetEnumerator());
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
            /// Wrapping happens lazily on each read, so two reads give two distinct wrappers over
            /// the same desktop; a non-IWindowsDesktop item makes the cast throw
            /// InvalidCastException.
            /// </summary>
            public object Current { get { return new VbsWindowsDesktop(m_cims, (IWindowsDesktop)m_itr.Current); } }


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
