/*
 * A lazy collection of network access rights defined by a list of filters. Enumeration runs each
 * filter in order, wraps every found operation in a NetworkAccess, and converts directory failures
 * into ApplicationException. When a cache session is active and a filter selects by role alone,
 * the complete list for that role is stored in the session cache once the filter is fully
 * enumerated.
 */
using Zalmevik.SolraFen.API.Azman;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zalmevik.SolraFen.API.Dz
{
    class NetworkAccesses : INetworkAccesses
    {
        /// <summary>
        /// Filters run in the order added; a right matched by two filters is yielded twice.
        /// </summary>
        private readonly List<NetworkAccess.Filter> m_networkAccessFilters = new List<NetworkAccess.Filter>();

        private NetworkAccesses()
        {
        }

        /// <summary>
        /// A collection with no filters, which enumerates nothing.
        /// </summary>
        internal static NetworkAccesses CreateEmpty()
        {
            return new NetworkAccesses();
        }

        internal static NetworkAccesses Create(NetworkAccess.Filter filter)
        {
            return Create(new NetworkAccess.Filter[] { filter });
        }

        internal static NetworkAccesses Create(NetworkAccess.Filter[] filters)
        {
            var ret = new NetworkAccesses();
            foreach (var filter in filters)
            {
                ret.m_networkAccessFilters.Add(filter);
            }
            return ret;
        }

        /// <summary>
        /// Caching is limited to role-only filters, so a cached list is always the full set for
        /// that role. If the caller stops enumerating early, the code after the loop never runs and
        /// the partial list is not cached.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            var cache = CacheSession.Cache;
            foreach (var filter in m_networkAccessFilters)
            {
                Role role = null;
                List<NetworkAccess> cachedNetworkAccesses = null;
                bool isCacheResult = false;
                if (cache != null && filter.Role != null && string.IsNullOrEmpty(filter.Name))
                {
                    isCacheResult = true;
                    role = Role.Create(filter.Role);
                    cachedNetworkAccesses = new List<NetworkAccess>();
                }

                var opEnum = filter.FindAll().GetEnumerator();
                // Advancing goes through MoveNext so that errors from the lazy FindAll surface as
                // ApplicationException.
                while (MoveNext(opEnum))
                {
                    var networkAccess = NetworkAccess.Create(opEnum.Current);
                    if(isCacheResult)
                    {
                        cachedNetworkAccesses.Add(networkAccess);
                    }
                    yield return networkAccess;
                }

                if (isCacheResult)
                {
                    cache.AddNetworkAccesses(role, cachedNetworkAccesses);
                }
                
                role = null;
                cachedNetworkAccesses = null;
            }
        }

        /// <summary>
        /// Exceptions other than the three caught types pass through unchanged.
        /// </summary>
        private static bool MoveNext(IEnumerator<Operation> enumerator)
        {
            try
            {
                return enumerator.MoveNext();
            }
            catch (ObjectNotFoundException<Azman.Role> e)
            {
                throw new ApplicationException(string.Format("Cannot find the role {0}/{1}. It may be deleted already.", Role.GetDisplayName(e.Object.Name), e.Object.Store.Zone.Name), e);
            }
            catch (ObjectNotFoundException<Store> e)
            {
                throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", Zalmevik.SolraFen.Util.AD.DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath)), e);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new ApplicationException(string.Format("Failed to load network access rights. Reason: {0}", e.Message), e);
            }
        }
    }
}
