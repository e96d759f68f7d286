using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.DALRIVIK50;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Collection class that implements IWindowsDesktops
    /// </summary>
    internal class WindowsDesktops : IWindowsDesktops
    {
        /// <summary>
        /// Private constructor (instances created by Create static methods)
        /// </summary>
        private WindowsDesktops()
        {
        }

        /// <summary>
        /// Get empty object collection
        /// </summary>
        /// <returns>Empty object collection</returns>
        internal static WindowsDesktops CreateEmpty()
        {
            return new WindowsDesktops();
        }

        /// <summary>
        /// Create a Helper function to create a WindowsDesktop collection from a filter.
        /// </summary>
        /// <param name="filter">The filter used to retrieve objects</param>
        /// <returns>Object collection</returns>
        internal static WindowsDesktops Create(WindowsDesktop.Filter filter)
        {
            return Create(new WindowsDesktop.Filter[] { filter });
        }

        /// <summary>
        /// Create a Helper function to create a WindowsDesktop collection from
        /// multiple filters.
        /// </summary>
        /// <param name="filters">The filters used to retrieve objects</param>
        /// <returns>Object collection</returns>
        internal static WindowsDesktops Create(WindowsDesktop.Filter[] filters)
        {
            var wds = new WindowsDesktops();
            for (int i = 0, count = filters.Length; i < count; i++)
            {
                wds.m_windowsDesktopFilters.Add(filters[i]);
            }
            return wds;
        }

        /// <summary>
        /// Filters used to retrieve objects
        /// </summary>
        private readonly List<WindowsDesktop.Filter>
            m_windowsDesktopFilters = new List<WindowsDesktop.Filter>();

        #region IWindowsDesktops
        public IEnumerator GetEnumerator()
        {
            // If cache enabled, results are added to the cache
            EffectiveCache cache = CacheSession.Cache;

            foreach (var filter in m_windowsDesktopFilters)
            {
                // Set this flag if caching the result
                bool isCacheResult = false;
                Role role = null;
                List<WindowsDesktop> cachedWindowsDesktops = null;

                // Only unfiltered per-role results are cached, because a name filter would store a
                // partial list under the role.
                if (cache != null 
                    && filter.Role != null
                    && string.IsNullOrEmpty(filter.Name))
                {
                    isCacheResult = true;
                    role = Role.Create(filter.Role);
                    cachedWindowsDesktops = new List<WindowsDesktop>();
                }
                var enumerator = filter.FindAll().GetEnumerator();
                while (MoveNext(enumerator))
                {
                    var windowsDesktop = WindowsDesktop.Create(enumerator.Current);
                    if (isCacheResult)
                    {
                        cachedWindowsDesktops.Add(windowsDesktop);
                    }
                    yield return windowsDesktop;
                }
                // The cache is filled only after a filter is fully enumerated; a caller that stops
                // early or an exception leaves nothing cached for that role.
                if (isCacheResult)
                {
                    cache.AddWindowsDesktops(role, cachedWindowsDesktops);
                }
            }
        }

        /// <summary>
        /// Errors surface here because the filter's lookups run lazily inside MoveNext; they are
        /// converted to ApplicationException with a readable message.
        /// </summary>
        private static bool MoveNext(
            IEnumerator<Azman.Operation> enumerator)
        {
            try
            {
                return enumerator.MoveNext();
            }
            catch (ObjectNotFoundException<Azman.Role> e)
            {
                throw new ApplicationException(string.Format(
                    "Cannot find the role {0}/{1}. It may be deleted already.",
                    Role.GetDisplayName(e.Object.Name), e.Object.Store.Zone.Name), e);
            }
            catch (ObjectNotFoundException<Azman.Store> e)
            {
                throw new ApplicationException(string.Format(
                    "Cannot find authorization data for zone {0}. It may be deleted already.",
                    DirectoryServices.GetCanonicalNameFromLdapPath(
                        e.Object.Zone.ADsPath)), e);
            }
            catch (COMException e)
            {
                throw new ApplicationException(string.Format(
                    "Failed to load Windows desktop rights. Reason: {0}",
                    e.Message), e);
            }
        }
        #endregion           
    }
}
