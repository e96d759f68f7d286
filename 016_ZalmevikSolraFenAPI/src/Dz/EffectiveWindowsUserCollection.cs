using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.Util.AD;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// This class defines effective user assignments which should not be cached.
    /// This class will retrieve user assignments from DALRIVIK50.EffectiveCache and return user rights objects.
    /// </summary>
    internal class EffectiveWindowsUserCollection : IWindowsUsers
    {
        readonly DALRIVIK50.EffectiveCache m_cache;
        readonly Zone m_zone;
        readonly IHierarchicalZoneComputer m_computer;
        HashSet<String> m_loadedUserDNs;
        EffectiveAllADUser m_allADUser;

        public EffectiveWindowsUserCollection(DALRIVIK50.EffectiveCache cache, Zone zone)
        {
            m_cache = cache;
            m_zone = zone;
        }

        public EffectiveWindowsUserCollection(DALRIVIK50.EffectiveCache cache, IHierarchicalZoneComputer computer)
        {
            m_cache = cache;
            m_computer = computer;
            m_zone = (Zone)computer.Zone;
        }

        /// <summary>
        /// A zone with no store contributes nothing. Users found here resolve against the same
        /// scope as the 'All AD users' object, when one exists, so everyone ends up evaluated
        /// against the same computer or zone.
        /// </summary>
        IEnumerable<IWindowsUser> GetZoneAssignedUsers(Zone zone)
        {
            var store = zone.GetDzStore(false);
            if (store == null) yield break;

            // Checking if it has 'All AD users' assigned
            var filter = store.GetAssignmentFilter()
                .GlobalOnly()
                .AssignedToPrincipal(TrusteeType.AllADUsers);
            // Only the first scope where an everyone-assignment is found creates the object; later
            // scopes reuse it.
            if (m_allADUser == null && Any(filter))
                // find out which AllADUsers object to use
                m_allADUser = m_computer != null ? new EffectiveAllADUser(m_computer, m_cache) : new EffectiveAllADUser(zone, m_cache);

            // checking user and group assignments
            filter = store.GetAssignmentFilter()
                .GlobalOnly()
                .AssignedToPrincipals(TrusteeType.User, TrusteeType.Group);
            // Group trustees are expanded to member users, and LoadUser drops any DN already
            // returned.
            foreach (var u in GetCacheWindowsUsers(filter, zone, m_cache))
            {
                var user = LoadUser(zone.Cims, u);
                if (user != null)
                {
                    IHierarchicalZoneComputer effectiveObjHz = null; // 'All AD users' object needs effective computer to work
                    IHierarchicalZone effectiveObjMz = zone; // 'All AD users' object needs effective zone to work
                    if (m_allADUser != null)
                    {
                        // use the same AllADUsers object that were used to check global assignments
                        effectiveObjHz = m_allADUser.Computer;
                        effectiveObjMz = m_allADUser.Zone;
                    }

                    // when effectiveObjHz is not null, it means the user is iterated from a computer.
                    // otherwise, the user is iterated from the effective zone
                    if (effectiveObjHz != null) // the user is effective from the computer
                        user.ResolveEffectiveRoles(effectiveObjHz);
                    else // the user is effective from the zone
                        user.ResolveEffectiveRoles(effectiveObjMz);
                    yield return user;
                }
            }
        }

        /// <summary>
        /// Walks from the starting zone up through its parents, stopping at a repeated DN or a
        /// missing parent.
        /// </summary>
        IEnumerable<IWindowsUser> GetZoneTreeAssignedUsers()
        {
            HashSet<string> loadedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Zone currentZone = m_zone;
            // When computer is not found, FQN is null and then DN will be null, 
            // in this case, treat it as no any global assignments.
            string currentZoneDn = DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);

            // going up to check inheritance
            while (currentZone != null && !loadedZones.Contains(currentZoneDn))
            {
                loadedZones.Add(currentZoneDn);

                foreach (var user in GetZoneAssignedUsers(currentZone))
                {
                    yield return user;
                }

                // go to its parent
                currentZone = m_cache.GetParentZone(currentZone) as Zone;
                // when computer is not found, FQN is null and then DN will be null, 
                // in this case, treat it as no any global assignments.
                currentZoneDn = currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
            }
        }

        /// <summary>
        /// Gets the users assigned in the computer scope.  
        /// </summary>
        /// <returns>user rights objects</returns>
        IEnumerable<IWindowsUser> GetComputerAssignedUsers()
        {
            // Only a DALRIVIK50.WindowsComputer that has a scope is looked at; any other computer
            // yields nothing here.
            var computer = m_computer as DALRIVIK50.WindowsComputer;
            var scope = computer != null ? computer.GetScope() : null;
            if (scope == null) yield break;
            //Checking AllADUsers
            var filter = scope.Store.GetAssignmentFilter()
                .InScope(scope)
                .AssignedToPrincipal(TrusteeType.AllADUsers);
            if (m_allADUser == null && Any(filter))
                m_allADUser = new EffectiveAllADUser(m_computer, m_cache);
            //checking user and group assignments
            filter = scope.Store.GetAssignmentFilter()
                .InScope(scope)
                .AssignedToPrincipals(TrusteeType.User, TrusteeType.Group);
            foreach (var u in GetCacheWindowsUsers(filter, m_computer.Zone, m_cache))
            {
                var user = LoadUser(m_computer.Zone.Cims, u);
                if (user != null)
                {
                    //assignments in computer scope have  the highest priority
                    user.ResolveEffectiveRoles(m_computer);
                    yield return user;
                }
            }
        }

        /// <summary>
        /// Gets the windows users from role scope, does not include zone and computer assignments. 
        /// </summary>
        /// <returns>return windows users that are directly assigned to computer roles which the computer belongs to</returns>
          IEnumerable<IWindowsUser> GetComputerRoleAssignedUsers()
          {
              // Computer roles are only looked up for a DALRIVIK50.WindowsComputer. Each zone from the
              // computer's zone upward is checked once, by DN, for roles whose group holds this
              // computer.
              if (m_computer is DALRIVIK50.WindowsComputer)
              {
                  HashSet<string> loadedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                  IHierarchicalZone currentZone = m_computer.Zone;
                  string currentZoneDn = DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
                  string computerDn = DirectoryServices.GetDNFromLdapPath(m_computer.ADsPath);

                  // client side effective role, need to handle inheritance of hz level roles 
                  while (currentZone != null && !loadedZones.Contains(currentZoneDn))
                  {
                      loadedZones.Add(currentZoneDn);

                      foreach (var role in m_cache.GetComputerRoles(currentZone))
                      {
                          var group = m_cache.GetAzGroup((DALRIVIK50.ComputerRole)role);
                          // A null group skips the role; otherwise HasMember is called once for
                          // each role.
                          if (group != null && m_cache.HasMember(group.Dn, computerDn, true)) // member query is done only once for the role
                          {
                              var scope = ((DALRIVIK50.ComputerRole)role).GetScope();
                              // A role without a scope holds no assignments, so it is skipped.
                              if (scope == null)
                                  continue;

                              //checking AllADUsers
                              var filter = scope.Store.GetAssignmentFilter()
                                  .InScope(scope)
                                  .AssignedToPrincipal(TrusteeType.AllADUsers);
                              if (m_allADUser == null && Any(filter))
                                  m_allADUser = new EffectiveAllADUser(m_computer, m_cache);
                              //checking user and group assignments
                              filter = scope.Store.GetAssignmentFilter()
                                  .InScope(scope)
                                  .AssignedToPrincipals(TrusteeType.User, TrusteeType.Group);
                              foreach (var u in GetCacheWindowsUsers(filter, m_computer.Zone, m_cache))
                              {
                                  var user = LoadUser(m_computer.Zone.Cims, u);
                                  if (user != null)
                                  {
                                      //assignments in computer role scope have the second highest priority
                                      user.ResolveEffectiveRoles(m_computer);
                                      yield return user;
                                  }
                              }
                          }
                      }

                      currentZone = m_cache.GetParentZone(currentZone) as Zone;
                      currentZoneDn = currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
                  }
              }
          }

        /// <summary>
        /// True as soon as one assignment matches; the rest of the filter is never enumerated.
        /// </summary>
        bool Any(Store.AssignmentFilter asgFilter)
        {
            var ret = false;
            foreach (var asg in RoleAssignments.Create(asgFilter))
            {
                var asgBase = (RoleAssignmentBase)asg;
                ret = true;
                break;
            }

            return ret;
        }

        /// <summary>
        /// Yields a user trustee as it is, and a group trustee as its member users. Any other
        /// trustee type is ignored. Duplicates may appear, so callers remove them.
        /// </summary>
        static IEnumerable<DALRIVIK50.EffectiveCache.User> GetCacheWindowsUsers(Store.AssignmentFilter asgFilter,
            IZone zone, DALRIVIK50.EffectiveCache cache)
        {
            foreach (var asg in RoleAssignments.Create(asgFilter))
            {
                var asgBase = (RoleAssignmentBase)asg;
                var user = asgBase.InternalGetTrustee() as DALRIVIK50.EffectiveCache.User;
                var groupCache = asgBase.InternalGetTrustee() as DALRIVIK50.EffectiveCache.Group;

                if (user != null || groupCache != null)
                {
                    // add member users
                    if (user != null)
                    {
                        yield return user;
                    }
                    else if (groupCache != null)
                    {
                        foreach (var u in cache.GetGroupMemberUsers(groupCache.Dn))
                        {
                            yield return u;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a DN already yielded in this enumeration, so each user is listed once
        /// whatever the order of scopes.
        /// </summary>
        private WindowsUser LoadUser(Cims cims, DALRIVIK50.EffectiveCache.User userCache)
        {
            var user = new WindowsUser(cims, userCache);
            // Comparison is case-insensitive, because the set is created with OrdinalIgnoreCase.
            if (m_loadedUserDNs.Contains(user.UserDn))
                // Already seen it
                return null;

            m_loadedUserDNs.Add(user.UserDn);
            user.EffCache = m_cache;
            return user;
        }

        /// <summary>
        /// Duplicate tracking and the everyone-object are reset on every enumeration. The order
        /// matters: computer scope first, then computer roles, then zones, so a user's scope is set
        /// by the first place they appear. The 'All AD users' entry always comes last.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            m_loadedUserDNs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_allADUser = null;

            // computer role assignments
            if (m_computer != null)
            {
                foreach (var user in GetComputerAssignedUsers())
                {
                    yield return user;
                }

                foreach (var user in GetComputerRoleAssignedUsers())
                {
                    yield return user;
                }
            }

            // zone assignments
            foreach (var user in GetZoneTreeAssignedUsers())
            {
                yield return user;
            }

            if (m_allADUser != null)
                yield return m_allADUser;
        }
    }
}
