/*
 * Wraps a key list for COM callers, forwarding add, remove, indexed lookup and count, and wrapping
 * each key that comes back in a VbsKey. Add and Remove take the key as a string. Add and Get
 * return null when the list gives back no key.
 */
using System.Collections;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsKeys
    {
        private readonly IKeys m_keys;

        internal VbsKeys(IKeys keys)
        {
            m_keys = keys;
        }

        internal IKeys Keys
        {
            get { return m_keys; }
        }

        public VbsKey Add(string key)
        {
            var vbsKey =  m_keys.Add(key);
            return vbsKey != null ? new VbsKey(vbsKey) : null;
        }

        public void Remove(string key)
        {
            m_keys.Remove(key);
        }

        public VbsKey Get(int index)
        {
            // Index handling, including out-of-range values, is left to the list's indexer.
            var key = m_keys[index];
            return key != null ? new VbsKey(key) : null;
        }

        public int Count
        {
            get { return m_keys.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return new VbsKeysEnumerator(m_keys.GetEnumerator());
        }

        /// <summary>
        /// Each read of Current builds a new VbsKey around the current item, which must be an IKey
        /// for the cast to succeed.
        /// </summary>
        class VbsKeysEnumerator : IEnumerator
        {
            private IEnumerator m_itr;

            public VbsKeysEnumerator(IEnumerator itr)
            {
                m_itr = itr;
            }

            public object Current
            {
                get
                {
                    return new VbsKey((IKey)m_itr.Current);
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
