/*
 * Presents a collection of group import records to COM callers, wrapping each record in a
 * VbsGroupInfo as it is found or enumerated. The VbsCims session is handed to every wrapper so
 * each record can later open directory entries in UpdateStatus.
 */
using System.Collections;
using Zalmevik.SolraFen.API.Import;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsGroupInfos
    {
        private Import.IGroupInfos m_infos;
        private readonly VbsCims m_cims;

        internal VbsGroupInfos(Import.IGroupInfos infos, VbsCims cims)
        {
            m_infos = infos;
            m_cims = cims;
        }

        internal Import.IGroupInfos GroupInfos
        {
            get { return m_infos; }
        }

        public bool IsEmpty
        {
            get { return m_infos.IsEmpty; }
        }

        public int Count
        {
            get { return m_infos.Count; }
        }

        public VbsGroupInfo Find(string id)
        {
            var info = m_infos.Find(id);
            // A null result from the collection is returned as null rather than wrapped.
            return info != null ? new VbsGroupInfo(info, m_cims) : null;
        }

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(m_infos.GetEnumerator(), m_cims);
        }

        /// <summary>
        /// Adapts the underlying enumerator. A new VbsGroupInfo is built on each read of Current,
        /// so two reads return distinct objects over the same record, and an item that does not
        /// implement IGroupInfo makes the cast throw.
        /// </summary>
        class Enumerator : IEnumerator
        {
            private System.Collections.IEnumerator m_itr;
            private readonly VbsCims m_cims;

            public Enumerator(System.Collections.IEnumerator itr, VbsCims cims)
            {
                m_itr = itr;
                m_cims = cims;
            }

            public object Current
            {
                get
                {
                    return new VbsGroupInfo((Import.IGroupInfo)m_itr.Current, m_cims);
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
