/*
 * Presents a collection of computer roles by holding an IComputerRoles and converting each element
 * to a VbsComputerRole as it is read. The nested enumerator forwards MoveNext and Reset to the
 * underlying iterator and does the conversion in Current, passing the shared VbsCims into every
 * wrapper.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.API;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Represents a collection of computer roles. Surrogate for IComputerRoles.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class VbsComputerRoles
    {
        private readonly VbsCims m_cims;
        private readonly IComputerRoles m_computerRoles;

        internal VbsComputerRoles(VbsCims cims, IComputerRoles computerRoles)
        {
            m_cims = cims;
            m_computerRoles = computerRoles;
        }

        internal IComputerRoles ComputerRoles
        {
            get { return m_computerRoles; }
        }

        /// <summary>
        /// IComputerRoles.GetEnumerator
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // The class exposes GetEnumerator without implementing IEnumerable; C# foreach still
            // works through that method pattern.
            return new Enumerator(m_cims, m_computerRoles.GetEnumerator());
        }

        /// <summary>
        /// IComputerRoles.IsEmpty
        /// </summary>
        public bool IsEmpty
        {
            get { return m_computerRoles.IsEmpty; }
        }

        class Enumerator : System.Collections.IEnumerator
        {
            private readonly VbsCims m_cims;
            private readonly IEnumerator m_itr;

            public Enumerator(VbsCims cims, IEnumerator itr)
            {
                m_cims = cims;
                m_itr = itr;
            }

            public System.Object Current
            {
                // Each read of Current builds a new wrapper. The cast throws InvalidCastException
                // if the underlying element is not an IComputerRole.
                get { return new VbsComputerRole(m_cims, (IComputerRole)m_itr.Current); }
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
