/*
 * Enumerates a collection of IPam entries for COM and foreach callers, wrapping each in a VbsPam
 * that shares this wrapper's VbsCims session. There is no lookup or count, so enumeration is the
 * only access path.
 */
namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsPams
    {
        private readonly VbsCims m_cims;
        private readonly IPams m_pams;

        internal VbsPams(VbsCims cims, IPams pams)
        {
            m_cims = cims;
            m_pams = pams;
        }

        internal IPams Pams
        {
            get { return m_pams; }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return new Enumerator(m_cims, m_pams.GetEnumerator());
        }

        /// <summary>
        /// Current builds a new VbsPam on every read. Items must implement IPam, or the cast throws
        /// InvalidCastException.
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
                    return new VbsPam(m_cims, (IPam)m_itr.Current);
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
