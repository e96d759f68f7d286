using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.Util.AD;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Permissions;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// This class represents an imaginary 'All AD users' account. It is used to
    /// find effective zone/computer role assignment. This object cannot be
    /// persisted within SolraFen API.
    /// </summary>
    public class EffectiveAllADUser : IWindowsUser
    {
        readonly DALRIVIK50.EffectiveCache m_cache;
        readonly IHierarchicalZone m_effectiveZone;
        readonly IHierarchicalZoneComputer m_effectiveComputer;

        /// <summary>
        /// Zone-scoped form: no computer is kept, so the effective assignments come from the zone
        /// chain only.
        /// </summary>
        internal EffectiveAllADUser(IHierarchicalZone effectiveZone, DALRIVIK50.EffectiveCache cache)
        {
            m_effectiveZone = effectiveZone;
            m_effectiveComputer = null;
            m_cache = cache;
        }

        /// <summary>
        /// Computer-scoped form: the zone is taken from the computer, so both Zone and Computer are
        /// set and computer-level assignments are walked as well.
        /// </summary>
        internal EffectiveAllADUser(IHierarchicalZoneComputer effectiveComputer, DALRIVIK50.EffectiveCache cache)
        {
            m_effectiveComputer = effectiveComputer;
            m_effectiveZone = effectiveComputer.Zone;
            m_cache = cache;
        }

        /// <summary>
        /// Gets the name of the imaginary 'All AD users' account is 'All AD users' which cannot be changed.
        /// </summary>
        public string Name
        {
            get { return "All AD users"; }
        }

        /// <summary>
        /// This object is virtual. The method just throws an exception.
        /// </summary>
        /// <returns>The method throws an exception</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            throw new System.InvalidOperationException();
        }

        /// <summary>
        /// This object cannot be persisted with User Rights API. The method throws an exception.
        /// </summary>
        /// <param name="zone">ignored</param>
        /// <returns>this method throws an exception</returns>
        public IRoleAssignment AddUserRoleAssignment(IHierarchicalZone zone)
        {
            throw new System.InvalidOperationException();
        }

        /// <summary>
        /// This object cannot be persisted with SolraFen API. The method throws an exception.
        /// </summary>
        /// <param name="computer">ignored</param>
        /// <returns>This method throws an exception</returns>
        public IRoleAssignment AddUserRoleAssignment(IHierarchicalZoneComputer computer)
        {
            throw new System.InvalidOperationException();
        }

        /// <summary>
        /// This method returns all role assignments to this imaginary 'User' overriding
        /// inheritance. When inheritance is set for the matching assignments for the 
        /// user, they are returned as well.
        /// </summary>
        /// <returns>The effective role assignments to this virtual object.</returns>
        public IRoleAssignments GetEffectiveUserRoleAssignments()
        {
            // With no computer the zone collection is used; with neither, an empty collection is
            // returned rather than one that would walk a null zone.
            if (m_effectiveComputer == null)
                return m_effectiveZone == null ? (IRoleAssignments)RoleAssignments.CreateEmpty() : new EffectiveHzAllADUserRolesCollection(m_effectiveZone, m_cache);

            return new EffectiveMzAllADUserRolesCollection(m_effectiveComputer, m_cache);
        }

        internal IHierarchicalZoneComputer Computer { get { return m_effectiveComputer; } }

        internal IHierarchicalZone Zone { get { return m_effectiveZone; } }

        /// <summary>
        /// This class representing role assignments to this imaginary 'AllADUsers' object. Inheritance is checked.
        /// </summary>
        sealed class EffectiveMzAllADUserRolesCollection : EffectiveAllADUserRolesCollectionBase
        {
            readonly Cims m_cims;
            readonly string m_machineDn;
            readonly IHierarchicalZoneComputer m_mz;

            /// <summary>
            /// Yields assignments made to everyone, in this order: the computer itself, then for
            /// each zone from the computer's zone upward, the zone's own assignments followed by
            /// those of every computer role in that zone that holds this machine.
            /// </summary>
            protected override IEnumerable<IRoleAssignment> GetAssignmentsToAll()
            {
                // Get all assignments in the matching computer roles
                foreach (var asg in Cache.GetAsgsToAll(m_mz)) 
                    yield return asg;

                // Get all assignments in the matching computer roles defined in parent zones.
                HashSet<string> processedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The zone chain is walked by DN so that a parent loop stops after every zone has
                // been seen once instead of running forever.
                Zone currentZone = (Zone)m_mz.Zone;
                string currentZoneDn = DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
                // The DN set is case-insensitive, so DNs that differ only in letter case count as
                // the same zone.
                while (currentZone != null && !processedZones.Contains(currentZoneDn))
                {
                    processedZones.Add(currentZoneDn);

                    foreach (var asg in Cache.GetAsgsToAll(currentZone)) 
                        yield return asg;

                    foreach (IComputerRole role in Cache.GetComputerRoles(currentZone))
                    {
                        if (IsMemberOf(role))
                        {
                            foreach (var asg in Cache.GetAsgsToAll(role))
                                yield return asg;
                        }
                    }

                    // A parent that is missing or not a Zone ends the walk.
                    currentZone = Cache.GetParentZone(currentZone) as Zone;
                    currentZoneDn = currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
                }
            }

            /// <summary>
            /// A computer role only counts when its authorization group lists the machine; the true
            /// flag is passed on to HasMember so the membership check can go beyond direct members.
            /// </summary>
            bool IsMemberOf(IComputerRole cr)
            {
                // With no machine DN or no group DN there is nothing to test, so the role is
                // treated as not applying.
                if (String.IsNullOrEmpty(m_machineDn))
                    return false;

                var groupCache = Cache.GetAzGroup((DALRIVIK50.ComputerRole)cr);
                if (groupCache == null) return false;

                if (String.IsNullOrEmpty(groupCache.Dn)) return false;

                return Cache.HasMember(groupCache.Dn, m_machineDn, true);
            }

            public EffectiveMzAllADUserRolesCollection(IHierarchicalZoneComputer computer, DALRIVIK50.EffectiveCache cache)
                :base(cache)
            {
                m_mz = computer;
                m_machineDn = DirectoryServices.GetDNFromLdapPath(computer.ADsPath);
            }
        }

        sealed class EffectiveHzAllADUserRolesCollection : EffectiveAllADUserRolesCollectionBase
        {
            readonly Cims m_cims;
            internal readonly IHierarchicalZone m_hz;

            /// <summary>
            /// Zone-only walk: the same loop-safe climb as the computer form, with no computer
            /// roles considered.
            /// </summary>
            protected override IEnumerable<IRoleAssignment> GetAssignmentsToAll()
            {
                HashSet<string> processedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Zone currentZone = (Zone)m_hz;
                string currentZoneDn = DirectoryServices.GetDNFromLdapPath(m_hz.ADsPath);

                while (currentZone != null && !processedZones.Contains(currentZoneDn))
                {
                    processedZones.Add(currentZoneDn);

                    foreach (var asg in Cache.GetAsgsToAll(currentZone)) 
                        yield return asg;

                    currentZone = Cache.GetParentZone(currentZone) as Zone;
                    currentZoneDn = currentZone == null ? null : DirectoryServices.GetDNFromLdapPath(currentZone.ADsPath);
                }
            }

            public EffectiveHzAllADUserRolesCollection(IHierarchicalZone zone, DALRIVIK50.EffectiveCache cache)
                :base(cache)
            {
                m_hz = zone;
            }
        }
        
        abstract class EffectiveAllADUserRolesCollectionBase : IRoleAssignments
        {
            bool? m_isEmpty;

            protected EffectiveAllADUserRolesCollectionBase(DALRIVIK50.EffectiveCache cache)
            {
                Cache = cache;
            }

            public DALRIVIK50.EffectiveCache Cache { get; private set; }

            protected abstract IEnumerable<IRoleAssignment> GetAssignmentsToAll();

            /// <summary>
            /// Computed once from the first filtered element and then cached, so later changes in
            /// time or data do not refresh it.
            /// </summary>
            public bool IsEmpty
            {
                get
                {
                    if (m_isEmpty == null)
                        m_isEmpty = GetEnumerator().MoveNext() == false;
                    return m_isEmpty.Value;
                }
            }

            public IEnumerator<IRoleAssignment> GetEnumerator()
            {
                return new Enumerator(GetAssignmentsToAll());
            }

            IEnumerator IRoleAssignments.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            protected class Enumerator : IEnumerator<IRoleAssignment>
            {
                readonly IEnumerator m_enumerator;
                IRoleAssignment m_current;

                public Enumerator(IEnumerable<IRoleAssignment> enumerable)
                {
                    m_enumerator = enumerable.GetEnumerator();
                }

                public IRoleAssignment Current
                {
                    get { return m_current; }
                }

                object IEnumerator.Current
                {
                    get { return this.Current; }
                }

                public void Dispose()
                {
                }

                /// <summary>
                /// Skips assignments whose role or trustee is orphaned or whose role is null, and
                /// those outside their valid window; both StartTime and EndTime are inclusive and
                /// are compared against the current UTC time.
                /// </summary>
                public bool MoveNext()
                {
                    var moved = false;
                    // Keeps pulling from the source until one assignment passes or the source
                    // ends, so a false return means nothing further qualifies.
                    while (!moved && m_enumerator.MoveNext())
                    {
                        var asg = (IRoleAssignment)m_enumerator.Current;
                        if (!asg.IsRoleOrphaned && !asg.IsTrusteeOrphaned && asg.Role != null)
                        {
                            var now = DateTime.Now.ToUniversalTime();
                            if (now >= asg.StartTime && now <= asg.EndTime)
                            {
                                m_current = asg;
                                moved = true;
                            }
                        }
                    }
                    return moved;
                }

                /// <summary>
                /// Reset does nothing, so a fresh enumerator is needed to iterate again.
                /// </summary>
                public void Reset()
                {
                }
            }
        }
    }    
}
