/*
 * Two fixed-size IUserUnixProfiles implementations: one that is always empty, and one that holds
 * exactly one SfuUserUnixProfile supplied at construction. In both, Find returns null for any zone
 * and Refresh does nothing, so callers can reach data only by enumerating. The single-profile
 * collection's enumerator reads the profile from its parent on every Current access, so it yields
 * the same reference passed to the constructor, even if that is null.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// Count is 0, IsEmpty is true, and its enumerator never yields an item.
    /// </summary>
    class EmptyUserProfileCollection: IUserUnixProfiles
    {
        #region IUserUnixProfiles Members

        [
            // Tell FxCop to ignore inconsistent return value warning, because this is just an interface method,
            // we don't want it return any value
            SuppressMessage("Microsoft.Contracts", "CC1055:ReturnValueNotConsistent"),
            SuppressMessage("Microsoft.Contracts", "CC1055:ReturnValueNotConsistent")
        ]
        public IUserUnixProfile Find(IZone zone)
        {
            return null;
        }

        #endregion

        #region IProperties Members
        public int Count
        {
            get { return 0; }
        }

        public bool IsEmpty
        {
            get { return true; }
        }

        public void Refresh()
        {
        }
        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            // Each call creates a new enumerator, which holds no state, so MoveNext returns false
            // from the first call on.
            return new Enumerator();
        }

        #endregion


        #region internal class Enumerator
        private class Enumerator :
                            System.Collections.IEnumerator
        {
            #region public methods
            public object Current
            {
                get { return null; }
            }


            public bool MoveNext()
            {
                return false;
            }


            public void Reset()
            {
            }
            #endregion
        } // private class Enumerator
        #endregion

    } // internal class EmptyUserProfileCollection

    class SfuUserProfileCollection : IUserUnixProfiles
    {
        /// <summary>
        /// Set once by the constructor and never replaced; it may be null, because the constructor
        /// does not check it.
        /// </summary>
        private SfuUserUnixProfile m_profile;

        public SfuUserProfileCollection(SfuUserUnixProfile profile)
        {
            m_profile = profile;
        }
        #region IUserUnixProfiles Members

        [
            // Tell FxCop to ignore inconsistent return value warning, because it's just not used.
            SuppressMessage("Microsoft.Contracts", "CC1055:ReturnValueNotConsistent")
        ]
        public IUserUnixProfile Find(IZone zone)
        {
            // Find ignores m_profile and returns null for every zone, so the profile can be
            // reached only by enumerating.
            return null;
        }

        #endregion

        #region IProperties Members
        public int Count
        {
            // Count stays 1 and IsEmpty stays false even when m_profile is null.
            get { return 1; }
        }

        public bool IsEmpty
        {
            get { return false; }
        }

        public void Refresh()
        {
        }
        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            // Each call gets its own enumerator with its own m_done flag, so separate enumerations
            // don't affect each other.
            return new Enumerator( this);
        }
        #endregion

        #region internal class Enumerator
        private class Enumerator :
                            System.Collections.IEnumerator
        {
            #region Internal constructors / destructors

            public Enumerator( SfuUserProfileCollection collection)
            {
                m_parent = collection;
                m_done = false;
            }
            #endregion

            #region public methods
            public object Current
            {
                get
                {
                    // Current does not check m_done, so it returns the profile even before the
                    // first MoveNext or after the last.
                    return m_parent.m_profile;
                }
            }


            public bool MoveNext()
            {
                // Example: the first MoveNext sets m_done and returns true, and every later call
                // returns false until Reset clears m_done, after which the profile is yielded
                // again.
                if( !m_done )
                {
                    m_done = true;
                    return true;
                }
                return false;
            }


            public void Reset()
            {
                m_done = false;
            }
            #endregion

            #region Fields
            private SfuUserProfileCollection m_parent;
            private bool m_done;
            #endregion
        } // private class Enumerator
        #endregion
    }
}
