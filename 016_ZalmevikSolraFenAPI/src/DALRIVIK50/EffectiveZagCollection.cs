/*
 * Resolves which role assignments ("zags") reach a zone or a computer, each collection using a
 * hand-written enumerator that moves to the next source only when the current one is exhausted.
 * EffectiveHzZagCollection yields a zone's or computer's own assignments, then those of each
 * ancestor zone. ZagWithAzCollection yields a zone's assignments plus those of its computer roles
 * whose group contains a given machine. EffectiveMzZagCollection combines these for a computer,
 * climbing zones and using ZagWithAzCollection when the computer's DN is known. All share one
 * EffectiveCache, taking CacheSession.Cache or a new cache when none is passed.
 */
using System;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Generic;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;
using DALRIVIK = Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    internal class EffectiveHzZagCollection : IEnumerable
    {
        private Cims m_cims;
        private IHierarchicalZone m_hz;
        private IHierarchicalZoneComputer m_mz;
        private EffectiveCache m_cache;

        /// <summary>
        /// Only reachable through CreateInstance, which sets exactly one of m_hz and m_mz.
        /// </summary>
        private EffectiveHzZagCollection(EffectiveCache cache)
        {
            m_cache = cache;
        }

        /// <summary>
        /// Zone variant. A null cache falls back to the session cache, then to a fresh cache for
        /// the zone's Cims.
        /// </summary>
        internal static EffectiveHzZagCollection CreateInstance(IHierarchicalZone hz, EffectiveCache cache)
        {
            if (cache == null)
            {
                cache = CacheSession.Cache ?? new EffectiveCache(hz.Cims);
            }
            return new EffectiveHzZagCollection(cache)
            {
                m_hz = hz,
                m_cims = hz.Cims
            };
        }

        /// <summary>
        /// Computer variant, with the same cache fallback built from the computer zone's Cims.
        /// </summary>
        internal static EffectiveHzZagCollection CreateInstance(IHierarchicalZoneComputer mz, EffectiveCache cache)
        {
            if (cache == null)
            {
                cache = CacheSession.Cache ?? new EffectiveCache(mz.Zone.Cims);
            }
            return new EffectiveHzZagCollection(cache)
            {
                m_mz = mz,
                m_cims = mz.Zone.Cims
            };
        }

        /// <summary>
        /// Returns the zone's own assignments when a zone is set, otherwise the computer's, and
        /// null when neither is set.
        /// </summary>
        internal IEnumerable<IRoleAssignment> GetExplicitZags()
        {
            return m_hz != null ?
                m_cache.GetZags(m_hz) :
                m_mz == null ? null : m_cache.GetZags(m_mz);
        }

        /// <summary>
        /// For a zone this is its parent; for a computer it is the computer's own zone, so that
        /// zone is the first ancestor visited.
        /// </summary>
        internal IHierarchicalZone ImmediateParent
        {
            get 
            {
                return m_hz != null ? m_hz.Parent : m_mz == null ? null : m_mz.Zone;
            }
        }

        #region IEnumerable
        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        private class Enumerator : IEnumerator
        {
            private EffectiveHzZagCollection m_collection;
            private IEnumerator m_itr;
            private IHierarchicalZone m_parent;
            public Enumerator(EffectiveHzZagCollection collection)
            {
                m_collection = collection;
                m_parent = collection.ImmediateParent;
                var zagCollection = collection.GetExplicitZags();
                m_itr = zagCollection != null ? zagCollection.GetEnumerator() : null;
            }

            public object Current
            {
                // Current is null while there is no iterator.
                get { return m_itr != null ? m_itr.Current : null; }
            }

            /// <summary>
            /// Continues the explicit assignments, then tries each ancestor in turn until one
            /// yields an item. For example, computer M in zone Z under root R, where M has none, Z
            /// has z1 and R has r1, yields z1 then r1.
            /// </summary>
            public bool MoveNext()
            {
                bool hasCurrent = false;
                if (!hasCurrent && m_itr != null)
                {
                    hasCurrent = m_itr.MoveNext();
                }

                if (!hasCurrent && m_parent != null)
                {
                    do
                    {
                        var zagCollection = m_collection.m_cache.GetZags(m_parent);
                        m_itr = zagCollection != null ? zagCollection.GetEnumerator() : null;
                        hasCurrent = m_itr != null ? m_itr.MoveNext() : false;
                        // The walk advances before returning, so the next exhaustion resumes at
                        // the following ancestor. Ancestors above ImmediateParent come from the
                        // cache's GetParentZone.
                        m_parent = m_collection.m_cache.GetParentZone(m_parent);
                    } while (!hasCurrent && m_parent != null);
                }

                return hasCurrent;
            }

            /// <summary>
            /// Restarts from the explicit assignments and the immediate parent.
            /// </summary>
            public void Reset()
            {
                m_parent = m_collection.ImmediateParent;
                var zagCollection = m_collection.GetExplicitZags();
                m_itr = zagCollection != null ? zagCollection.GetEnumerator() : null;
            }
        }

        #endregion
    }

    internal class ZagWithAzCollection : IEnumerable
    {
        private Cims m_cims;
        private IHierarchicalZone m_hz;
        private String m_machineDn;
        private EffectiveCache Cache { get; set;  }

        public ZagWithAzCollection(IHierarchicalZone zone, String machineDn, EffectiveCache cache)
        {
            m_hz = zone;
            m_cims = zone.Cims;
            m_machineDn = machineDn;
            if (cache == null)
            {
                cache = CacheSession.Cache ?? new EffectiveCache(m_cims);
            }
            this.Cache = cache;
        }

        /// <summary>
        /// Same test as UserRoleWithAzCollectionBase.IsMemberOf: an empty machine DN accepts every
        /// role; otherwise the role's group DN must contain the machine.
        /// </summary>
        private bool IsMemberOf(DALRIVIK.IComputerRole az)
        {
            if (String.IsNullOrEmpty(m_machineDn))
            {
                return true;
            }
            else
            {
                var azGroup = this.Cache.GetAzGroup((ComputerRole)az);
                if (azGroup == null)
                {
                    return false;
                }
                if (String.IsNullOrEmpty(azGroup.Dn))
                {
                    return false;
                }
                return this.Cache.HasMember(azGroup.Dn, m_machineDn, true);
            }
        }

        #region IEnumerable

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        private class Enumerator : IEnumerator
        {
            private readonly ZagWithAzCollection m_collection;
            private IEnumerator m_itrZag;
            private IEnumerator m_itrAz;
            /// <summary>
            /// Both iterators are built up front; the zone's own assignments are read first.
            /// </summary>
            public Enumerator(ZagWithAzCollection collection)
            {
                m_collection = collection;
                var azCollection = collection.Cache.GetComputerRoles(collection.m_hz);
                m_itrAz = azCollection.GetEnumerator();
                var zagCollection = collection.Cache.GetZags(collection.m_hz);
                m_itrZag = zagCollection.GetEnumerator();
            }

            public object Current
            {
                get { return m_itrZag.Current; }
            }

            /// <summary>
            /// Yields the zone's assignments, then those of each member computer role in turn. The
            /// first MoveNext also continues the current role's list, and a role with no
            /// assignments simply moves the loop on to the next role.
            /// </summary>
            public bool MoveNext()
            {
                bool hasCurrent = false; 
                if (!hasCurrent)
                {
                    hasCurrent = m_itrZag.MoveNext();
                }

                if (!hasCurrent)
                {
                    while (!hasCurrent && m_itrAz.MoveNext())
                    {
                        var az = (DALRIVIK.IComputerRole)m_itrAz.Current;
                        if (m_collection.IsMemberOf(az))
                        {
                            var zagCollection = m_collection.Cache.GetZags(az);
                            m_itrZag = zagCollection.GetEnumerator();
                            hasCurrent = m_itrZag.MoveNext();
                        }
                    }
                }

                return hasCurrent;
            }

            /// <summary>
            /// Rebuilds both iterators from the cache, starting over at the zone's own assignments.
            /// </summary>
            public void Reset()
            {
                var azCollection = m_collection.Cache.GetComputerRoles(m_collection.m_hz);
                m_itrAz = azCollection.GetEnumerator();
                var zagCollection = m_collection.Cache.GetZags(m_collection.m_hz);
                m_itrZag = zagCollection.GetEnumerator();
            }
        }

        #endregion
    }

    // This class returns all of the zags that are applicable to the specified computer up the zone hierarchy.
    // I.e. is evaluates the zags stored on the computer itself plus those assigned at the other zones plus filtering
    // them by the azman group membership.
    internal class EffectiveMzZagCollection : IEnumerable
    {
        IHierarchicalZoneComputer m_mz;
        EffectiveCache m_cache;

        /// <summary>
        /// A null cache falls back to the session cache, then to a new cache for the computer
        /// zone's Cims.
        /// </summary>
        public EffectiveMzZagCollection(IHierarchicalZoneComputer computer, EffectiveCache cache)
        {
            m_mz = computer;
            if (cache == null)
            {
                cache = CacheSession.Cache ?? new EffectiveCache(computer.Zone.Cims);
            }
            m_cache = cache;
        }

        #region IEnumerable

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        private class Enumerator : IEnumerator
        {
            private readonly EffectiveMzZagCollection m_collection;
            private readonly String m_machineDn;
            private IEnumerator m_itrZag;
            private IHierarchicalZone m_currentZone;
            /// <summary>
            /// The walk starts at the computer's zone, and the machine DN comes from the computer's
            /// LDAP path.
            /// </summary>
            public Enumerator(EffectiveMzZagCollection collection)
            {
                m_collection = collection;
                m_currentZone = collection.m_mz.Zone;
                m_machineDn = DirectoryServices.GetDNFromLdapPath(m_collection.m_mz.ADsPath);
                var zagCollection = collection.m_cache.GetZags(collection.m_mz);
                m_itrZag = zagCollection.GetEnumerator();
            }

            public object Current
            {
                get { return m_itrZag.Current; }
            }

            /// <summary>
            /// Yields the computer's own assignments first, then climbs zone by zone from the
            /// computer's zone. With a machine DN, each zone goes through ZagWithAzCollection and
            /// so also adds member computer roles; without one, only each zone's plain assignments
            /// are read. For example, M in Z under R yields M's, then Z's, then R's.
            /// </summary>
            public bool MoveNext()
            {
                bool hasCurrent = false;
                if (!hasCurrent)
                {
                    hasCurrent = m_itrZag.MoveNext();
                }

                if (!hasCurrent && m_currentZone != null)
                {
                    if (!String.IsNullOrEmpty(m_machineDn))
                    {
                        do
                        {
                            // Each zone gets a new ZagWithAzCollection that shares this cache.
                            var zagWithAz = new ZagWithAzCollection(m_currentZone, m_machineDn, m_collection.m_cache);
                            m_itrZag = zagWithAz.GetEnumerator();
                            hasCurrent = m_itrZag.MoveNext();
                            m_currentZone = m_collection.m_cache.GetParentZone(m_currentZone);
                            // Stops on the first zone that yields an item, with m_currentZone
                            // already pointing at its parent for the next exhaustion.
                            if (hasCurrent)
                            {
                                break;
                            }
                        } while (m_currentZone != null);
                    }
                    else
                    {
                        do
                        {
                            var zagCollection = m_collection.m_cache.GetZags(m_currentZone);
                            m_itrZag = zagCollection.GetEnumerator();
                            hasCurrent = m_itrZag.MoveNext();
                            m_currentZone = m_collection.m_cache.GetParentZone(m_currentZone);
                        } while (!hasCurrent && m_currentZone != null);
                    }                    
                }
                return hasCurrent;
            }

            /// <summary>
            /// Restarts at the computer's own assignments and its zone.
            /// </summary>
            public void Reset()
            {
                m_currentZone = m_collection.m_mz.Zone;
                var zagCollection = m_collection.m_cache.GetZags(m_collection.m_mz);
                m_itrZag = zagCollection.GetEnumerator();
            }
        }

        #endregion
    }  
}
