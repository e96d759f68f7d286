/*
 * Exposes an ICommands collection to COM clients as an enumerable whose items come out as
 * VbsCommand wrappers built with the shared VbsCims.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsCommands
    {
        private readonly VbsCims m_cims;
        private readonly ICommands m_cmds;

        internal VbsCommands(VbsCims cims, ICommands cmds)
        {
            m_cims = cims;
            m_cmds = cmds;
        }

        internal ICommands Pams { get { return m_cmds; } }

        /// <summary>
        /// The returned enumerator walks the wrapped collection's own enumerator, so order and
        /// Reset behave as ICommands defines them.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return new Enumerator(m_cims, m_cmds.GetEnumerator());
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

            public object Current
            {
                get
                {
                    // Each read of Current builds a new VbsCommand; an element that is not an
                    // ICommand throws InvalidCastException here.
                    return new VbsCommand(m_cims, (ICommand)m_itr.Current);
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
