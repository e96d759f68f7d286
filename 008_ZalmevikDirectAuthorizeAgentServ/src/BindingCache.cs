/*
 * Keeps one shared cache of Active Directory bindings for the local forest and for each forest it
 * trusts, and records per forest and per domain whether binding succeeded. Reload builds a
 * complete new set of forests and swaps it in under m_mutex. It must run once before UsingDomain,
 * UsingForest and Refresh, which throw until it has. Callers reach bindings through the Using and
 * Foreach methods, and a callback that fails with a disconnection flags its forest or domain down.
 * Refresh later rebuilds only the flagged forests and moves the new bindings into the cached
 * objects. Replaced bindings are disposed after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// Static, so the whole service shares one cache. Every member that reads or writes the forest
    /// map takes m_mutex, either directly or through FindDomain.
    /// </summary>
    public static class BindingCache
    {
        /// <summary>
        /// Cached state for one forest: its global catalog binding, the ADForest that callbacks
        /// receive, and its domains keyed by the string from ADDomain.ToString. IsConnected only
        /// shows whether the global catalog bind succeeded, or false after MarkForestDown; each
        /// domain keeps its own flag.
        /// </summary>
        class Forest : IDisposable
        {
            public string Name
            {
                get; set;
            }

            public bool IsConnected
            {
                get; set;
            }

            public ADForest AdForest
            {
                get; set;
            }

            public DirectoryEntry ForestBinding
            {
                get; set;
            }

            /// <summary>
            /// Keyed by the same string stored in each Domain's Name. Refresh replaces the whole
            /// dictionary rather than editing its entries.
            /// </summary>
            public Dictionary<string, Domain> Domains
            {
                get; set;
            }

            public override string ToString()
            {
                return Name;
            }

            void ThrowIfDisposed()
            {
                if (m_isDisposed)
                    throw new ObjectDisposedException("Forest");
            }

            /// <summary>
            /// The public call releases the owned objects and suppresses the finalizer, which would
            /// otherwise run Dispose(false) and release nothing.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~Forest()
            {
                Dispose(false);
            }

            /// <summary>
            /// Runs its body once; m_isDisposed makes later calls do nothing. On the finalizer path
            /// the managed members are left alone because they may already have been finalized.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!m_isDisposed)
                {
                    if (disposing)
                    {
                        // Release all managed resources.
                        if (ForestBinding != null)
                            ForestBinding.Dispose();
                        ForestBinding = null;

                        if (AdForest != null)
                            AdForest.Dispose();
                        AdForest = null;

                        if (Domains != null)
                        {
                            foreach (Domain d in Domains.Values)
                                d.Dispose();

                            Domains.Clear();
                        }
                    }

                    m_isDisposed = true;
                }
            }

            private bool m_isDisposed = false;
        }

        /// <summary>
        /// Cached state for one domain: a serverless RootDSE binding and a server binding to the
        /// domain's own directory entry. IsConnected is true only when ReloadForest made both
        /// binds. MarkDomainDown sets it false and detaches both bindings.
        /// </summary>
        class Domain : IDisposable
        {
            public string Name
            {
                get; set;
            }

            // we save this mainly for diagnostic purpose
            public string NetBiosName
            {
                get; set;
            }

            public bool IsConnected
            {
                get; set;
            }

            public DirectoryEntry ServerBinding
            {
                get; set;
            }

            public DirectoryEntry ServerlessBinding
            {
                get; set;
            }

            public override string ToString()
            {
                return Name;
            }

            void ThrowIfDisposed()
            {
                if (m_isDisposed)
                    throw new ObjectDisposedException("Domain");
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~Domain()
            {
                Dispose(false);
            }

            /// <summary>
            /// Nulls each binding after disposing it. If MarkDomainDown has already taken them, the
            /// null checks leave nothing to dispose twice.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!m_isDisposed)
                {
                    if (disposing)
                    {
                        // Release all managed resources.
                        if (ServerBinding != null)
                            ServerBinding.Dispose();
                        ServerBinding = null;

                        if (ServerlessBinding != null)
                            ServerlessBinding.Dispose();
                        ServerlessBinding = null;
                    }

                    m_isDisposed = true;
                }
            }

            private bool m_isDisposed = false;
        }

        /// <summary>
        /// Keyed by forest name with the default case-sensitive comparer, unlike the
        /// case-insensitive domain lookups elsewhere. Reload replaces the whole dictionary; Refresh
        /// adds forests and rewrites existing Forest objects in place.
        /// </summary>
        private static Dictionary<string, Forest> m_forests = new Dictionary<string, Forest>();

        /// <summary>
        /// Guards m_forests, m_defaultBinding, m_localForest and m_initialized. Callbacks and bind
        /// attempts run outside it, so slow directory calls don't block other threads reading the
        /// cache.
        /// </summary>
        private static readonly object m_mutex = new object();

        /// <summary>
        /// RootDSE binding to the default LDAP server, or null when that bind failed. Only Reload
        /// sets it, and the next Reload disposes the old one.
        /// </summary>
        private static DirectoryEntry m_defaultBinding;

        /// <summary>
        /// Name of the forest Reload connected to without a name argument. UsingForest falls back
        /// to it when given a null or empty name.
        /// </summary>
        private static string m_localForest;

        /// <summary>
        /// Return code DsGetDcName gives on success.
        /// </summary>
        private const int  ERROR_SUCCESS = 0;

        /// <summary>
        /// Locates a domain controller. On success it returns ERROR_SUCCESS and writes a pointer to
        /// a native buffer that must be released with NetApiBufferFree; GetNetBiosName uses it to
        /// get a domain's flat name.
        /// </summary>
        [DllImport("Netapi32.dll"
         , CharSet = CharSet.Auto
         , SetLastError = true)]
        internal static extern int DsGetDcName( [MarshalAs(UnmanagedType.LPTStr)] string      computerName
                                     ,[MarshalAs(UnmanagedType.LPTStr)] string      domainName
                                     ,IntPtr                                        domainGuid
                                     ,[MarshalAs(UnmanagedType.LPTStr)] string    siteName
                                     ,[MarshalAs(UnmanagedType.U4)]     DSGETDCNAME_FLAGS  flags
                                     , out IntPtr                         pDomainControllerInfo );   

        /// <summary>
        /// Releases buffers allocated by Netapi32 calls. GetNetBiosName calls it in a finally
        /// block, so the buffer is freed even when marshaling throws.
        /// </summary>
        [DllImport( "Netapi32.dll"
                  , SetLastError = true )]
        private static extern int NetApiBufferFree( IntPtr Buffer );

        /// <summary>
        /// Managed mirror of the native result record. Sequential layout keeps the field order,
        /// Marshal.PtrToStructure reads it from the returned pointer, and only DomainName is used
        /// here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DOMAIN_CONTROLLER_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerAddress;
            public UInt32 DomainControllerAddressType;
            public Guid DomainGuid;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string DnsForestName;
            public UInt32 Flags;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string DcSiteName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string ClientSiteName;
        }

        /// <summary>
        /// Bit flags for the flags argument of DsGetDcName; members are combined with bitwise OR.
        /// </summary>
        [Flags]
        public enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY            = 0x00000001 ,
            DS_DIRECTORY_SERVICE_REQUIRED   = 0x00000010 ,
            DS_DIRECTORY_SERVICE_PREFERRED  = 0x00000020 ,
            DS_GC_SERVER_REQUIRED           = 0x00000040 ,
            DS_PDC_REQUIRED                 = 0x00000080 ,
            DS_BACKGROUND_ONLY              = 0x00000100 ,
            DS_IP_REQUIRED                  = 0x00000200 ,
            DS_KDC_REQUIRED                 = 0x00000400 ,
            DS_TIMESERV_REQUIRED            = 0x00000800 ,
            DS_WRITABLE_REQUIRED            = 0x00001000 ,
            DS_GOOD_TIMESERV_PREFERRED      = 0x00002000 ,
            DS_AVOID_SELF                   = 0x00004000 ,
            DS_ONLY_LDAP_NEEDED             = 0x00008000 ,
            DS_IS_FLAT_NAME                 = 0x00010000 ,
            DS_IS_DNS_NAME                  = 0x00020000 ,
            DS_TRY_NEXTCLOSEST_SITE         = 0x00040000 ,
            DS_DIRECTORY_SERVICE_6_REQUIRED = 0x00080000 ,
            DS_RETURN_DNS_NAME              = 0x40000000 ,
            DS_RETURN_FLAT_NAME             = 0x80000000 ,
        }

        /// <summary>
        /// Runs action on the ADDomain for domainName, outside the lock. Throws
        /// DisconnectedException when the cache is not loaded or the domain is flagged down, and a
        /// plain Exception when no cached domain has that name. A callback failure counted as a
        /// disconnection marks the domain down and is rethrown wrapped in DisconnectedException;
        /// other exceptions pass through unchanged.
        /// </summary>
        public static void UsingDomain( string domainName, Action<ADDomain> action)
        {
            ThrowIfNotInitialized();

            ADDomain ad = GetDomain(domainName);

            try
            {
                action( ad );
            }
            catch( Exception ex)
            {
                // ExceptionHandler decides which failures count as a lost connection; anything
                // else is treated as an ordinary error of the callback.
                if (ExceptionHandler.IsDisconnectedException(ex))
                {
                    // Flagging the domain and dropping its bindings makes IsDomainConnected report
                    // false, and lets the next Refresh rebuild its forest.
                    MarkDomainDown( domainName );
                    throw new DisconnectedException(ex.Message, ex);
                }

                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Selects a forest by a domain name, not by a forest name: it takes the first cached
        /// forest that holds a domain whose name matches case-insensitively. Passing a child
        /// domain's name, for example, runs action with the name of the forest that contains it,
        /// which can differ from the argument.
        /// </summary>
        public static void UsingForest( string forestDomainName, Action<string, ADForest> action)
        {
            ThrowIfNotInitialized();

            Forest fs = null;

            lock (m_mutex)
            {
                // The fallback local forest name is then matched against domain names like any
                // other input.
                if (String.IsNullOrEmpty(forestDomainName))
                    forestDomainName = m_localForest;

                foreach (Forest f in m_forests.Values)
                {
                    foreach (Domain d in f.Domains.Values)
                    {
                        if (String.Equals(d.Name, forestDomainName, StringComparison.OrdinalIgnoreCase))
                        {
                            // A match inside a disconnected forest throws at once instead of
                            // searching the remaining forests.
                            if (!f.IsConnected)
                                throw new DisconnectedException(SafeFormat.Format("Forest {0} is not connected", f.Name));
                            fs = f;
                            // This break only leaves the domain loop; the check below leaves the
                            // forest loop.
                            break;
                        }
                    }

                    if (fs != null)
                    {
                        break;
                    }                    
                }
                // An unknown name raises a plain Exception, while a flagged forest raises
                // DisconnectedException, so callers can tell the two apart.
                if (fs == null)
                    throw new Exception(SafeFormat.Format("No such domain {0}", forestDomainName));
            }
                    
            try
            {
                // The callback runs outside the lock, so other threads can read and update the
                // cache while it works.
                action( fs.Name, fs.AdForest );
            }
            catch( Exception ex)
            {
                if (ExceptionHandler.IsDisconnectedException(ex))
                {
                    // Only the forest flag changes; its bindings stay until Refresh replaces them.
                    MarkForestDown( fs.Name );
                    throw new DisconnectedException(ex.Message, ex);
                }

                throw;
            }
        }

        /// <summary>
        /// Calls action for each connected forest in a snapshot of the cache, without checking
        /// initialization; before the first Reload the snapshot is empty and nothing runs. Failures
        /// never escape: a disconnection flags that forest down, any other exception is dropped
        /// without logging, and the loop moves on to the next forest.
        /// </summary>
        public static void ForeachForest( Action<string, ADForest> action )
        {
            List<Forest> forests;

            lock(m_mutex)
            {
                // Copying the values under the lock lets the loop run unlocked, and the copy stays
                // valid if Reload swaps m_forests or Refresh adds a forest meanwhile.
                forests = new List<Forest>(m_forests.Values);
            }

            foreach( Forest f in forests )
            {
                if (!f.IsConnected)
                {
                    Log.Verbose("Skipping forest {0} because it isn't connected", f);
                    continue;
                }

                try
                {
                    action( f.Name, f.AdForest );
                }
                catch( Exception ex)
                {
                    // Invalidate binding if the connection to the agent is lost
                    if (ExceptionHandler.IsDisconnectedException(ex))
                    {
                        MarkForestDown( f.Name );
                    }
                }
            }
        }

        /// <summary>
        /// Calls action for each domain the given ADForest enumerates, if that domain is also
        /// cached and flagged connected; names from ADDomain.ToString are compared
        /// case-insensitively. Errors never escape: a disconnection marks the domain down, anything
        /// else is logged verbosely, and the loop continues.
        /// </summary>
        public static void ForeachDomain( ADForest adForest, Action<ADDomain> action )
        {
            foreach(ADDomain ad in adForest.Domains)
            {
                // FindDomain searches every cached forest, not only adForest, so the flag checked
                // is that of the first cached domain with this name.
                Domain d = FindDomain(ad.ToString());
                if (d == null)
                {
                    Zalmevik.Cfw.Log.Verbose("Skipping domain {0} because it is not cached", ad.ToString());
                    continue;
                }

                if (!d.IsConnected)
                {
                    Log.Verbose("Skipping domain {0} because it isn't connected", d);
                    continue;
                }

                try
                {
                    action(ad);
                }
                catch ( Exception ex )
                {
                    // Invalidate binding if the connection to the agent is lost
                    if(ExceptionHandler.IsDisconnectedException(ex))
                    {
                        // Remove the binding cache so that the next access will re-load the bindings
                        MarkDomainDown(d.Name);
                        continue;
                    }

                    Log.Verbose("Problem processing for domain {0}: {1}", d, ex);
                    continue;
                }
            }
        }

        /// <summary>
        /// Applies ForeachDomain to each connected forest in a snapshot, the local forest included.
        /// Domains of a forest flagged down are skipped even if their own flags are still true.
        /// </summary>
        public static void ForeachTrustedDomain( Action<ADDomain> action )
        {
            List<Forest> forests;

            lock(m_mutex)
            {
                forests = new List<Forest>(m_forests.Values);
            }

            foreach( Forest f in forests )
            {
                if (!f.IsConnected)
                {
                    Log.Verbose("Skipping forest {0} because it isn't connected", f.Name);
                    continue;
                }
                ForeachDomain(f.AdForest, action);                
            }
        }

        /// <summary>
        /// Reloads the entire cache, even if bindings already exist in the cache
        /// </summary>
        public static void Reload()
        {
            // Builds a complete new set of forests before touching shared state, so readers see
            // either the old cache or the new one. A failed default LDAP bind or trusted forest is
            // tolerated. A failed connection to the local forest or its global catalog throws and
            // leaves the existing cache in place.
            Log.Verbose("Reloading binding cache");

            // Attach to the local default partition. It does not use the adag cache.
            DirectoryEntry defaultBinding = null;
            // This bind is best effort: on failure the entry is disposed, and m_defaultBinding
            // becomes null at the swap.
            try
            {
                defaultBinding = DirectoryEntryHelper.GetDirectoryEntry("LDAP://RootDSE"
                                                                      , null    // username
                                                                      , null    // password
                                                                      , AuthenticationTypes.Secure );
                TryBindDirectoryEntry(defaultBinding);
                Log.Verbose("Bound to default ldap ({0})", "LDAP://RootDSE");
            }
            catch (Exception ex)
            {
                Log.Verbose("Unable to connect to default LDAP: {0}", ex.Message);

                if (defaultBinding != null)
                {
                    defaultBinding.Dispose();
                    defaultBinding = null;
                }
            }

            Dictionary<string, Forest> forests = new Dictionary<string, Forest>();

            // The ADForest created without a name is treated as the local forest. Its ToString
            // value becomes both the key of the first entry and m_localForest.
            ADForest adForest     = ADForest.CreateInstance();
            adForest.Connect();
            string   forestName   = adForest.ToString();
            Log.Verbose("Connected to {0} ({1})", forestName, adForest.ServerHostName );

            Forest forest;
            try
            {
                forest = ReloadForest(forestName, adForest);
            }
            catch(Exception)
            {
                // ReloadForest takes no ownership when it throws, so the ADForest is disposed here
                // before rethrowing.
                adForest.Dispose();
                throw;
            }

            try
            {
                // Added before the connection check, so the catch below also disposes it when that
                // check throws.
                forests[forestName] = forest;

                // A forest whose global catalog bind failed comes back disconnected with no
                // domains. For the local forest that aborts the whole reload.
                if (!forest.IsConnected)
                {
                    throw new ZalmevikException(string.Format( "Failed to connect to the local forest: {0}", forestName));
                }

                try
                {
                    // Each trusted forest loads independently; a failure becomes a disconnected
                    // placeholder instead of ending the loop.
                    foreach(ADForestTrustRelation tr in adForest.TrustRelations)
                    {
                        ADForest trustForest = null;
                        try
                        {
                            trustForest = ADForest.CreateInstance( tr.TargetName );
                            forest = ReloadForest( tr.TargetName, trustForest );
                        }
                        catch( Exception ex )
                        {
                            Log.Verbose( "Unable to reload forest {0}: {1}", tr.TargetName, ex );

                            // The placeholder keeps the trusted forest visible as disconnected,
                            // with an empty domain map that other loops can iterate. Because its
                            // flag is false, Refresh will try to build it again.
                            forest = new Forest()
                            {
                                Name        = tr.TargetName,
                                IsConnected = false,
                                Domains     = new Dictionary<string, Domain>()
                            };

                            if (trustForest != null)
                                trustForest.Dispose();
                        }
                        // Both the loaded forest and the placeholder are named tr.TargetName, so
                        // the trust target is the key.
                        forests[forest.Name] = forest;
                    }
                }
                catch(Exception ex)
                {
                    Log.Verbose( "Unable to reload forest trusts: {0}", ex );
                    // continue forward with what we got
                }
            }
            catch(Exception)
            {
                // Disposes every forest built so far, including trusted ones added before the
                // failure, so their bindings are released when the reload aborts.
                foreach(Forest f in forests.Values)
                {
                    f.Dispose();
                }
                throw;
            }

            Dictionary<string, Forest> oldForests;
            DirectoryEntry oldDefaultBinding;

            // This swap is the only place m_initialized becomes true. Until a Reload reaches it,
            // the Using methods and Refresh throw, and the connection queries return false.
            lock(m_mutex)
            {
                // swap out new guys.
                oldForests = m_forests;
                oldDefaultBinding = m_defaultBinding;
                m_forests          = forests;
                m_defaultBinding   = defaultBinding;
                m_localForest      = forestName;
                m_initialized      = true;
                foreach( Forest f in forests.Values)
                {
                    Log.Verbose( f.IsConnected ? "Forest {0} is connected" : "Forest {0} is not connected"
                               , f.Name );
                    foreach( Domain d in f.Domains.Values )
                    {
                        Log.Verbose( d.IsConnected ? "Domain {0} is connected" : "Domain {0} is not connected"
                                   , d.Name   );
                    }
                }
            }

            // dispose old one outside the lock to avoid lock competition
            if (oldForests != null)
            {
                // Each old Forest owns its bindings, so disposing it releases its ADForest, its
                // global catalog binding and all of its domain bindings.
                foreach( Forest old in oldForests.Values )
                    old.Dispose();
            }

            if (oldDefaultBinding != null)
                oldDefaultBinding.Dispose();
        }

        /// <summary>
        /// Reloads any existing bindings, if the old binding is disconnected, a new binding is created.
        /// If these are bindings that needto be changed, they are disposed.
        /// </summary>
        public static void Refresh()
        {
            // Rebuilds only forests that are flagged down or have a domain flagged down; other
            // forests keep their bindings. For example, a connected forest with one connected and
            // one disconnected domain is reloaded as a whole, so both domains get fresh bindings.
            // Forests are probed from a snapshot outside the lock and merged into the live cache
            // under it.
            ThrowIfNotInitialized();

            Log.Verbose("Attempting to reconnect any disconnected bindings");
            // Don't update the cache if we don't have to since we are holding
            // a lock
            bool allConnected = true;

            List<Forest> forests;

            lock(m_mutex)
            {
                forests = new List<Forest>( m_forests.Values );
            }

            List<Forest> newForests = new List<Forest>();

            foreach( Forest oldForest in forests )
            {
                bool forestValid = true;

                // A disconnected forest is rebuilt even if all its domain flags are still true.
                if (!oldForest.IsConnected)
                {
                    forestValid = false;
                }
                else
                {
                    foreach( Domain oldDomain in oldForest.Domains.Values)
                    {
                        if (!oldDomain.IsConnected)
                        {
                            forestValid = false;
                            break;
                        }
                    }
                }

                if (forestValid)
                {
                    Log.Verbose("Forest {0} and its domains are all still connected", oldForest.Name);
                    continue;
                }

                Log.Verbose("Forest {0} or one of its domains is not connected", oldForest.Name);
                allConnected = false;

                ADForest adForest = null;
                try
                {
                    // CreateInstance with a name targets that forest. If it or Connect throws, the
                    // forest is left out of newForests and keeps its old, flagged state in the
                    // cache.
                    adForest = ADForest.CreateInstance(oldForest.Name);
                    adForest.Connect();
                }
                catch(Exception ex)
                {
                    Log.Verbose("Unable to establish new forest binding for {0}: {1}", oldForest.Name, ex);
                    if (adForest != null)
                        adForest.Dispose();

                    // Keep going and don't add this forest in the cache.
                    continue;
                }

                Log.Verbose("Established new forest binding for {0}", oldForest.Name);

                Forest newForest;
                try
                {
                    // ReloadForest catches bind failures itself, so the rebuilt forest may still
                    // be disconnected. It is merged anyway, and its flags replace the old ones.
                    newForest = ReloadForest(oldForest.Name, adForest);
                }
                catch(Exception)
                {
                    adForest.Dispose();
                    throw;
                }
                newForests.Add(newForest);
            }

            // Also reached when every reconnect attempt failed; the merge then has nothing to
            // apply.
            if (allConnected)
            {
                Log.Verbose("All bindings are already connected");
                return;
            }

            // Old objects are collected under the lock and disposed after it, as Reload does with
            // whole forests.
            List<Zalmevik.Cfw.DirectoryServices.ActiveDirectory.ADForest> oldADForests = new List<Zalmevik.Cfw.DirectoryServices.ActiveDirectory.ADForest>();
            List<System.DirectoryServices.DirectoryEntry> oldDirectoryEntries = new List<System.DirectoryServices.DirectoryEntry>();

            lock(m_mutex)
            {
                // evaluated new forests and see what is different.
                foreach(Forest newForest in newForests)
                {
                    Forest oldForest;
                    // A name can be missing from the live map only if a Reload replaced the
                    // dictionary after the snapshot; the rebuilt forest is then added as it is,
                    // and nothing is disposed.
                    if (!m_forests.TryGetValue(newForest.Name, out oldForest))
                    {
                        // this is an entirely new forest
                        Log.Verbose("Forest {0} is newly detected", newForest.Name);

                        m_forests[newForest.Name] = newForest;
                        continue;
                    }

                    if (newForest.IsConnected)
                    {
                        if (oldForest.IsConnected)
                            Log.Verbose("Forest {0} is still connected", oldForest.Name);
                        else
                            Log.Verbose("Forest {0} is now connected", oldForest.Name);
                    }
                    else
                    {
                        if (oldForest.IsConnected)
                            Log.Verbose("Forest {0} is now disconnected", oldForest.Name);
                        else
                            Log.Verbose("Forest {0} is still disconnected", oldForest.Name);
                    }

                    // These comparisons only log what changed; the new domain map replaces the old
                    // one below either way.
                    foreach( Domain newDomain in newForest.Domains.Values)
                    {
                        // this is a new domain in this known forest
                        if (!oldForest.Domains.ContainsKey(newDomain.Name))
                        {
                            if (newDomain.IsConnected)
                                Log.Verbose("Domain {0} is newly detected connected domain", newDomain.Name);
                            else
                                Log.Verbose("Domain {0} is newly detected disconnected domain", newDomain.Name);
                        }
                    }

                    foreach(Domain oldDomain in oldForest.Domains.Values)
                    {
                        Domain newDomain;
                        if (!newForest.Domains.TryGetValue(oldDomain.Name, out newDomain))
                        {
                            // this no longer exists
                            Log.Verbose("Domain {0} is no longer valid", oldDomain.Name);
                        }
                        else
                        {
                            if (newDomain.IsConnected)
                            {
                                if (oldDomain.IsConnected)
                                    Log.Verbose("Domain {0} is still connected", oldDomain.Name);
                                else
                                    Log.Verbose("Domain {0} is now connected", oldDomain.Name);
                            }
                            else
                            {
                                if (oldDomain.IsConnected)
                                    Log.Verbose("Domain {0} is now disconnected", oldDomain.Name);
                                else
                                    Log.Verbose("Domain {0} is still disconnected", oldDomain.Name);
                            }
                        }
                    }

                    // remember old ones for dispose
                    oldADForests.Add(oldForest.AdForest);
                    oldDirectoryEntries.Add(oldForest.ForestBinding);
                    foreach (Domain oldDomain in oldForest.Domains.Values)
                    {
                        // MarkDomainDown may already have nulled these bindings; null entries are
                        // skipped at disposal.
                        oldDirectoryEntries.Add(oldDomain.ServerBinding);
                        oldDirectoryEntries.Add(oldDomain.ServerlessBinding);
                    }

                    // this is an existing forest, point cache to new one.
                    oldForest.IsConnected = newForest.IsConnected;
                    // The cached Forest object is kept and only its members are swapped, so the
                    // dictionary entry and snapshots other methods hold see the new bindings.
                    oldForest.AdForest    = newForest.AdForest;
                    oldForest.ForestBinding = newForest.ForestBinding;
                    oldForest.Domains     = newForest.Domains;
                }
            }

            // dispose old objects outside the lock to avoid lock competition
            foreach(ADForest adForest in oldADForests)
            {
                // Each disposal is guarded on its own, so one failure doesn't stop the rest from
                // being disposed.
                if (adForest == null)
                    continue;

                try
                {
                    adForest.Dispose();
                }
                catch( Exception ex )
                {
                    Log.Verbose("Unable to dispose ADForest {0}: {1}", adForest, ex);
                }
            }
            foreach(DirectoryEntry de in oldDirectoryEntries)
            {
                if (de == null)
                    continue;
                try
                {
                    de.Dispose();
                }
                catch ( Exception ex )
                {
                    Log.Verbose("Unable to dispose DirectoryEntry {0}: {1}", de.Path, ex);
                }
            }
        }

        /// <summary>
        /// True only when the cache is loaded, a domain with that name exists (case-insensitive),
        /// and both the domain and its forest are flagged connected; the first matching domain
        /// decides.
        /// </summary>
        public static bool IsDomainConnected( string domainName )
        {
            lock(m_mutex)
            {
                if (!m_initialized)
                    return false;

                foreach( Forest f in m_forests.Values)
                {
                    foreach( Domain d in f.Domains.Values)
                    {
                        if (String.Equals(domainName, d.Name, StringComparison.OrdinalIgnoreCase))
                            return f.IsConnected && d.IsConnected;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Counts cached domains whatever their connection state; before the first Reload the map
        /// is empty, so this returns false.
        /// </summary>
        public static bool IsDomainExisting( string domainName )
        {
            return FindDomain(domainName) != null;
        }

        /// <summary>
        /// Maps a NetBIOS name back to the cached DNS domain name, comparing case-insensitively. A
        /// match on a disconnected domain throws DisconnectedException instead of returning, and no
        /// match returns null. ReloadForest looks the NetBIOS name up only for domains that bound
        /// fully, so other domains hold null.
        /// </summary>
        public static string GetDomainByNetBiosName(string netbios)
        {
            lock(m_mutex)
            {
                foreach( Forest f in m_forests.Values)
                {
                    foreach( Domain d in f.Domains.Values)
                    {
                        if (String.Equals(d.NetBiosName, netbios, StringComparison.OrdinalIgnoreCase ))
                        {
                            if (!d.IsConnected)
                                throw new DisconnectedException(SafeFormat.Format("Domain {0} is not connected", d.Name));
                            return d.Name;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True, if the cache has been initialized
        /// </summary>
        public static bool IsInitialized()
        {
            lock(m_mutex)
            {
                return m_initialized;
            }
        }

        /// <summary>
        /// False before the first Reload or if any forest or domain is flagged down. A forest with
        /// no domains counts only by its own flag.
        /// </summary>
        public static bool AreAllBindingsConnected()
        {
            lock(m_mutex)
            {
                if (!m_initialized)
                    return false;

                foreach( Forest f in m_forests.Values)
                {
                    if (!f.IsConnected)
                        return false;

                    foreach( Domain d in f.Domains.Values)
                    {
                        if (!d.IsConnected)
                            return false;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Reading NativeObject forces the DirectoryEntry, which otherwise binds lazily, to connect
        /// now. A bad path or unreachable server throws here instead of at first use; the value
        /// read is discarded.
        /// </summary>
        public static void TryBindDirectoryEntry(DirectoryEntry de)
        {
            object o = de.NativeObject;
            Log.Verbose("Successfully bound to DirectoryEntry: {0}", de.Path);
        }


        /// <summary>
        /// Copies names and flags into diagnostic objects under the lock, so the result is a
        /// consistent snapshot that holds no bindings.
        /// </summary>
        public static BindingDiagnostics GetDiagnostics()
        {
            lock(m_mutex)
            {
                List<ForestDiagnostics> forestDiagnostics = new List<ForestDiagnostics>();

                if (m_forests != null)
                {
                    foreach(Forest f in m_forests.Values)
                    {
                        List<DomainDiagnostics> domainDiagnostics = new List<DomainDiagnostics>();

                        foreach(Domain d in f.Domains.Values)
                        {
                            domainDiagnostics.Add( new DomainDiagnostics()
                                  {
                                      DomainName   = d.Name,
                                      NetBiosName  = d.NetBiosName,
                                      IsConnected  = d.IsConnected
                                  } );
                        }

                        forestDiagnostics.Add( new ForestDiagnostics()
                            {
                                ForestName        = f.Name,
                                IsConnected       = f.IsConnected,
                                DomainDiagnostics = domainDiagnostics
                            } );
                    }
                }

                return new BindingDiagnostics()
                {
                    ForestDiagnostics = forestDiagnostics
                };
            }
        }

        /// <summary>
        /// Reloads the cache for the given forest
        /// </summary>
        private static Forest ReloadForest(string forestName, ADForest adForest)
        {
            // Builds a new Forest from scratch for one forest; bind failures are caught and logged
            // rather than thrown. If the global catalog bind fails, the result is disconnected
            // with no domains; otherwise each domain adForest enumerates gets an entry. The
            // returned Forest owns adForest and every binding placed in it.
            Log.Verbose("Reloading binding cache for forest {0}", forestName);

            DirectoryEntry forestBinding = null;
            bool gcConnected = false;
            Dictionary<string, Domain> domains = new Dictionary<string, Domain>();

            try
            {
                forestBinding = CreateForestBinding(forestName);
                string serverName = GetServerName(forestBinding);
                Log.Verbose("Bound to Global Catalog {0} ({1})", forestName, serverName);
                gcConnected = true;
                // The bound server's host name is handed to the ADForest as its
                // DefaultGlobalCatalog.
                adForest.DefaultGlobalCatalog = serverName;
            }
            catch (Exception ex)
            {
                Log.Verbose("Unable to bind to Global Catalog for forest {0}: {1}", forestName, ex);
            }

            // Domains load only after a global catalog bind; without it any partial binding is
            // disposed, and Domains stays empty.
            if (!gcConnected)
            {
                if (forestBinding != null)
                {
                    forestBinding.Dispose();
                    forestBinding = null;
                }
            }
            else
            {
                foreach (ADDomain ad in adForest.Domains)
                {
                    string domainName = ad.ToString();

                    Log.Verbose("Reloading binding cache for domain {0}", domainName);

                    DirectoryEntry serverlessBinding = null;
                    DirectoryEntry serverBinding = null;
                    bool serverlessBound = false;
                    bool serverBound = false;
                    try
                    {
                        // The serverless bind puts only the domain name in the RootDSE path. The
                        // server bind is attempted only if the serverless bind succeeds.
                        serverlessBinding = CreateServerlessBinding(ad.ToString());
                        serverlessBound = true;
                        Log.Verbose("Bound to domain {0} ({1})", ad, GetServerName(serverlessBinding));
                    }
                    catch(Exception ex)
                    {
                        Log.Verbose("Unable to serverless-bind to domain {0}: {1}", ad, ex);
                    }

                    if (serverlessBound)
                    {
                        try
                        {
                            serverBinding = CreateServerBinding(ad);
                            serverBound = true;
                            Log.Verbose("Bound to domain {0} ({1})", ad, serverBinding.Path);
                        }
                        catch(Exception ex)
                        {
                            Log.Verbose("Unable to server-bind to domain {0}: {1}", ad, ex);
                        }
                    }

                    string netbiosName = null;
                    bool connected;
                    // A domain counts as connected only with both bindings. A single successful
                    // bind is disposed, so a disconnected Domain holds neither.
                    if (serverlessBound && serverBound)
                    {
                        connected = true;
                        // The NetBIOS lookup can still yield null; that does not change the
                        // connected flag.
                        netbiosName = GetNetBiosName(domainName);
                    }
                    else 
                    {
                        connected = false;
                        if (serverlessBinding != null)
                        {
                            serverlessBinding.Dispose();
                            serverlessBinding = null;
                        }
                        if (serverBinding != null)
                        {
                            serverBinding.Dispose();
                            serverBinding = null;
                        }
                    }
                    // Indexer assignment means a repeated domain name keeps only the last entry.
                    domains[domainName] = new Domain()
                    {
                           Name                 = domainName,
                           NetBiosName          = netbiosName,
                           ServerBinding        = serverBinding,
                           ServerlessBinding    = serverlessBinding,
                           IsConnected          = connected
                    };
                }
            }

            return new Forest()
            {
                Name               = forestName,
                IsConnected        = gcConnected,
                AdForest           = adForest,
                ForestBinding      = forestBinding,
                Domains            = domains
            };
        }

        /// <summary>
        /// Asks the domain controller locator about a domain given by its DNS name and requests the
        /// flat name back, so DomainName in the result holds the NetBIOS name. Returns null and
        /// logs an error when the call fails or throws. The native buffer is freed whenever it was
        /// allocated.
        /// </summary>
        static string GetNetBiosName(string domainDnsName)
        {
            string netbiosName = null;
            DOMAIN_CONTROLLER_INFO dci;
            IntPtr pDomainControllerInfo = IntPtr.Zero;

            try
            {
                int rc = DsGetDcName(null // this computer
                                    , domainDnsName
                                    , IntPtr.Zero
                                    , null // no site name
                                    , DSGETDCNAME_FLAGS.DS_IS_DNS_NAME | DSGETDCNAME_FLAGS.DS_RETURN_FLAT_NAME
                                    , out pDomainControllerInfo);

                if (rc == BindingCache.ERROR_SUCCESS)
                {
                    // PtrToStructure copies the strings out of the native buffer, so the name
                    // stays valid after NetApiBufferFree runs.
                    dci = (BindingCache.DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(pDomainControllerInfo, typeof(BindingCache.DOMAIN_CONTROLLER_INFO));
                    netbiosName = dci.DomainName;
                } else
                {
                    Log.Error("Failed to load domain netbios name: {0} error={1}", domainDnsName, rc);
                }
            } catch (Exception ex)
            {
                Log.Error("Failed to load domain netbios name: {0} : {1}", domainDnsName, ex);
            } finally
            {
                if (pDomainControllerInfo != IntPtr.Zero)
                    NetApiBufferFree(pDomainControllerInfo);
            }

            return netbiosName;
        }

        /// <summary>
        /// Finds the first cached domain matching domainName case-insensitively, and its forest,
        /// under the lock. It then reads the ADDomain from that forest's ADForest outside the lock.
        /// Throws a plain Exception for an unknown name and DisconnectedException for a flagged
        /// domain; the forest's own flag is not checked here.
        /// </summary>
        static ADDomain GetDomain( string domainName )
        {
            ADForest adForest;
            bool found;
            Forest forest;
            Domain domain;

            lock(m_mutex)
            {
                found  = false;
                forest = null;
                domain = null;
                foreach( Forest f in m_forests.Values)
                {
                    foreach( Domain d in f.Domains.Values)
                    {
                        if (String.Equals(d.Name, domainName, StringComparison.OrdinalIgnoreCase))
                        {
                            domain = d;
                            forest = f;
                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        break;
                    }
                }

                if (domain == null)
                    throw new Exception(SafeFormat.Format("No such domain {0}", domainName));

                if (!domain.IsConnected)
                    throw new DisconnectedException(SafeFormat.Format("Domain {0} is not connected", domainName));

                adForest = forest.AdForest;
            }

            return adForest.Domains[domainName];
        }

        /// <summary>
        /// Returns the first cached domain whose name matches case-insensitively, or null. It takes
        /// m_mutex itself; MarkDomainDown calls it while already holding the lock, which works
        /// because a C# lock is reentrant for the same thread.
        /// </summary>
        static Domain FindDomain( string domainName )
        {
            lock(m_mutex)
            {
                foreach( Forest f in  m_forests.Values)
                {
                    foreach ( Domain d in f.Domains.Values)
                        if (String.Equals(d.Name, domainName, StringComparison.OrdinalIgnoreCase))
                            return d;
                }
            }

            return null;
        }

        /// <summary>
        ///  Marks the given forest as being disconnected such that it will be reloaded
        /// </summary>
        static void MarkForestDown( string forestName )
        {
            // Looks the forest up by exact, case-sensitive key and only clears its flag; unknown
            // names are ignored. Its bindings stay in place until Refresh swaps and disposes them.
            lock(m_mutex)
            {
                Forest f;

                if (m_forests.TryGetValue(forestName, out f))
                {
                    f.IsConnected = false;
                    Log.Verbose("Forest {0} is now disconnected", f);
                }
            }
        }
        /// <summary>
        /// Clears the domain's flag and detaches both bindings under the lock, then disposes them
        /// after releasing it. The Domain object stays cached, so Refresh sees it as disconnected
        /// and rebuilds its forest. Unknown names do nothing.
        /// </summary>
        static void MarkDomainDown( string domainName )
        {
            DirectoryEntry serverBinding = null;
            DirectoryEntry serverlessBinding = null;
            lock(m_mutex)
            {
                Domain d = FindDomain(domainName);

                if (d != null)
                {
                    d.IsConnected      = false;
                    if (d.ServerBinding != null)
                    {
                        serverBinding = d.ServerBinding;
                        d.ServerBinding = null;
                    }
                    if (d.ServerlessBinding != null)
                    {
                        serverlessBinding = d.ServerlessBinding;
                        d.ServerlessBinding = null;
                    }
                    Log.Verbose("Domain {0} is now disconnected", d);
                }
            }

            // dispose outside the lock to avoid lock competition
            if (serverBinding != null)
                serverBinding.Dispose();
            if (serverlessBinding != null)
                serverlessBinding.Dispose();
        }

        /// <summary>
        /// Set only by Reload and never cleared here; read and written under m_mutex.
        /// </summary>
        private static bool m_initialized = false;

        /// <summary>
        /// Raises DisconnectedException, so callers that catch lost connections also catch a cache
        /// that has not been loaded.
        /// </summary>
        static void ThrowIfNotInitialized()
        {
            lock(m_mutex)
            {
                if (!m_initialized)
                {
                    throw new DisconnectedException( "Binding are not initialized");
                }
            }
        }

        /// <summary>
        /// Binds to the RootDSE of a global catalog server for the named forest. Null user and
        /// password with Secure authentication use the current security context, and the method
        /// throws if the bind fails.
        /// </summary>
        static DirectoryEntry CreateForestBinding( string forestName )
        {
            string forestPath = SafeFormat.Format("GC://{0}/RootDSE", forestName);

            Log.Verbose("Attempting binding to {0}", forestPath);

            DirectoryEntry de = DirectoryEntryHelper.GetDirectoryEntry(forestPath
                                                                      , null    // username
                                                                      , null    // password
                                                                      , AuthenticationTypes.Secure );

            TryBindDirectoryEntry(de);

            return de;
        }

        /// <summary>
        /// Like the forest binding, but over LDAP to the domain's RootDSE, with no server named in
        /// the path.
        /// </summary>
        static DirectoryEntry CreateServerlessBinding( string domainName )
        {
            string domainPath = SafeFormat.Format("LDAP://{0}/RootDSE", domainName);

            Log.Verbose("Attempting serverless binding to {0}", domainPath);

            DirectoryEntry de = DirectoryEntryHelper.GetDirectoryEntry(domainPath
                                                                      , null    // username
                                                                      , null    // password
                                                                      , AuthenticationTypes.Secure );

            TryBindDirectoryEntry(de);

            return de;
        }

        /// <summary>
        /// Reuses the path of the ADDomain's own DirectoryEntry and adds ServerBind, which tells
        /// ADSI that the path names a specific server.
        /// </summary>
        static DirectoryEntry CreateServerBinding( ADDomain adDomain )
        {
            string domainPath = adDomain.DirectoryObject.DirectoryEntry.Path;

            Log.Verbose("Attempting server binding to {0}", domainPath);

            DirectoryEntry de = DirectoryEntryHelper.GetDirectoryEntry(domainPath
                                                                      , null    // username
                                                                      , null    // password
                                                                      , AuthenticationTypes.Secure |
                                                                        AuthenticationTypes.ServerBind);
            TryBindDirectoryEntry(de);

            return de;
        }

        /// <summary>
        /// Reads dnsHostName from a RootDSE entry. A multi-valued result arrives as an object array
        /// and only its first element is used, so two host names yield the first. A missing
        /// attribute throws, which ReloadForest treats as a failed global catalog bind.
        /// </summary>
        static string GetServerName(DirectoryEntry rootDse)
        {
            string name;
            object v = rootDse.Properties[AttributeType.DnsHostName.AttributeName].Value;
            if (v == null)
                throw new Exception(SafeFormat.Format("{0} is missing dnsHostName attribute", rootDse.Path));
            if (v.GetType().IsArray)
                name = ((object[])v)[0].ToString();
            else
                name = v.ToString();

            return name;
        }
    }
}
