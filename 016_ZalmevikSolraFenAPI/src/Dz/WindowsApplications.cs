using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.API.Properties;
using Zalmevik.SolraFen.Util.AD;


namespace Zalmevik.SolraFen.API.Dz
{
    #region WindowsApplications

    /// <summary>
    /// Represents a collection of ElvitiaWindowsApplications.
    /// </summary>
    internal class WindowsApplications: IWindowsApplications, IEnumerable
    {
        #region Private member variables
        private readonly List<WindowsApplication.Filter> m_windowsApplicationFilters = new List<WindowsApplication.Filter>();
        #endregion

        #region Constructors

        private WindowsApplications()
        {
            return;
        }

        internal static WindowsApplications CreateEmpty()
        {
            return new WindowsApplications();
        }

        internal static WindowsApplications Create(WindowsApplication.Filter filter)
        {
            return Create(new[] { filter });
        }

        internal static WindowsApplications Create(WindowsApplication.Filter[] filters)
        {
            WindowsApplications newWindowsApplications = new WindowsApplications();

            for (int i = 0; i != filters.Length; i++)
            {
                newWindowsApplications.m_windowsApplicationFilters.Add(filters[i]);
            }

            return newWindowsApplications;
        }
        #endregion

        #region IWindowsApplications Members
        /// <summary>
        /// Provides an enumerator of WindowsApplication objects.
        /// </summary>
        /// <returns>A System.Collections.IEnumerator object.</returns>
        public IEnumerator GetEnumerator()
        {
            // The enumerator is an iterator, so the cache is read when enumeration starts, not
            // when the collection is created; a null cache disables caching for every filter.
            EffectiveCache cache = CacheSession.Cache;

            foreach (WindowsApplication.Filter windowsApplicationFilter in m_windowsApplicationFilters)
            {
                Role role = null;
                List<WindowsApplication> cachedWindowsApplications = null;

                // if we are able to use the Cache, then only do so if we are not being asked to find a specific
                // windows application. Otherwise, use the azman method.
                bool isCacheResult = false;
                // Only a role-wide query with no name gives the complete list for that role, so
                // only that case is worth storing; a named lookup would cache a partial list.
                if (cache != null && windowsApplicationFilter.Role != null && string.IsNullOrEmpty(windowsApplicationFilter.Name))
                {
                    isCacheResult = true;
                    role = Role.Create(windowsApplicationFilter.Role);
                    cachedWindowsApplications = new List<WindowsApplication>();
                }

                // Each filter is queried in turn, in the order given, and its results are yielded
                // before the next filter runs; duplicates across filters are not removed.
                IEnumerator<Operation> iterator = windowsApplicationFilter.FindAll().GetEnumerator();
                while (MoveNext(iterator))
                {
                    // Note that we need to layer the IEnumerator meaning to account for
                    // the possibility the above azman enumeration may throw an exception for
                    // certain cases of a stale role

                    WindowsApplication wa = WindowsApplication.Create(iterator.Current);

                    // If caching
                    if (isCacheResult)
                        cachedWindowsApplications.Add(wa);

                    yield return wa;
                }

                // Reached only when the filter's enumeration runs to the end; if the caller stops
                // early or MoveNext throws, nothing is stored for that role, so a partial list is
                // never cached.
                if (isCacheResult)
                    cache.AddWindowsApplications(role, cachedWindowsApplications);
            }
        }
        #endregion

        // Takes care of the possibility that the underlying Enumerator may throw an exception
        // during enumeration in the case where a role may not be valid
        // For example, the role name may be concatenated with the wrong zone name
        private static bool MoveNext(IEnumerator<Operation> enumerator)
        {
            try
            {
                // Only the advance is wrapped because an iterator block cannot yield inside a try
                // with catch clauses.
                return enumerator.MoveNext();
            }
            catch (ObjectNotFoundException<Role> onfe)
            {
                // The role name is passed through Role.GetDisplayName and shown with its zone, so
                // a role paired with the wrong zone is reported by name.
                throw new ApplicationException(string.Format(Resources.ErrorWindowsApplicationCannotFindRoleInZone, Role.GetDisplayName(onfe.Object.Name), onfe.Object.Zone.Name), onfe);
            }
            catch (ObjectNotFoundException<Store> onfe2)
            {
                throw new ApplicationException(string.Format(Resources.ErrorWindowsApplicationCannotFindDataInZone, DirectoryServices.GetCanonicalNameFromLdapPath(onfe2.Object.Zone.ADsPath)), onfe2);
            }
            catch (COMException coe)
            {
                // The inner exception is kept so the original COM error code stays available.
                throw new ApplicationException(string.Format(Resources.ErrorWindowsApplicationFailedToLoad, coe.Message), coe);
            }
        }
    }
    #endregion
}
