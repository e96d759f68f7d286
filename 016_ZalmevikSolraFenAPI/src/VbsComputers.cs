/*
 * Presents a collection of computers by holding an IComputers and converting each element to a
 * VbsComputer as it is read. The nested enumerator forwards MoveNext and Reset to the underlying
 * iterator, and Current does the conversion, passing the shared VbsCims into each wrapper.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.API;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Represents a collection of computers. Surrogate for IComputers.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class VbsComputers
    {
        private readonly VbsCims m_cims;
        private readonly IComputers m_computers;

        internal VbsComputers(VbsCims cims, IComputers computers)
        {
            m_cims = cims;
            m_computers = computers;
        }

        internal IComputers Computers
        {
            get { return m_computers; }
        }

        /// <summary>
        /// IComputers.GetEnumerator
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // Exposed without implementing IEnumerable; C# foreach still works through this method
            // pattern.
            return new Enumerator(m_cims, m_computers.GetEnumerator());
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
                // Uses the two-argument VbsComputer constructor, so each element's zone-specific
                // view comes from a cast and is null when the element lacks it. A new wrapper is
                // built per read.
                get { return new VbsComputer(m_cims, (IComputer)m_itr.Current); }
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

        // Properties

        /// <summary>
        /// IComputers.IsEmpty
        /// </summary>
        public bool IsEmpty
        {
            get { return m_computers.IsEmpty; }
        }
    }
}
