/*
 * Enumerates a collection of network access entries for COM and foreach callers, wrapping each in
 * a VbsNetworkAccess that carries the shared VbsCims session. It offers no lookup or count, so
 * enumeration is the only way to reach the items.
 */
namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsNetworkAccesses
    {
        private readonly VbsCims m_cims;
        private readonly INetworkAccesses m_networkAccesses;

        internal VbsNetworkAccesses(VbsCims cims, INetworkAccesses networkAccesses)
        {
            m_cims = cims;
            m_networkAccesses = networkAccesses;
        }

        internal INetworkAccesses NetworkAccesses
        {
            get { return m_networkAccesses; }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return new Enumerator(m_cims, m_networkAccesses.GetEnumerator());
        }

        /// <summary>
        /// Each read of Current builds a new wrapper, so two reads give distinct objects for one
        /// entry. Items must implement INetworkAccess or the cast throws.
        /// </summary>
        class Enumerator : System.Collections.IEnumerator
        {
            private readonly VbsCims m_cims;
            private System.Collections.IEnumerator m_itr;

            public Enumerator(VbsCims cims, System.Collections.IEnumerator itr)
            {
                m_cims = cims;
                m_itr = itr;
            }

            public object Current
            {
                get
                {
                    return new VbsNetworkAccess(m_cims, (INetworkAccess)m_itr.Current);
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
