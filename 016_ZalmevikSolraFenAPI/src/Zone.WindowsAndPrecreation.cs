/*
 * Decides whether objects of a zone may be created by reading effective-permission attributes from
 * directory entries. It also builds Windows desktop, Windows application and network access views
 * from the zone's authorization store. The lookup methods share one pattern: get the store with
 * GetDzStore(false), treat an ApplicationException from it as "no store", then either return an
 * empty or null result or build filters over the store. The effective variants walk from this zone
 * up its Parent chain and gather one filter for each zone that has a store. Precreation prepares
 * an AD computer (DNS name, SPN list, attributes), enables it and resets its password, and
 * delegates permissions only after the reset succeeds; the multizone methods add a computer zone
 * and run four delegations for a trustee.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
	public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
	{
        /// <summary>
        /// Gets the is precreate computer allowed.
        /// </summary>
        /// <returns><c>true</c>, if precreate computer allowed was gotten, <c>false</c> otherwise.</returns>
        public Boolean IsPrecreateComputerAllowed()
        {
            // The answer depends on which object would receive the new profile. When the zone has
            // a computers container, that container must accept serviceConnectionPoint children.
            // When it has none, the zone entry itself must accept children of class container.
            // Example: GetComputersContainer returns null, so the result is whatever the zone
            // entry's list says about container.
            Boolean isActionAllowed = false;
            DirectoryEntry adContainerEntry = GetComputersContainer();
            if (null != adContainerEntry)
            {
                String classType = "serviceConnectionPoint";
                // The attribute named by ALLOWED_CHILD_CLASSES_EFF is refreshed for just this
                // entry right before it is read, so the check uses the values loaded by this call.
                DirectoryEntryEx.RefreshCache(adContainerEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = adContainerEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains(classType);
            }
            else
            {
                DirectoryEntry zoneEntry = GetDirectoryEntry();
                DirectoryEntryEx.RefreshCache(zoneEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = zoneEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("container");
            }
            return isActionAllowed;
        }

        /// <summary>
        /// Gets the is create computer role allowed.
        /// </summary>
        /// <returns><c>true</c>, if create computer role allowed was gotten, <c>false</c> otherwise.</returns>
        public Boolean IsCreateComputerRoleAllowed()
        {
            // Creating a computer role and creating a machine zone are both gated by
            // IsCreateDzScopeAllowed, so these two methods always return the same answer.
            return IsCreateDzScopeAllowed();
        }

        /// <summary>
        /// Gets the is create machine zone allowed.
        /// </summary>
        /// <returns><c>true</c>, if create machine zone allowed was gotten, <c>false</c> otherwise.</returns>
        public 	Boolean IsCreateMachineZoneAllowed()
		{
            return IsCreateDzScopeAllowed();
        }

        /// <summary>
        /// Returns false for any non-hierarchical zone, and whenever GetDzStore throws
        /// ApplicationException, because the store then stays null. With a store, the application
        /// entry the store finds must accept msDS-AzScope children. If the store finds no
        /// application entry, the answer falls back to IsCreateDzStoreAllowed. Example:
        /// hierarchical zone, store present, GetApplicationEntry returns null, so the result equals
        /// IsCreateDzStoreAllowed().
        /// </summary>
        private Boolean IsCreateDzScopeAllowed()
        {
            Boolean isActionAllowed = false;
            Store store = null;
            // An ApplicationException from the store lookup is swallowed, so a failed lookup makes
            // this method return false instead of throwing.
            try
            {
                store = GetDzStore(false);
            }
            catch (ApplicationException)
            {
            }
            if (this.IsHierarchical && null != store)
            {
                var searchResult = store.GetApplicationEntry();
                // A null search result becomes a null entry, which sends the check to the
                // store-creation fallback below.
                DirectoryEntry profileEntry = searchResult == null ? null : searchResult.GetDirectoryEntry();
                if (null != profileEntry)
                {
                    DirectoryEntryEx.RefreshCache(profileEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                    isActionAllowed = profileEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("msDS-AzScope");
                }
                else
                {
                    isActionAllowed = IsCreateDzStoreAllowed();
                }
            }
            return isActionAllowed;
        }

        /// <summary>
        /// Gets the is create uesr profile allowed.
        /// </summary>
        /// <returns><c>true</c>, if create uesr profile allowed was gotten, <c>false</c> otherwise.</returns>
        public Boolean IsCreateUesrProfileAllowed()
        {
            // This is the same two-branch rule as IsPrecreateComputerAllowed, applied to the users
            // container. An existing container must accept serviceConnectionPoint children;
            // otherwise the zone entry must accept container children.
            Boolean isActionAllowed = false;
            DirectoryEntry adContainerEntry = GetUsersContainer();
            if (null != adContainerEntry)
            {
                String classType = "serviceConnectionPoint";
                DirectoryEntryEx.RefreshCache(adContainerEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = adContainerEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains(classType);
            }
            else
            {
                DirectoryEntry zoneEntry = GetDirectoryEntry();
                DirectoryEntryEx.RefreshCache(zoneEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = zoneEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("container");
            }
            return isActionAllowed;
        }

        /// <summary>
        /// Local user profiles follow the same rule against the container from
        /// GetLocalUsersContainer; a null container means the zone entry must accept container
        /// children.
        /// </summary>
        public Boolean IsCreateLocalUserProfileAllowed()
        {
            Boolean isActionAllowed = false;
            DirectoryEntry adContainerEntry = GetLocalUsersContainer();
            if (null != adContainerEntry)
            {
                String classType = "serviceConnectionPoint";
                DirectoryEntryEx.RefreshCache(adContainerEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = adContainerEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains(classType);
            }
            else
            {
                DirectoryEntry zoneEntry = GetDirectoryEntry();
                DirectoryEntryEx.RefreshCache(zoneEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = zoneEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("container");
            }
            return isActionAllowed;
        }

        /// <summary>
        /// Checks the caller-supplied entry rather than a zone container. All seven listed
        /// attributes must appear in the attribute named by ALLOWED_ATTRIBUTES_EFF, and one missing
        /// attribute makes the result false. A null entry returns false without touching the
        /// directory.
        /// </summary>
        public Boolean IsCreateUserProfileAllowedOnSfuZone(DirectoryEntry de)
        {
            Boolean isActionAllowed = false;
            if (de != null)
            {
                DirectoryEntryEx.RefreshCache(de, new String[] { ALLOWED_ATTRIBUTES_EFF });
                // The && chain stops at the first missing attribute. For example, an entry that
                // lists every attribute except loginShell never tests unixHomeDirectory or
                // msSFU30NisDomain and returns false.
                isActionAllowed = de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("gecos")
                    && de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("gidNumber")
                    && de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("uidNumber")
                    && de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("uid")
                    && de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("loginShell")
                    && de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("unixHomeDirectory")
                    && de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("msSFU30NisDomain");
            }
            return isActionAllowed;
        }

		/// <summary>
		///  <para>Check whether it is possible to create group profiles in the zone.</para>
		///  <para>Example:<br/>
		///  Check whether Zalmevik SolraFen Administration API can create a group profile in the zone.</para>
		///  <code>
		///if zone.IsCreateGroupProfileAllowed() then
		///	WScript.Echo "Zalmevik SolraFen Administration API can create group profiles in this zone."
		///else
		///	WScript.Echo "Zalmevik SolraFen Administration API cannot create group profiles in this zone."
		///end if
		///  </code>
		/// </summary>
		/// <returns>The create group profile allowed.</returns>
		public Boolean IsCreateGroupProfileAllowed()
		{
            // Group profiles use the groups container with the same rule. The container must
            // accept serviceConnectionPoint when it exists; otherwise the zone entry must accept
            // container.
            Boolean isActionAllowed = false;
            DirectoryEntry adContainerEntry = GetGroupsContainer();
            if (null != adContainerEntry)
            {
                String classType = "serviceConnectionPoint";
                DirectoryEntryEx.RefreshCache(adContainerEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = adContainerEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains(classType);
            }
            else
            {
                DirectoryEntry zoneEntry = GetDirectoryEntry();
                DirectoryEntryEx.RefreshCache(zoneEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = zoneEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("container");
            }
            return isActionAllowed;
		}

		/// <summary>
		/// Local group profiles are checked against GetLocalGroupsContainer in the same way; a null
		/// container falls back to the zone entry accepting container children.
		/// </summary>
		public Boolean IsCreateLocalGroupProfileAllowed()
        {
            Boolean isActionAllowed = false;
            DirectoryEntry adContainerEntry = GetLocalGroupsContainer();
            if (null != adContainerEntry)
            {
                String classType = "serviceConnectionPoint";
                DirectoryEntryEx.RefreshCache(adContainerEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = adContainerEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains(classType);
            }
            else
            {
                DirectoryEntry zoneEntry = GetDirectoryEntry();
                DirectoryEntryEx.RefreshCache(zoneEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                isActionAllowed = zoneEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("container");
            }
            return isActionAllowed;
		}

		/// <summary>
		///  <para>Check whether it is possible to create group profiles on the SFU zone.</para>
		/// </summary>
		/// <returns>The create group profile allowed.</returns>
		public Boolean IsCreateGroupProfileAllowedOnSfuZone(DirectoryEntry de)
		{
            // For groups only gidNumber and msSFU30NisDomain must be allowed, a smaller set than
            // the seven needed for user profiles; a null entry gives false.
            Boolean isActionAllowed = false;
            if (de != null)
            {
                DirectoryEntryEx.RefreshCache(de, new String[] { ALLOWED_ATTRIBUTES_EFF });
                isActionAllowed = de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("gidNumber")
                    && de.GetProperties(ALLOWED_ATTRIBUTES_EFF).Contains("msSFU30NisDomain");
            }
            return isActionAllowed;
		}

        /// <summary>
        /// Gets the is create role allowed.
        /// </summary>
        /// <returns><c>true</c>, if create role allowed was gotten, <c>false</c> otherwise.</returns>
        public Boolean IsCreateRoleAllowed()
		{
            // Non-hierarchical zones always get false. For hierarchical ones, the tasks container
            // must accept msDS-AzTask children when it is present.
            Boolean isActionAllowed = false;
            if (this.IsHierarchical)
            {
                DirectoryEntry tasksContainer = GetDzTasksContainer();
                if (null != tasksContainer)
                {
                    DirectoryEntryEx.RefreshCache(tasksContainer, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                    isActionAllowed = tasksContainer.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("msDS-AzTask");
                }
                else
                {
                    // Without a tasks container, the check moves to the application entry, which
                    // must accept plain container children. If there is no store or no application
                    // entry, it falls back to IsCreateDzStoreAllowed. Unlike
                    // IsCreateDzScopeAllowed, a failed store lookup here still reaches that
                    // fallback. Example: GetDzStore throws ApplicationException, store stays null,
                    // searchResult is null, and the result is IsCreateDzStoreAllowed().
                    Store store = null;
                    try
                    {
                        store = GetDzStore(false);
                    }
                    catch (ApplicationException)
                    {
                    }
                    var searchResult = store == null ? null : store.GetApplicationEntry();
                    if (searchResult != null)
                    {
                        DirectoryEntry appEntry = searchResult.GetDirectoryEntry();
                        DirectoryEntryEx.RefreshCache(appEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                        isActionAllowed = appEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("container");
                    }
                    else
                    {
                        isActionAllowed = IsCreateDzStoreAllowed();
                    }
                }
            }
            return isActionAllowed;
        }

        /// <summary>
        /// Gets the is create role assignment allowed.
        /// </summary>
        /// <returns><c>true</c>, if create role assignment allowed was gotten, <c>false</c> otherwise.</returns>
        public Boolean IsCreateRoleAssignmentAllowed()
        {
            // Mirrors IsCreateRoleAllowed, but tests the roles container for msDS-AzRole. The
            // fallback chain is the same: the application entry must accept container, and with no
            // store or application entry the answer comes from IsCreateDzStoreAllowed.
            Boolean isActionAllowed = false;
            if (this.IsHierarchical)
            {
                DirectoryEntry rolesContainer = GetDzRolesContainer();
                if (null != rolesContainer)
                {
                    DirectoryEntryEx.RefreshCache(rolesContainer, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                    isActionAllowed = rolesContainer.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("msDS-AzRole");
                }
                else
                {
                    Store store = null;
                    try
                    {
                        store = GetDzStore(false);
                    }
                    catch (ApplicationException)
                    {
                    }
                    var searchResult = store == null ? null : store.GetApplicationEntry();
                    if (searchResult != null)
                    {
                        DirectoryEntry appEntry = searchResult.GetDirectoryEntry();
                        DirectoryEntryEx.RefreshCache(appEntry, new String[] { ALLOWED_CHILD_CLASSES_EFF });
                        isActionAllowed = appEntry.GetProperties(ALLOWED_CHILD_CLASSES_EFF).Contains("container");
                    }
                    else
                    {
                        isActionAllowed = IsCreateDzStoreAllowed();
                    }
                }
            }
            return isActionAllowed;
        }

        #region Suite of SolraFen Windows related APIs
        /// <summary>
        /// Gets the Windows computers object.
        /// </summary>
        /// <returns>The Windows computers of the zone, or <c>null</c> if the zone is not hierarchical.</returns>
        public IComputers GetWindowsComputers()
        {
            // Windows computers are offered only for hierarchical zones; other zones get null
            // rather than an empty collection.
            if (!this.IsHierarchical)
            {
                return null;
            }

            return new WindowsComputers(this);
        }

        /// <summary>
        /// Gets the effective Windows users.
        /// </summary>
        /// <returns>The effective Windows users.</returns>
        public IWindowsUsers GetEffectiveWindowsUsers()
        {
            AssertNGZone("Enumerate Effective Windows Users");
            // An existing session cache from CacheSession is reused when one is set. Otherwise a
            // new EffectiveCache is built over m_cims and handed to the collection.
            var cache = CacheSession.Cache ?? new EffectiveCache(m_cims);
            var users = new EffectiveWindowsUserCollection(cache, this);
            return users;
        }

        /// <summary>
        /// Creates the Windows desktop.
        /// </summary>
        /// <returns>The new Windows desktop.</returns>
        public IWindowsDesktop CreateWindowsDesktop()
        {
            AssertNGZone("Create Windows Desktop");
            return WindowsDesktop.Create(this, string.Empty);
        }

        /// <summary>
        /// Gets the Windows desktops.
        /// </summary>
        /// <returns>The Windows desktops of the zone.</returns>
        public IWindowsDesktops GetWindowsDesktops()
        {
            AssertNGZone("Enumerate Windows Desktops");
            // A failed store lookup is not an error for enumeration: the method returns the
            // collection from CreateEmpty instead of throwing.
            Store dzStore = null;
            try
            {
                dzStore = GetDzStore(false);
            }
            catch (ApplicationException)
            {
            }
            if (dzStore != null)
            {
                var filter = WindowsDesktop.GetFilter(dzStore);
                return WindowsDesktops.Create(filter);
            }
            return WindowsDesktops.CreateEmpty();
        }

        /// <summary>
        /// Gets the Windows desktop.
        /// </summary>
        /// <returns>The Windows desktop with the given name, or <c>null</c> if not found.</returns>
        public IWindowsDesktop GetWindowsDesktop(string name)
        {
            AssertNGZone("Get Windows Desktop");

            // The name is validated after AssertNGZone has run, so a null or empty name throws
            // ArgumentException only once that call has returned.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            // Null stays the result when the store lookup fails or nothing matches the name, so
            // callers must test for null; lookup errors are rethrown below as
            // ApplicationException.
            IWindowsDesktop desktop = null;
            try
            {
                Store dzStore = null;
                try 
                {
                    dzStore = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                }
                if (dzStore != null)
                {
                    // A non-null match from FindOne is wrapped by WindowsDesktop.Create; a null
                    // match leaves desktop null.
                    var operation = WindowsDesktop.GetFilter(dzStore).NameEquals(name).FindOne();
                    if (operation != null)
                    {
                        desktop = WindowsDesktop.Create(operation);
                    }
                }
            }
            catch (ObjectNotFoundException<Store> notFoundException)
            {
                // An ObjectNotFoundException<Store> reaching here is reported with the zone's
                // canonical name, built from the ADsPath of the zone attached to the missing
                // store; the original is kept as the inner exception.
                throw new ApplicationException(
                    string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(notFoundException.Object.Zone.ADsPath)), 
                    notFoundException);
            }
            catch (COMException comEx)
            {
                // COM failures are rethrown as ApplicationException carrying the requested name
                // and the COM message, with the original as the inner exception.
                throw new ApplicationException(string.Format("Failed to get Windows desktop right {0}. Reason: {1}", name, comEx.Message), comEx);
            }

            return desktop;
        }

        /// <summary>
        /// Gets the effective Windows desktops.
        /// </summary>
        /// <returns>The Windows desktops of the zone and its parents.</returns>
        public IWindowsDesktops GetEffectiveWindowsDesktops()
        {
            AssertNGZone("Enumerate Effective Windows Desktops");
            // Filters are collected during the walk and the collection is built once afterwards,
            // with one filter for each zone that has a store.
            List<WindowsDesktop.Filter> filtersToAdd = new List<WindowsDesktop.Filter>();
            try
            {
                // The walk starts at this zone and follows Parent. Example: zone C under B under
                // A, where B's store lookup throws ApplicationException, gives filters for C and
                // A, in that order.
                Zone current = this;
                while (current != null)
                {
                    Store store = null;
                    try
                    {
                        store = current.GetDzStore(false);
                    }
                    catch (ApplicationException)
                    {
                    }

                    if (store != null)
                    {
                        filtersToAdd.Add(WindowsDesktop.GetFilter(store));
                    }
                    
                    // The "as Zone" cast ends the loop when the parent is not a Zone, just as a
                    // null parent does.
                    current = current.Parent as Zone;
                }
            }
            catch (COMException comEx)
            {
                // Only COMException is translated here. A zone's ApplicationException from
                // GetDzStore was already swallowed inside the loop, so a zone without a store
                // never stops the walk.
                throw new ApplicationException(string.Format("Failed to get effective Windows desktop rights. Reason: {0}", comEx.Message), comEx);
            }
            var filters = filtersToAdd.ToArray();
            return WindowsDesktops.Create(filters);
        }

        /// <summary>
        /// Creates the Windows application.
        /// </summary>
        /// <returns>The new Windows application.</returns>
        public IWindowsApplication CreateWindowsApplication()
        {
            AssertNGZone("Create Windows Application");
            return WindowsApplication.Create(this, string.Empty);
        }

        /// <summary>
        /// Gets the Windows applications.
        /// </summary>
        /// <returns>The Windows applications of the zone.</returns>
        public IWindowsApplications GetWindowsApplications()
        {
            // Same pattern as GetWindowsDesktops: a failed store lookup gives
            // WindowsApplications.CreateEmpty() rather than an exception.
            AssertNGZone("Enumerate Windows Applications");
            Store dzStore = null;
            try
            {
                dzStore = GetDzStore(false);
            }
            catch (ApplicationException)
            {
            }
            if (dzStore != null)
            {
                var filter = WindowsApplication.GetFilter(dzStore);
                return WindowsApplications.Create(filter);
            }
            return WindowsApplications.CreateEmpty();
        }

        /// <summary>
        /// Gets the Windows application.
        /// </summary>
        /// <returns>The Windows application with the given name, or <c>null</c> if not found.</returns>
        public IWindowsApplication GetWindowsApplication(string name)
        {
            AssertNGZone("Get Windows Application");

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            // Null is returned when no store is found or no application matches the name; the two
            // catch blocks below rethrow lookup failures as ApplicationException.
            IWindowsApplication app = null;
            try
            {
                Store dzStore = null;
                try 
                {
                    dzStore = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                }
                if (dzStore != null)
                {
                    // The store's application filter is narrowed by NameEquals; a null from
                    // FindOne leaves app null.
                    var operation = WindowsApplication.GetFilter(dzStore).NameEquals(name).FindOne();
                    if (operation != null)
                    {
                        app = WindowsApplication.Create(operation);
                    }
                }
            }
            catch (ObjectNotFoundException<Store> notFoundException)
            {
                throw new ApplicationException(
                    string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(notFoundException.Object.Zone.ADsPath)), 
                    notFoundException);
            }
            catch (COMException comEx)
            {
                // The requested name and the COM message go into the new ApplicationException,
                // with the original as the inner exception.
                throw new ApplicationException(string.Format("Failed to get Windows application right {0}. Reason: {1}", name, comEx.Message), comEx);
            }

            return app;
        }

        /// <summary>
        /// Gets the effective Windows applications.
        /// </summary>
        /// <returns>The Windows applications of the zone and its parents.</returns>
        public IWindowsApplications GetEffectiveWindowsApplications()
        {
            AssertNGZone("Enumerate Effective Windows Applications");
            // The parent walk matches GetEffectiveWindowsDesktops: one application filter for each
            // zone with a store, ordered from this zone toward the top of the chain.
            List<WindowsApplication.Filter> filtersToAdd = new List<WindowsApplication.Filter>();
            try
            {
                Zone current = this;
                while (current != null)
                {
                    Store store = null;
                    try
                    {
                        store = current.GetDzStore(false);
                    }
                    catch (ApplicationException)
                    {
                    }

                    if (store != null)
                    {
                        filtersToAdd.Add(WindowsApplication.GetFilter(store));
                    }

                    current = current.Parent as Zone;
                }
            }
            catch (COMException comEx)
            {
                throw new ApplicationException(string.Format("Failed to get effective Windows application rights. Reason: {0}", comEx.Message), comEx);
            }
            var filters = filtersToAdd.ToArray();
            return WindowsApplications.Create(filters);
        }
        #endregion

        #region Suite of SolraFen Network Access APIs
        /// <summary>
        /// Creates the network access.
        /// </summary>
        /// <returns>The new network access.</returns>
        public INetworkAccess CreateNetworkAccess()
        {
            AssertNGZone("Create Network Access");
            return NetworkAccess.Create(this, string.Empty);
        }

        /// <summary>
        /// Gets the network accesses.
        /// </summary>
        /// <returns>The network accesses of the zone.</returns>
        public INetworkAccesses GetNetworkAccesses()
        {
            AssertNGZone("Enumerate Network Accesses");
            // A failed store lookup yields NetworkAccesses.CreateEmpty() instead of an exception.
            Store dzStore = null;
            try
            {
                dzStore = GetDzStore(false);
            }
            catch (ApplicationException)
            {
            }
            if (dzStore != null)
            {
                var filter = NetworkAccess.GetFilter(dzStore);
                return NetworkAccesses.Create(filter);
            }
            return NetworkAccesses.CreateEmpty();
        }

        /// <summary>
        /// Gets the network access.
        /// </summary>
        /// <returns>The network access with the given name, or <c>null</c> if not found.</returns>
        public INetworkAccess GetNetworkAccess(string name)
        {
            AssertNGZone("Get Network Access");

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            // Null is returned when there is no store or no network access matches the name.
            INetworkAccess app = null;
            try
            {
                Store dzStore = null;
                try 
                {
                    dzStore = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                }
                if (dzStore != null)
                {
                    var operation = NetworkAccess.GetFilter(dzStore).NameEquals(name).FindOne();
                    if (operation != null)
                    {
                        app = NetworkAccess.Create(operation);
                    }
                }
            }
            catch (ObjectNotFoundException<Store> notFoundException)
            {
                throw new ApplicationException(
                    string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(notFoundException.Object.Zone.ADsPath)), 
                    notFoundException);
            }
            catch (COMException comEx)
            {
                // COM failures are reported with the requested name and the COM message.
                throw new ApplicationException(string.Format("Failed to get network access right {0}. Reason: {1}", name, comEx.Message), comEx);
            }

            return app;
        }

        /// <summary>
        /// Gets the effective network accesses.
        /// </summary>
        /// <returns>The network accesses of the zone and its parents.</returns>
        public INetworkAccesses GetEffectiveNetworkAccesses()
        {
            AssertNGZone("Enumerate Effective Network Accesses");
            // Same parent walk as the desktop and application variants: zones whose store lookup
            // throws ApplicationException are skipped, not fatal.
            List<NetworkAccess.Filter> filtersToAdd = new List<NetworkAccess.Filter>();
            try
            {
                Zone current = this;
                while (current != null)
                {
                    Store store = null;
                    try
                    {
                        store = current.GetDzStore(false);
                    }
                    catch (ApplicationException)
                    {
                    }

                    if (store != null)
                    {
                        filtersToAdd.Add(NetworkAccess.GetFilter(store));
                    }

                    current = current.Parent as Zone;
                }
            }
            catch (COMException comEx)
            {
                throw new ApplicationException(string.Format("Failed to get effective network access rights. Reason: {0}", comEx.Message), comEx);
            }
            var filters = filtersToAdd.ToArray();
            return NetworkAccesses.Create(filters);
        }
        #endregion
        #region Suite of computer precreation APIs
        /// <summary>
        /// Joins a service class and a host name with a slash; for example "cifs" and "PC01" give
        /// "cifs/PC01".
        /// </summary>
        private string ServiceNameFormat(string type, string name)
        {
            return String.Format("{0}/{1}", type, name);
        }
        /// <summary>
        /// Uses force false, with supportRodc true and licenseType Server from the defaults. A
        /// computer that already has a zone profile is therefore not deleted; see
        /// PrecreateComputerEx for when that profile makes the call throw.
        /// </summary>
        public IComputer PrecreateComputer(DirectoryEntry adComputerEntry, string[] spn, DirectoryEntry trustee)
        {
            return PrecreateComputerEx(adComputerEntry, spn, trustee, false);
        }

        /// <summary>
        /// Works on a computer that already exists in AD. It first checks whether the computer
        /// already has a zone profile. It then makes sure the attribute named by ATTR_DNS_HOST_NAME
        /// holds a DNS name, builds the SPN list, sets attributes for licenseType, enables the
        /// account and resets its password. Delegation to trustee happens only when ResetPassword
        /// returns true; otherwise the result is null.
        /// </summary>
        public IComputer PrecreateComputerEx(DirectoryEntry adComputerEntry, string[] spn, DirectoryEntry trustee, bool force, bool supportRodc = true, LicenseType licenseType = LicenseType.Server)
        {
            var computerCn = string.Empty;
            var computerDnsName = string.Empty;
            IComputer zoneComputer = null;

            // A null entry is rejected up front because every later step reads from or writes to
            // it.
            if (adComputerEntry == null)
            {
                throw new ApplicationException("The AD computer is null, we should provide an exist computer.");
            }

            try
            {
                // With force, any profile found is deleted before continuing. Without force, the
                // call throws MutliZonedComputerException unless the profile is a
                // hierarchical-zone computer whose ProfileADsPath is empty. Example: force false
                // and the found computer is an IHierarchicalZoneComputer with ProfileADsPath "",
                // so there is no throw and precreation goes on.
                var currentComputer = Cims.GetComputerByAdComputer(adComputerEntry);
                if (currentComputer != null)
                {
                    var hzComputer = currentComputer as IHierarchicalZoneComputer;
                    if (force)
                    {
                        currentComputer.Delete();
                    }
                    else if (hzComputer == null || !string.IsNullOrEmpty(hzComputer.ProfileADsPath))
                    {
                        throw new MutliZonedComputerException(adComputerEntry.Path,
                            string.Format("Computer {0} is already joined to zone {1}.",
                                currentComputer.CanonicalName,
                                currentComputer.Zone != null ? currentComputer.Zone.FullName : string.Empty));
                    }
                }
            }
            catch (ProfileNotFoundException)
            {
            }
            catch (NoGcException)
            {
                // With no global catalog the lookup cannot run, so the method logs a warning and
                // proceeds as if no profile exists; a ProfileNotFoundException above likewise
                // counts as no profile.
                Trace.Warning("No GC is available, assume there is no computer profiles found");
            }
            try
            {
                // The DNS name is read with "as string", so a missing or non-string value becomes
                // null and takes the derived-name branch.
                computerDnsName = adComputerEntry.GetProperties(ATTR_DNS_HOST_NAME).Value as string;
                if (String.IsNullOrEmpty(computerDnsName))
                {
                    // The name is derived from the first RDN of the distinguished name, with
                    // spaces and dots stripped, plus the domain taken from the entry's path.
                    // Example: if GetNameFromCN yields "App Srv.2" and the domain is corp.example,
                    // the result is AppSrv2.corp.example.
                    string adComputerDistinguishedName = adComputerEntry.GetProperties("distinguishedName").Value.ToString();
                    string adComputerDomain = DirectoryServices.GetDomainNameFromLdapPath(adComputerEntry.Path);
                    string adComputerName = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(adComputerDistinguishedName));
                    adComputerName = adComputerName.Replace(" ", String.Empty).Replace(".", String.Empty);
                    computerDnsName = String.Format("{0}.{1}", adComputerName, adComputerDomain);
                    // The derived name is saved to the AD object and committed at once, before the
                    // SPNs built from it are applied.
                    adComputerEntry.GetProperties(ATTR_DNS_HOST_NAME).Value = computerDnsName;
                    DirectoryEntryEx.CommitChanges(adComputerEntry);
                }
                // computerCn is read from the attribute named by ADOBJECT_ATTRIBUTE_NAME and feeds
                // the short-name SPNs and the error text. It is still empty in that text if a COM
                // failure occurs before this line.
                computerCn = adComputerEntry.GetProperties(ADOBJECT_ATTRIBUTE_NAME).Value.ToString();

                string[] types = { "afpserver", "cifs", "ftp", "host", "http", "ipp", "nfs" };

                List<String> spnList = new List<string>();
                // With no spn array, a default list pairs each of the seven service classes with
                // both the short name and the DNS name, giving 14 entries such as host/PC01 and
                // host/PC01.corp.example. A supplied array is copied with null and empty entries
                // removed, so an array of only empty strings gives an empty list, not the
                // defaults.
                if (spn == null)
                {
                    foreach (String type in types)
                    {
                        spnList.Add(ServiceNameFormat(type, computerCn));
                        spnList.Add(ServiceNameFormat(type, computerDnsName));
                    }
                }
                else
                {
                    foreach (String servicePrincipalName in spn)
                    {
                        spnList.Add(servicePrincipalName);
                    }
                    spnList.RemoveAll(str => String.IsNullOrEmpty(str));
                }

                // Attributes are set before the account is enabled. EnableComputer's return value
                // replaces adComputerEntry, so the password reset and delegation act on the entry
                // it returns.
                SetComputerAttribute(adComputerEntry, licenseType);
                adComputerEntry = EnableComputer(adComputerEntry, spnList);

                //Verify operations
                if (ResetPassword(adComputerEntry))
                {
                    // Delegation runs only after a successful reset; when ResetPassword returns
                    // false, the method returns null without throwing.
                    zoneComputer = DelegatePermission(adComputerEntry, trustee, force, supportRodc);
                }
            }
            catch (COMException comEx)
            {
                // A COM error from any step is wrapped with the computer name and reason.
                // DelegationException is wrapped separately so the message marks it as a
                // delegation failure.
                throw new ApplicationException(string.Format("Failed to create computer {0}.\r\nReason: {1}", computerCn, comEx.Message), comEx);
            }
            catch (DelegationException delegateEx)
            {
                throw new ApplicationException(string.Format("Failed to delegate adjoin permissions. {0}", delegateEx.Message), delegateEx);
            }

            return zoneComputer;
        }

        /// <summary>
        /// Add a new computer to the zone and enable the computer.
        /// </summary>
        /// <param name="containerEntry">The directory entry of the container that contains the zone computer, the zone computer will be added to. </param>
        /// <param name="cn">The computer name(CN) of the computer</param>
        /// <param name="dnsName">the dns host name of the computer</param>
        /// <param name="spn">the service principle name of the computer</param>
        /// <param name="trustee">the trustee of the delegated permissions </param>
        /// <returns>The associated zone computer object.</returns>
        public IComputer PrecreateComputer(DirectoryEntry containerEntry, 
                                            string cn,
                                            string dnsName,
                                            string[] spn, 
                                            DirectoryEntry trustee)
        {
            return PrecreateComputerEx(containerEntry, cn, dnsName, spn, trustee, false);
        }

        /// <summary>
        /// Creates a new computer object under containerEntry and then runs the same attribute,
        /// enable, reset and delegate sequence. A null return from CreateComputer yields a null
        /// result rather than an exception.
        /// </summary>
        public IComputer PrecreateComputerEx(DirectoryEntry containerEntry, 
                                            string cn,
                                            string dnsName,
                                            string[] spn, 
                                            DirectoryEntry trustee, 
                                            bool force, 
                                            bool supportRodc = true, 
                                            LicenseType licenseType = LicenseType.Server)
        {
            DirectoryEntry computerEntry = null;
            IComputer zoneComputer = null;

            // The SPN list is built from cn and dnsName before any directory work. It uses the
            // same 14-entry default and drops null or empty supplied entries, just as the overload
            // for an existing AD computer does.
            string[] types = { "afpserver", "cifs", "ftp", "host", "http", "ipp", "nfs" };

            List<String> spnList = new List<string>();
            if (spn == null)
            {
                foreach (String type in types)
                {
                    spnList.Add(ServiceNameFormat(type, cn));
                    spnList.Add(ServiceNameFormat(type, dnsName));
                }
            }
            else
            {
                foreach (String severvicePrincipalName in spn)
                {
                    spnList.Add(severvicePrincipalName);
                }
                spnList.RemoveAll(str => String.IsNullOrEmpty(str));
            }

            try
            {
                // The container is passed to CreateComputer by its distinguished name, not by its
                // ADsPath.
                string containerPath = containerEntry.GetProperties("distinguishedName").Value.ToString();
                // Create the new computer
                computerEntry = CreateComputer(dnsName, cn, containerPath, spnList);
                if (computerEntry != null)
                {
                    // After creation the steps match the other overload: set attributes for
                    // licenseType, enable with the SPN list, then reset the password and delegate
                    // only if the reset succeeds.
                    SetComputerAttribute(computerEntry, licenseType);

                    computerEntry = EnableComputer(computerEntry, spnList);

                    //Verify operations
                    if (ResetPassword(computerEntry))
                    {
                        // Here force reaches only DelegatePermission; no existing-profile lookup
                        // or delete is made before the computer is created.
                        zoneComputer = DelegatePermission(computerEntry, trustee, force, supportRodc);
                    }
                }
            }
            catch (COMException comEx)
            {
                // The error text names cn as passed by the caller, since no name is read back from
                // the directory in this overload.
                throw new ApplicationException(string.Format("Failed to create computer {0}.\r\nReason: {1}", cn, comEx.Message), comEx);
            }
            catch (DelegationException delegateEx)
            {
                throw new ApplicationException(string.Format("Failed to delegate adjoin permissions. {0}", delegateEx.Message), delegateEx);
            }

            return zoneComputer;
        }
        #endregion

        #region Multizone APIs
        /// <summary>
        /// Delegates with force false, which is passed on to AddComputerZone.
        /// </summary>
        public IHierarchicalZoneComputer PrecreateComputerZone(string dnsName, DirectoryEntry trustee)
        {
            return PrecreateComputerZoneEx(dnsName, trustee, false);
        }

        public IHierarchicalZoneComputer PrecreateComputerZoneEx(string dnsName, DirectoryEntry trustee, bool force)
        {
            // GetConnection is called first, before the computer zone is added; its return value
            // is not used.
            Cims.GetConnection();
            // The method relies on AddComputerZone returning a HierarchicalZoneComputer, since its
            // Zone.Schema is read right after.
            var pcomputerEntry = AddComputerZone(dnsName, force) as HierarchicalZoneComputer;
            String SidString = null;
            // The schema flag is true only for DALRIVIK_RFC_2307_3. It is passed to the user and
            // group SCP delegations, not to the role-assignment or time-update ones.
            Boolean bRfc2307_3 = pcomputerEntry.Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;
            // With no trustee, the computer zone is returned without any delegation.
            if (null != trustee)
            {
                SidString = DirectoryServices.GetStringSid(trustee);
                try
                {
                    // The four delegations run in order against the trustee's SID string. If one
                    // throws, the later ones are skipped and the earlier ones are not undone here.
                    DelegateMzUserScpsMgmt(pcomputerEntry, SidString, bRfc2307_3);
                    DelegateMzGroupScpsMgmt(pcomputerEntry, SidString, bRfc2307_3);
                    DelegateMzRoleAsgsMgmt(pcomputerEntry, SidString);
                    DelegateMzUpdateAsgTime(pcomputerEntry, SidString);
                }
                catch (DelegationException delegateEx)
                {
                    // Both DelegationException and ApplicationException are rewrapped in a new
                    // ApplicationException with a common prefix, keeping the original as the inner
                    // exception.
                    throw new ApplicationException(string.Format("Failed to delegate computer zone permissions. {0}", delegateEx.Message), delegateEx);
                }
                catch (ApplicationException appEx)
                {
                    throw new ApplicationException(string.Format("Failed to delegate computer zone permissions. {0}", appEx.Message), appEx);
                }
            }
            return pcomputerEntry;
        }

        /// <summary>
        /// Turns an existing zone computer into a computer zone: CreateComputerZone is called on
        /// it, then the same four delegations as PrecreateComputerZoneEx run when a trustee is
        /// given. The computer passed in must be a HierarchicalZoneComputer, since the cast result
        /// is used directly.
        /// </summary>
        public IHierarchicalZoneComputer PrecreateComputerZoneWithAdjoinComputer(IComputer computer, DirectoryEntry trustee)
        {
            var hzComputer = computer as HierarchicalZoneComputer;
            hzComputer.CreateComputerZone();
            String SidString = null;
            // The RFC 2307_3 check is taken from the computer's own zone, as in
            // PrecreateComputerZoneEx, and only the user and group SCP delegations receive it.
            Boolean bRfc2307_3 = hzComputer.Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;
            if (null != trustee)
            {
                SidString = DirectoryServices.GetStringSid(trustee);
                try
                {
                    DelegateMzUserScpsMgmt(hzComputer, SidString, bRfc2307_3);
                    DelegateMzGroupScpsMgmt(hzComputer, SidString, bRfc2307_3);
                    DelegateMzRoleAsgsMgmt(hzComputer, SidString);
                    DelegateMzUpdateAsgTime(hzComputer, SidString);
                }
                catch (DelegationException delegateEx)
                {
                    throw new ApplicationException(string.Format("Failed to delegate computer zone permissions. {0}", delegateEx.Message), delegateEx);
                }
                catch (ApplicationException appEx)
                {
                    throw new ApplicationException(string.Format("Failed to delegate computer zone permissions. {0}", appEx.Message), appEx);
                }
            }
            return hzComputer;
        }
        #endregion
    }
}
