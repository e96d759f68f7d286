/*
 * Wraps the set of UNIX profiles attached to a group, turning each found or enumerated profile
 * into a VbsGroupProfile that shares this wrapper's VbsCims session. Find takes its zone as object
 * for late-bound callers, unwraps a VbsZone and throws ArgumentException for null or any other
 * type. Find returns a single profile per zone.
 */
using System.Collections;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsGroupProfiles
    {
        private readonly VbsCims m_cims;
        private readonly IGroupUnixProfiles m_profiles;

        internal VbsGroupProfiles(VbsCims cims, IGroupUnixProfiles profiles)
        {
            m_cims = cims;
            m_profiles = profiles;
        }

        internal IGroupUnixProfiles Profile
        {
            get { return m_profiles; }
        }

        [System.Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public VbsGroupProfile Find(/*VbsZone */object zone)
        {
            var z = zone as VbsZone;
            if (z == null)
                throw new System.ArgumentException("Zone object is expected.", "zone");

            var profile = m_profiles.Find(z.Zone);
            // A null result from the collection is returned as null rather than wrapped.
            return profile != null ? new VbsGroupProfile(m_cims, profile) : null;
        }

        public int Count
        {
            get { return m_profiles.Count; }
        }

        public bool IsEmpty
        {
            get { return m_profiles.IsEmpty; }
        }

        public void Refresh()
        {
            m_profiles.Refresh();
        }

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(m_cims, m_profiles.GetEnumerator());
        }

        /// <summary>
        /// Each read of Current wraps the current item in a new VbsGroupProfile, and an item that
        /// is not an IGroupUnixProfile makes the cast throw.
        /// </summary>
        class Enumerator : IEnumerator
        {
            private readonly VbsCims m_cims;
            private readonly System.Collections.IEnumerator m_itr;

            public Enumerator(VbsCims cims, System.Collections.IEnumerator itr)
            {
                m_cims = cims;
                m_itr = itr;
            }

            public object Current
            {
                get
                {
                    return new VbsGroupProfile(m_cims, (IGroupUnixProfile)m_itr.Current);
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
