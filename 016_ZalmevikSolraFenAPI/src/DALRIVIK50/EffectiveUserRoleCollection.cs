/*
 * Decides which role assignments apply to a user by testing directory group membership through the
 * shared EffectiveCache. UserRoleWithAzCollectionBase checks whether a machine belongs to a
 * computer role's group. UserRoleWithAzInclTzCollection uses that check to yield the user's zone
 * assignments, followed by the assignments of each computer role the machine belongs to.
 * EffectiveUserRoleCollectionBase checks whether a user is in an assignment's group trustee, or is
 * its direct trustee by DN.
 */
using System;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Generic;
using System.Security.AccessControl;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;
using DALRIVIK = Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    internal abstract class UserRoleWithAzCollectionBase
    {
#region Private methods and readonly properties

        internal abstract Cims Cims { get; }

        internal abstract String MachineDn { get; }

        internal EffectiveCache Cache { get; private set; }

#endregion

        public UserRoleWithAzCollectionBase(EffectiveCache cache)
        {
            this.Cache = cache;
        }

        /// <summary>
        /// An empty MachineDn lets every computer role count. Otherwise the role needs a group with
        /// a non-empty DN, and the cache must report the machine DN as a member of it.
        /// </summary>
        internal bool IsMemberOf(DALRIVIK.IComputerRole az)
        {
            if (String.IsNullOrEmpty(MachineDn))
            {
                return true;
            }
            else
            {
                // The explicit cast throws if the role is some other IComputerRole implementation.
                var azGroup = this.Cache.GetAzGroup((ComputerRole)az);
                if (azGroup == null)
                {
                    return false;
                }
                if (String.IsNullOrEmpty(azGroup.Dn))
                {
                    return false;
                }
                return this.Cache.HasMember(azGroup.Dn, MachineDn, true);
            }
        }
    }

    internal class UserRoleWithAzInclTzCollection : UserRoleWithAzCollectionBase, IEnumerable
    {
        private Cims m_cims;
        private IHierarchicalZone m_hz;
        private String m_machineDn;
        private String m_userDn;

        public UserRoleWithAzInclTzCollection(
            IHierarchicalZone zone, String machineDn, String userDn, EffectiveCache cache) : base(cache)
        {
            m_hz = zone;
            m_cims = zone.Cims;
            m_machineDn = machineDn;
            m_userDn = userDn;
        }

        internal override Cims Cims { get { return m_cims; } }
        internal override String MachineDn { get { return m_machineDn; } }
        internal String UserDn { get { return m_userDn; } }

        #region IEnumerable

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        private class Enumerator : IEnumerator
        {
            private UserRoleWithAzInclTzCollection m_collection;
            private IEnumerator m_itrAz;
            private IEnumerator m_itrUserRole;
            private IRoleAssignment m_current;

            public Enumerator(UserRoleWithAzInclTzCollection collection)
            {
                m_collection = collection;
                // The user's assignments in the zone come first. Computer roles are fetched only
                // when a machine DN was given, so without one only the zone assignments are
                // yielded.
                var userAsgCollection = collection.Cache.GetUserAsgs(collection.m_hz, collection.UserDn);
                m_itrUserRole = userAsgCollection.GetEnumerator();
                if (!String.IsNullOrEmpty(collection.m_machineDn))
                {
                    var azCollection = collection.Cache.GetComputerRoles(collection.m_hz);
                    m_itrAz = azCollection.GetEnumerator();
                }
            }

            public object Current
            {
                get { return m_current; }
            }

            /// <summary>
            /// Drains the current assignment iterator, skipping assignments whose Role is null,
            /// then moves to the next computer role the machine belongs to. Because m_itrUserRole
            /// is reused, the next call continues the current role's list before advancing. For
            /// example, zone assignments A1 and A2 plus a member role R with R1 yield A1, A2, R1.
            /// </summary>
            public bool MoveNext()
            {
                bool hasCurrent = false;
                if (!hasCurrent && m_itrUserRole != null)
                {
                    while (!hasCurrent && m_itrUserRole.MoveNext())
                    {
                        m_current = ((IRoleAssignment)m_itrUserRole.Current);
                        hasCurrent = (m_current.Role != null);
                    }
                }
                if (!hasCurrent && m_itrAz != null)
                {
                    while (!hasCurrent && m_itrAz.MoveNext())
                    {
                        var az = (DALRIVIK.IComputerRole)m_itrAz.Current;
                        if (m_collection.IsMemberOf(az))
                        {
                            var userAsgCollection = m_collection.Cache.GetUserAsgs(az);
                            m_itrUserRole = userAsgCollection.GetEnumerator();
                            while (!hasCurrent && m_itrUserRole.MoveNext())
                            {
                                m_current = ((IRoleAssignment)m_itrUserRole.Current);
                                hasCurrent = (m_current.Role != null);
                            }
                        }
                    }
                }
                return hasCurrent;
            }

            /// <summary>
            /// Rebuilds both iterators from the cache; m_current keeps its last value until
            /// MoveNext runs again.
            /// </summary>
            public void Reset()
            {
                var userAsgCollection = m_collection.Cache.GetUserAsgs(m_collection.m_hz, m_collection.UserDn);
                m_itrUserRole = userAsgCollection.GetEnumerator();
                if (!String.IsNullOrEmpty(m_collection.m_machineDn))
                {
                    var azCollection = m_collection.Cache.GetComputerRoles(m_collection.m_hz);
                    m_itrAz = azCollection.GetEnumerator();
                }
            }
        }

        #endregion

    }

    // Base class for computing user role and group role
    internal abstract class EffectiveUserRoleCollectionBase
    {
        // Private methods and readonly properties

        internal abstract Cims Cims { get; }
        internal abstract String UserDn { get; }

        // Properties
        internal EffectiveCache Cache { get; private set; }

        public EffectiveUserRoleCollectionBase(EffectiveCache cache)
        {
            this.Cache = cache;
        }

        /// <summary>
        /// An empty UserDn matches every assignment. Otherwise the group trustee comes from an
        /// inherited assignment's source, or from the assignment itself. The assignment counts only
        /// when that trustee is a group with a non-empty DN that the cache reports the user as a
        /// member of.
        /// </summary>
        internal bool IsMemberOf(IRoleAssignment zag)
        {
            // An empty user filter matches every assignment.
            if (String.IsNullOrEmpty(UserDn))
            {
                return true;
            }

            EffectiveCache.Group azGroup = null;
            // Get the group trustee.
            if (zag is IInheritedRoleAsg)
            {
                RoleAssignmentBase asg = ((IInheritedRoleAsg)zag).Source as RoleAssignmentBase;
                if (asg != null) 
                {
                    azGroup = asg.InternalGetTrustee() as EffectiveCache.Group;
                }
            }
            else if (zag is RoleAssignmentBase)
            {
                azGroup = ((RoleAssignmentBase)zag).InternalGetTrustee() as EffectiveCache.Group;
            }

            if (azGroup == null || String.IsNullOrEmpty(azGroup.Dn))
            {
                return false;
            }
            return this.Cache.HasMember(azGroup.Dn, this.UserDn, false);
        }

        /// <summary>
        /// Direct trustee match: the assignment's trustee DN equals UserDn under a culture-aware,
        /// case-insensitive comparison.
        /// </summary>
        internal bool IsAssignedRole(IRoleAssignment asg)
        {
            return String.Compare(asg.TrusteeDn, UserDn, StringComparison.CurrentCultureIgnoreCase) == 0;
        }
    }
}
