using System;
using System.Collections;
using System.Collections.Generic;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.Cfw.Core;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{

    /* Note: these objects assume that you can use one zone cache for all calls
     * that they will make. If you create a collection of roles based on one
     * cache and then destroy the cache and create a subsidiary collection based
     * on that collection, there may well be problems.
     */

    #region RoleAssignmentCollections
    internal class EffectiveHzUserRolesCollection : EffectiveUserRoleCollectionBase, IRoleAssignments
    {

        private readonly Cims m_cims;
        private readonly IHierarchicalZone m_hz;
        private readonly string m_userDn;
        private bool? m_isEmpty;

        internal EffectiveHzUserRolesCollection(IHierarchicalZone zone, string userDn, EffectiveCache cache)
            : base(cache)
        {
            m_cims = zone.Cims;
            m_hz = zone;
            m_userDn = userDn;
        }


        #region internal
        internal override Cims Cims
        {
            get { return m_cims; }
        }

        internal override string UserDn
        {
            get { return m_userDn;  }
        }

        #endregion

        #region enumeration
        /// <summary>
        /// Each call returns a new, independent enumerator that starts again from the assignments
        /// to everyone.
        /// </summary>
        public IEnumerator<IRoleAssignment> GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        /// A state machine that yields one assignment per MoveNext call and resumes where the
        /// previous call stopped. The stages run in order: assignments to everyone, group
        /// assignments, then direct assignments zone by zone up to the root.
        /// </summary>
        private class Enumerator : IEnumerator< IRoleAssignment >
        {
            private enum State
            {
                AsgToAll = 0,
                Zag,
                UserRole,
                Zone,
                Stop
            }

            private EffectiveHzUserRolesCollection m_collection;
            private IEnumerator m_itrZag;
            private IEnumerator m_itrUserRoles;
            private IEnumerator m_itrAsgtoAll;
            private IRoleAssignment m_current;
            private IHierarchicalZone m_currentZone;
            private State m_state;

            /// <summary>
            /// The assignments to everyone are produced lazily, so no zones are walked until the
            /// first MoveNext call.
            /// </summary>
            public Enumerator(EffectiveHzUserRolesCollection collection)
            {
                m_collection = collection;
                m_itrAsgtoAll = collection.GetAssignmentsToAll().GetEnumerator();
                EffectiveHzZagCollection zag = EffectiveHzZagCollection.CreateInstance( m_collection.m_hz, m_collection.Cache );
                m_itrZag = zag.GetEnumerator();
                m_currentZone = collection.m_hz;
                m_state = State.AsgToAll;
            } // Enumerator

            public Zalmevik.SolraFen.API.IRoleAssignment Current
            {
                get
                {
                    return m_current;
                }
            }


            /// <summary>
            /// Returns true once for each matching assignment. After it returns false, m_state is
            /// Stop or m_currentZone is null, so later calls also return false.
            /// </summary>
            public bool MoveNext()
            {
                bool ret = false;

                if ( m_state == State.AsgToAll )
                {
                    while( !ret && m_itrAsgtoAll.MoveNext () )
                    {
                        Zalmevik.SolraFen.API.Dz.HzRoleAssignment role =
                            (Zalmevik.SolraFen.API.Dz.HzRoleAssignment)m_itrAsgtoAll.Current;

                        // Assignments with no role are skipped in every stage.
                        if( role.Role != null )
                        {
                            // Assignments to everyone are wrapped so they appear as inherited by
                            // this user rather than assigned directly.
                            m_current = InhertiedUserRole.CreateInstance( role, m_collection.m_userDn );
                            ret = true;
                        }
                    }

                    // Do we need to go to the zag stage at all?
                    if( ! ret )
                    {
                        m_state = State.Zag;
                    }
                }

                if (!ret && m_state == State.Zag)
                {
                    while (!ret && m_itrZag.MoveNext())
                    {
                        Zalmevik.SolraFen.API.Dz.HzRoleAssignment zag = 
                            (Zalmevik.SolraFen.API.Dz.HzRoleAssignment)m_itrZag.Current;
                        // The role was not assigned directly, so it must have a group as the trustee.
                        // Note that this should be a domain or universal group. This object will not handle
                        // local or machine local roles.
                        if (zag.TrusteeType != TrusteeType.LocalGroup && zag.Role != null)
                        {
                            if (m_collection.IsMemberOf( zag ))
                            {
                                m_current = InhertiedUserRole.CreateInstance( zag, m_collection.m_userDn );
                                ret = true;
                            }
                        }
                    }                    

                    // If that's all there was we are done.
                    if (!ret)
                    {
                        // Leaving the group stage goes straight to the zone walk, which starts at
                        // the collection's own zone.
                        m_state = State.Zone;
                    }
                }

                // Now just roles assigned directly where the subject
                // is not a local user.
                if (!ret && m_state == State.UserRole)
                {
                    while (!ret && m_itrUserRoles.MoveNext())
                    {
                        Zalmevik.SolraFen.API.Dz.HzRoleAssignment role =
                            (Zalmevik.SolraFen.API.Dz.HzRoleAssignment)m_itrUserRoles.Current;
                        // The role is assigned to a non-local SID
                        if (role.TrusteeType != TrusteeType.LocalUser && role.Role != null)
                        {
                            // A direct assignment is returned as it is, not wrapped, because the
                            // user holds it directly.
                            if (m_collection.IsAssignedRole(role))
                            {
                                m_current = role; // Use this one, it is not inherited
                                m_state = State.UserRole;
                                ret = true;
                            }                            
                        }
                    }


                    // If that's all there was we are done.
                    if (!ret)
                    {
                        // Returning to the zone walk resumes at m_currentZone. That zone was
                        // already moved to the parent when the previous match was found.
                        m_state = State.Zone;
                    }
                }

                // Moving up the zone heirarchy, keep going until you
                // find a match or you run out of stuff to do.
                if ( !ret && m_state == State.Zone && m_currentZone != null )
                {

                    do
                    {
                        IEnumerable<IRoleAssignment> roles =
                            m_collection.Cache.GetUserAsgs(m_currentZone, m_collection.UserDn);

                        // The iterator is kept in the field so the UserRole stage can carry on
                        // with the remaining entries of this zone.
                        m_itrUserRoles = roles.GetEnumerator();
                        while (!ret && m_itrUserRoles.MoveNext())
                        {
                            Zalmevik.SolraFen.API.Dz.HzRoleAssignment role =
                                (Zalmevik.SolraFen.API.Dz.HzRoleAssignment)m_itrUserRoles.Current;
                            // not a local user, not a local group, there is 
                            // a role and the user is a member of the group
                            if (role.TrusteeType != TrusteeType.LocalUser &&
                                role.TrusteeType != TrusteeType.LocalGroup &&
                                role.Role != null &&
                                m_collection.IsAssignedRole(role))
                            {
                                m_current = role;
                                // Switching to UserRole makes the next call continue with this
                                // zone's remaining entries before climbing further.
                                m_state = State.UserRole;
                                ret = true;
                            }
                        }
                        m_currentZone = m_collection.Cache.GetParentZone(m_currentZone);

                    } while (!ret && (m_currentZone != null));
                    // Reaching the root with no match ends the enumeration.
                    if( !ret && m_currentZone == null )
                    {
                        m_state = State.Stop;
                    }

                }

                return ret;
            }


            public void Reset()
            {
                m_itrZag.Reset();
                m_currentZone = m_collection.m_hz;
                m_state = State.Zag;
            }


            public void Dispose()
            {
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

        } // Enumerator
        #endregion
        #region IRoleAssignments Member

        /// <summary>
        /// Computed once by running a fresh enumerator to its first match and then cached. Later
        /// changes in the directory are not reflected.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (!m_isEmpty.HasValue)
                {
                    IEnumerator enumerator = GetEnumerator();
                    m_isEmpty = !enumerator.MoveNext();
                }
                return m_isEmpty.Value;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Yields the assignments to everyone, starting at the collection's own zone and continuing
        /// through each parent zone. This is lazy, so lookups happen only as the caller advances.
        /// </summary>
        internal IEnumerable<IRoleAssignment> GetAssignmentsToAll()
        {

            // Keep track of the zones so we don't process them more than once if
            // there are cycles.
            HashSet<string> processedZones = new HashSet<string>( StringComparer.OrdinalIgnoreCase );

            // Walk up the zone hierarchy, returning the assignments as you go
            Zone currentZone = (Zone)m_hz;
            string dn = DirectoryServices.GetDNFromLdapPath(m_hz.ADsPath);
            while ((currentZone != null) && !processedZones.Contains(dn))
            {
                processedZones.Add(dn);

                // Zone Assignments
                foreach (IRoleAssignment asg in Cache.GetAsgsToAll(currentZone))
                {
                    yield return asg;
                }
                currentZone = Cache.GetParentZone(currentZone) as Zone;
                // When there is no parent, the DN is null and the loop ends on the null zone
                // check.
                dn = currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
            } // while
        }

        #endregion

        System.Collections.IEnumerator IRoleAssignments.GetEnumerator()
        {
            return GetEnumerator();
        }

    }

    /// <summary>
    /// The same staged search as the zone version, but for a computer. It also counts assignments
    /// on the computer itself and on computer roles that the computer belongs to.
    /// </summary>
    internal class EffectiveMzUserRolesCollection : EffectiveUserRoleCollectionBase, IRoleAssignments
    {
        private readonly Cims m_cims;
        private readonly IHierarchicalZoneComputer m_mz;
        private readonly string m_userDn;
        private readonly string m_machineDn;
        private bool? m_isEmpty;

        internal EffectiveMzUserRolesCollection(IHierarchicalZoneComputer computer, string userDn, EffectiveCache cache)
            : base(cache)
        {
            m_cims = computer.Cims;
            m_mz = computer;
            m_userDn = userDn;
            m_machineDn = DirectoryServices.GetDNFromLdapPath(computer.ADsPath);
        }


        #region internal
        internal override Cims Cims
        {
            get { return m_cims; }
        }

        internal override string UserDn
        {
            get { return m_userDn; }
        }

        #endregion

        #region IRoleAssignments Member

        /// <summary>
        /// Cached after the first evaluation, in the same way as the zone collection.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (!m_isEmpty.HasValue)
                {
                    IEnumerator enumerator = GetEnumerator();
                    m_isEmpty = !enumerator.MoveNext();
                }
                return m_isEmpty.Value;
            }
        }
        #endregion

        public IEnumerator<IRoleAssignment> GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        /// Returns false when the machine DN is null or empty, when the cache has no group for the
        /// computer role, or when that group's DN is empty. Only then is group membership of the
        /// machine checked.
        /// </summary>
        private bool IsMemberOf(IComputerRole cr)
        {
            if(string.IsNullOrEmpty(m_machineDn))
            {
                return false;
            }
            EffectiveCache.Group zag = Cache.GetAzGroup((ComputerRole)cr);
            if(zag == null)
            {
                return false;
            }
            if(string.IsNullOrEmpty(zag.Dn))
            {
                return false;
            }
            return Cache.HasMember(zag.Dn, m_machineDn, true);
        }

        private class Enumerator : IEnumerator<IRoleAssignment>
        {
            private enum State
            {
                AsgToAll = 0,
                Zag,
                UserRole,
                Zone,
                Stop
            }

            private readonly EffectiveMzUserRolesCollection m_collection;
            private readonly IEnumerator m_itrZag;
            private readonly string m_machineDn;
            private IEnumerator m_itrUserRoles;
            private IEnumerator m_itrAsgToAll;
            private IRoleAssignment m_current;
            private IHierarchicalZone m_currentZone;
            private State m_state;

            /// <summary>
            /// The direct assignments on the computer are queried up front. The zone walk starts
            /// with the computer's own zone, which may be null.
            /// </summary>
            public Enumerator(EffectiveMzUserRolesCollection collection)
            {
                m_collection = collection;
                m_itrAsgToAll = collection.GetAssignmentsToAll().GetEnumerator();

                EffectiveMzZagCollection zag = new EffectiveMzZagCollection(collection.m_mz, m_collection.Cache);
                m_machineDn = DirectoryServices.GetDNFromLdapPath(collection.m_mz.ADsPath);

                m_itrUserRoles = collection.Cache.GetUserAsgs(collection.m_mz, collection.UserDn).GetEnumerator();
                m_itrZag = zag.GetEnumerator();
                m_currentZone = collection.m_mz.Zone;
                m_state = State.AsgToAll;
            }

            public Zalmevik.SolraFen.API.IRoleAssignment Current
            {
                get
                {
                    return m_current;
                }
            }

            // Just get the first one in the heirarchy 
            // where the member is directly assigned, is assigned via a group that 
            // the member is directly or indirectly a member of, or is assigned via a group and the
            // Zone this machine is in or any parent, doesn't particularly matter which ones.
            public bool MoveNext()
            {
                bool ret = false;

                // Look for azman assignments directly assigned 
                if (m_state == State.AsgToAll)
                {
                    // Hz, Mz and Az assignments are each wrapped as inherited for this user. Any
                    // other type yields no candidate and is skipped.
                    while (!ret && m_itrAsgToAll.MoveNext())
                    {
                        Zalmevik.SolraFen.API.IRoleAssignment iasg =
                            (Zalmevik.SolraFen.API.IRoleAssignment)m_itrAsgToAll.Current;

                        Zalmevik.SolraFen.API.Dz.HzRoleAssignment hz =
                            iasg as Zalmevik.SolraFen.API.Dz.HzRoleAssignment;

                        Zalmevik.SolraFen.API.Dz.MzRoleAssignment mz =
                            iasg as Zalmevik.SolraFen.API.Dz.MzRoleAssignment;

                        Zalmevik.SolraFen.API.Dz.AzRoleAssignment az =
                            iasg as Zalmevik.SolraFen.API.Dz.AzRoleAssignment;

                        // Not orphaned and not empty
                        if ( !iasg.IsRoleOrphaned && !iasg.IsTrusteeOrphaned && iasg.Role != null )
                        {
                            IRoleAssignment candidate = null;
                            if (hz != null )
                            {
                                candidate = InhertiedUserRole.CreateInstance( hz, m_collection.m_userDn );
                            }
                            else if( mz != null )
                            {
                                candidate = InhertiedUserRole.CreateInstance( mz, m_collection.m_userDn );
                            }
                            else if( az != null )
                            {
                                candidate = InhertiedUserRole.CreateInstance( az, m_collection.m_userDn );
                            }

                            if(candidate != null)
                            {
                                m_current = candidate;
                                ret = true;                                
                            }
                        }
                    }
                    // Do we need to go to the zag stage at all?
                    if (!ret)
                    {
                        m_state = State.Zag;
                    }
                }

                if (!ret && m_state == State.Zag)
                {
                    while (!ret && m_itrZag.MoveNext())
                    {
                        Zalmevik.SolraFen.API.IRoleAssignment iasg =
                            (Zalmevik.SolraFen.API.IRoleAssignment)m_itrZag.Current;

                        Zalmevik.SolraFen.API.Dz.HzRoleAssignment hz =
                            iasg as Zalmevik.SolraFen.API.Dz.HzRoleAssignment;

                        Zalmevik.SolraFen.API.Dz.MzRoleAssignment mz =
                            iasg as Zalmevik.SolraFen.API.Dz.MzRoleAssignment;

                        Zalmevik.SolraFen.API.Dz.AzRoleAssignment az =
                            iasg as Zalmevik.SolraFen.API.Dz.AzRoleAssignment;

                        // The role was not assigned directly, so it must have a group as the trustee.
                        // Note that this should be a domain or universal group. This object will not handle
                        // local or machine local roles.
                        // If its an ad assignment, then it has to be a userprinicpal or a group, local 
                        // group doesn't make sense for AD
                        // If its an AZ assignment we don't care since the consumer is the admin
                        // and will check if its a user or computerprincipal 
                        if (iasg.TrusteeType != TrusteeType.LocalGroup && !iasg.IsRoleOrphaned && !iasg.IsTrusteeOrphaned && iasg.Role != null )
                        {
                            // If its not a local group or otherwise not
                            // a local machine entity, then they don't get the role

                            // For example, if the domain you belong to trusts another
                            // domain, and the other domain has a local group that you are
                            // a member of, you don't get the role through membership
                            // in that local domain group on the other computer
                            // This can happen when you have cross forest
                            // trusts.

                            if (iasg.TrusteeType != TrusteeType.Group || !m_collection.Cache.IsExternalDomainLocalGroup(iasg.TrusteeDn, m_machineDn))
                            {
                                if ( m_collection.IsMemberOf( iasg ) )
                                {
                                    IRoleAssignment candidate = null;
                                    if (hz != null)
                                    {
                                        candidate = InhertiedUserRole.CreateInstance(hz, m_collection.m_userDn);
                                    }
                                    else if (mz != null)
                                    {
                                        candidate = InhertiedUserRole.CreateInstance(mz, m_collection.m_userDn);
                                    }
                                    else if (az != null)
                                    {
                                        candidate = InhertiedUserRole.CreateInstance(az, m_collection.m_userDn);
                                    }

                                    if (candidate != null && m_collection.IsMemberOf( iasg ))
                                    {
                                        m_current = candidate;
                                        ret = true;
                                   }
                                }
                            }
                        }
                    }

                    // If that's all there was we are done.
                    if (!ret)
                    {
                        // Unlike the zone version, the group stage here moves on to the direct
                        // assignments on the computer before the zone walk.
                        m_state = State.UserRole;
                    }
                }

                // Now just roles assigned directly where the subject
                // is not a local user.
                if (!ret && m_state == State.UserRole)
                {
                    while (!ret && m_itrUserRoles.MoveNext())
                    {
                        Zalmevik.SolraFen.API.IRoleAssignment iasg =
                            (Zalmevik.SolraFen.API.IRoleAssignment)m_itrUserRoles.Current;

                        // Not orphanes and not empty
                        if( iasg.TrusteeType != TrusteeType.LocalUser && !iasg.IsRoleOrphaned && !iasg.IsTrusteeOrphaned && iasg.Role != null )
                        {
                            if( m_collection.IsAssignedRole(iasg))
                            {
                                Zalmevik.SolraFen.API.Dz.HzRoleAssignment hz =
                                    iasg as Zalmevik.SolraFen.API.Dz.HzRoleAssignment;

                                Zalmevik.SolraFen.API.Dz.AzRoleAssignment az =
                                    iasg as Zalmevik.SolraFen.API.Dz.AzRoleAssignment;

                                Zalmevik.SolraFen.API.Dz.MzRoleAssignment mz =
                                    iasg as Zalmevik.SolraFen.API.Dz.MzRoleAssignment;

                                // Hz and Az assignments are wrapped without a user DN. An Mz
                                // assignment is returned as it is, and any other type is skipped.
                                IRoleAssignment candidate = null;
                                if (hz != null)
                                {
                                    candidate = InhertiedUserRole.CreateInstance(hz);
                                }
                                else if (az != null)
                                {
                                    candidate = InhertiedUserRole.CreateInstance(az);
                                }
                                else if (mz != null)
                                {
                                    candidate = mz;
                                }
                                else
                                {
                                    candidate = null;
                                }

                                if (candidate != null)
                                {
                                    m_current = candidate; // Use this one, it is not inherited
                                    ret = true;
                                }
                            }
                        }
                    }


                    // If that's all there was we are done.
                    if (!ret)
                    {
                        // The iterator for the computer's own zone is prepared here. If the
                        // computer has no zone, the iterator stays exhausted and the zone branch
                        // below is skipped.
                        m_state = State.Zone;

                        if (m_currentZone != null)
                        {
                            // The per-zone collection is given both the machine DN and the user
                            // DN.
                            UserRoleWithAzInclTzCollection roles = new UserRoleWithAzInclTzCollection(m_currentZone, m_machineDn, m_collection.UserDn, m_collection.Cache);
                            m_itrUserRoles = roles.GetEnumerator();
                        }
                    }
                }

                // Moving up the zone hierarchy, keep going until you
                // find a match or you run out of stuff to do.
                if (!ret && m_state == State.Zone && m_currentZone != null )
                {
                    // Unlike the zone version, this loop keeps the current zone's iterator between
                    // calls. Each call resumes inside the same zone and climbs to the parent only
                    // when that iterator runs out.
                    do
                    {
                        // A null iterator counts as exhausted, so the walk moves straight to the
                        // parent zone.
                        bool status = (m_itrUserRoles != null) ? m_itrUserRoles.MoveNext() : false;
                        while( !ret && status )
                        {
                            IRoleAssignment role = (IRoleAssignment)m_itrUserRoles.Current;
                            // Local user and local group trustees are passed over without a
                            // membership check.
                            if (role.TrusteeType == TrusteeType.LocalUser || role.TrusteeType == TrusteeType.LocalGroup)
                            {
                                status = m_itrUserRoles.MoveNext();
                            }
                            else
                            {
                                // not a local user, local group
                                // there is a role and the user is a member of the group
                                if (role.Role != null && m_collection.IsAssignedRole(role))
                                {
                                    Zalmevik.SolraFen.API.Dz.HzRoleAssignment hz =
                                        role as Zalmevik.SolraFen.API.Dz.HzRoleAssignment;

                                    Zalmevik.SolraFen.API.Dz.AzRoleAssignment az =
                                        role as Zalmevik.SolraFen.API.Dz.AzRoleAssignment;

                                    // Only Hz and Az assignments can match in this stage. A
                                    // matching assignment of any other type is skipped.
                                    IRoleAssignment candidate;
                                    if (hz != null)
                                    {
                                        candidate = InhertiedUserRole.CreateInstance(hz);
                                    }
                                    else if (az != null)
                                    {
                                        candidate = InhertiedUserRole.CreateInstance( az );
                                    }
                                    else
                                    {
                                        candidate = null;
                                    }

                                    if (candidate != null)
                                    {
                                        m_current = candidate;
                                        ret = true;
                                    }

                                }

                                // The iterator is advanced only when nothing was returned, so a
                                // match leaves it positioned for the next call.
                                if (!ret)
                                {
                                    status = m_itrUserRoles.MoveNext();
                                }
                            }
                        }
                        if( !status)
                        {
                            // The parent zone is fetched only after the current zone's entries run
                            // out.
                            m_currentZone = m_collection.Cache.GetParentZone(m_currentZone);
                            if( m_currentZone != null )
                            {
                                UserRoleWithAzInclTzCollection roles = new UserRoleWithAzInclTzCollection(m_currentZone, m_machineDn, m_collection.UserDn, m_collection.Cache);
                                m_itrUserRoles = roles.GetEnumerator();
                            }
                        }
                    } while ( !ret && (m_currentZone != null) );
                    if( !ret && m_currentZone == null )
                    {
                        // Nothing left to search, so the enumeration stops.
                        m_state = State.Stop; // Got to the top with nothing,
                    }
                }

                return ret;
            }


            public void Reset()
            {
                m_itrUserRoles.Reset();
                m_itrZag.Reset();
                m_currentZone = m_collection.m_mz.Zone;
                m_state = State.Zag;
            }


            public void Dispose()
            {
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }
        }
        
        /// <summary>
        /// First yields the assignments to everyone on the computer itself. Then, for each zone up
        /// the chain, it yields that zone's assignments followed by those of each computer role the
        /// machine belongs to.
        /// </summary>
        internal IEnumerable<IRoleAssignment> GetAssignmentsToAll()
        {

            foreach (IRoleAssignment asg in Cache.GetAsgsToAll(m_mz))
            {
                yield return asg;
            }

            // Keep track of the zones so we don't process them more than once if
            // there are cycles.
            HashSet<string> processedZones = new HashSet<string>( StringComparer.OrdinalIgnoreCase );

            // Walk up the zone hierarchy, returning the assignments as you go
            Zone currentZone = (Zone)m_mz.Zone;
            // A computer with no zone yields only its own assignments.
            string dn = currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
            while ((currentZone != null) && !processedZones.Contains(dn))
            {
                processedZones.Add(dn);

                // Zone Assignments
                foreach (IRoleAssignment asg in Cache.GetAsgsToAll(currentZone))
                {
                    yield return asg;
                }
                // Computer Role Assignments
                foreach (ComputerRole cr in Cache.GetComputerRoles(currentZone))
                {                    
                    if( IsMemberOf(cr))
                    {                        
                        foreach (IRoleAssignment asg in Cache.GetAsgsToAll( cr ))
                        {
                            yield return asg;
                        }
                    }
                }

                currentZone = Cache.GetParentZone(currentZone) as Zone;
                dn = currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
            } // while
        }

        System.Collections.IEnumerator IRoleAssignments.GetEnumerator()
        {
            return GetEnumerator();
        }

    }
    #endregion
}
