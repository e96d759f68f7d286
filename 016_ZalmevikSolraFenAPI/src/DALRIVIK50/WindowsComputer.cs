/*
 * Wraps a Windows computer's profile object in Active Directory. It pairs a CimsDataObject, found
 * through its parentLink keyword, with the AD computer object that profile points to, and serves
 * both through IComputer and IHierarchicalZoneComputer. Each constructor fills m_dataObject,
 * m_adObjectPath, m_name and m_canonicalName; the zone, the AD entry and the DNS name are loaded
 * lazily and cached in fields until Refresh. Authorization data lives in a scope named after the
 * DNS host name in the zone's store, so the role assignment and access group methods call GetScope
 * first. When the scope is missing they return empty results or null, except the AddAccessGroup
 * overloads, which create it. Delegation methods check requested tasks against a fixed list of two
 * tasks, and the Unix profile, import and NSS members of the hierarchical interface throw
 * InvalidOperationException.
 */
using System;
using System.DirectoryServices;
using DirectoryEntryEx = Zalmevik.SolraFen.Util.AD.DirectoryEntryEx;
using System.Linq;
using System.Collections.Generic;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.AD.Delegation;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.API.EffectiveUsers;
using Zalmevik.SolraFen.Interface;
using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;
using static Zalmevik.SolraFen.API.DcAuditTrail;
using System.Security.Principal;
using Zalmevik.SolraFen.API.Import;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// A class implementing the IComputer interface for directory4
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ProgId("Zalmevik.SolraFen.WindowsComputer")]
    public class WindowsComputer : IHierarchicalZoneComputer, IComputer
    {
        /// <summary>
        /// Matched against the profile object's displayName attribute by the constructor's search,
        /// so only profiles carrying exactly this value are found. Version strips
        /// VERSION_STRING_PREFIX from the profile's version string, so this value parses to 1.
        /// </summary>
        public const string CURRENT_VERSION_STRING = "$CimsWindowsComputerVersion1";

        internal const string VERSION_STRING_PREFIX = "$CimsWindowsComputerVersion";

        // Search scope constructs
        internal const string COMPUTER_SCOPE_VERSION_PREFIX = "$CimsComputerZone";

        /// <summary>
        /// Passed to store.CreateScope by CreateScope. It begins with
        /// COMPUTER_SCOPE_VERSION_PREFIX, the prefix that the scope lookups in GetScope and
        /// CreateScope filter display names on.
        /// </summary>
        internal const string CURRENT_COMPUTER_SCOPE_VERSION = "$CimsComputerZone1";

        public const int PRE_WINDOWS_2000_LENGTH = 15;

        /// <summary>
        /// Name of the directory attribute that the constructor's search filter compares with
        /// CURRENT_VERSION_STRING.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";

        internal const string ATTRIBUTE_AGENT_VERSION = "agentVersion";
        internal const string ATTRIBUTE_OS = "operatingSystem";
        internal const string ATTRIBUTE_OS_VALUE_SERVER = "server";

        /// <summary>
        /// Returned by AgentVersion in place of a null or empty agentVersion value, so that
        /// property never returns null.
        /// </summary>
        private const string UNKNOWN_AGENT_VERSION = "<Unknown>";

        //
        // Variables
        //

        private Cims m_cims;
        /// <summary>
        /// LDAP path of the AD computer object that the profile links to, not of the profile
        /// itself. A null value marks an orphan (see IsOrphan). Constructors set it and Refresh
        /// reloads it from the data object.
        /// </summary>
        private string m_adObjectPath;
        private string m_canonicalName;
        private string m_name;
        /// <summary>
        /// The profile object for this computer. Most members that read profile data check it for
        /// null first and fall back to a default.
        /// </summary>
        private CimsDataObject m_dataObject;
        private CimsData m_dataZone;
        /// <summary>
        /// Cache for the Zone getter. It is filled on first read from the profile's grandparent
        /// entry, or by the setter after a move.
        /// </summary>
        private Zone m_zone;
        /// <summary>
        /// Lazily bound AD computer entry returned by ADObject and GetDirectoryEntry. Refresh
        /// disposes it and clears it, so the next read binds a fresh entry.
        /// </summary>
        private DirectoryEntry m_de;

        /// <summary>
        /// Set by DeleteZone after it writes its success audit record. Delete checks it, so a
        /// deletion already audited by DeleteZone on this instance does not get a second success
        /// record.
        /// </summary>
        private bool m_auditDeleteZoneDone;
        /// <summary>
        /// Cache for DnsHostName. Only a non-empty value stops it from being computed again on the
        /// next read.
        /// </summary>
        private string m_dnsName;
        /// <summary>
        /// Constructed attribute listing the object classes that the bound credentials may create
        /// under an entry. It has to be requested through RefreshCache before GetProperties can
        /// read it, which is why every check below refreshes first.
        /// </summary>
        private const string ALLOWED_CHILD_CLASSES_EFF = "allowedChildClassesEffective";

        /// <summary>
        /// Binds the AD computer at path, then looks for the one profile whose keywords hold
        /// parentLink: followed by that computer's identifier. A domain controller is searched
        /// first, and the global catalog only when the DC finds nothing.
        /// MutliZonedComputerException is thrown when either search returns more than one profile.
        /// ProfileNotFoundException is thrown when neither search finds one or when the computer
        /// cannot be bound.
        /// </summary>
        internal WindowsComputer(string path, Cims cims)
        {
            Trace.Information("Windows Computer ctor(string, string) Begin...");
            Trace.Information("Path: {0}, Server: {1}, Username: {2}",
                path, cims.Server, cims.UserName);
            // Make sure we have all the parameter that we need
            if (path == null || path.Length <= 0)
            {
                throw new ArgumentException("Path to the computer object cannot be empty", "path");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            // To support domain trust scenario, the path passed into this constructor can
            // actually be in GC format ie:  GC://<server>..  We need to make it LDAP.
            path = cims.GcToLdap(path);
            // Captured from the caller's path. m_canonicalName and m_name are later derived from
            // this DN, not from the path the profile records.
            String dn = DirectoryServices.GetDNFromLdapPath(path);
            // m_cims and m_adObjectPath must be set before GetDirectoryEntry runs, because
            // ADObject binds with this path and the session's credentials. The entry it returns is
            // also cached in m_de.
            m_cims = cims;
            m_adObjectPath = path;
            m_dataObject = null;

            // Check if the computer exists in AD first
            DirectoryEntry de = GetDirectoryEntry();
            // A null entry skips both searches, so the constructor ends in
            // ProfileNotFoundException.
            if (de != null)
            {
                // Get the windows computer's data from directory


                Trace.Information("Computer ctor searching dc {0} for profiles", m_cims.Server);

                // The searcher uses the session's server and credentials. It loads
                // CimsDataObject.REQUIRED_ATTRIBUTES so a CimsDataObject can be built straight
                // from a SearchResult.
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
                {
                    searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);

                    // Search for the windows computer object that links to the AD computer object
                    // The windows computer object should at least a v2 one
                    searcher.SearchFilter =
                        SearchFilter.And
                            (
                                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING),
                                SearchFilter.EqualityMatch(
                                    "keywords",
                                    String.Format("{0}:{1}",
                                        "parentLink",
                                        CimsDataObject.GetDirectoryObjectIdentifier(de)))
                            );

                    // The filter above requires displayName equal to CURRENT_VERSION_STRING and a
                    // keywords value of parentLink: followed by the identifier that
                    // CimsDataObject.GetDirectoryObjectIdentifier gives for the AD computer. Only
                    // current-version profiles linked to this computer match. This first pass
                    // targets a domain controller.
                    searcher.Target = DirectorySearcherEx.TargetType.DC;

                    // The result count decides the case. One match builds the data object, more
                    // than one means the computer is joined to several zones and is rejected, and
                    // zero falls through to the GC pass.
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        //
                        // Right now we use the count of the search result to indicate that the computer join
                        // to multiple zones. In the future, we may need to specify where to search in AD(zone)
                        //
                        if (results.Count == 1)
                        {
                            SearchResult result = results[0];

                            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
                        }
                        else if (results.Count > 1)
                        {
                            // The computer belongs to more than one zone
                            Trace.Error("Computer joined to multiple zones, ADsPath: {0}", path);
                            throw new MutliZonedComputerException(m_adObjectPath, "The computer had joined to more than one zone.");
                        }
                    }

                    //
                    // Confrim if a computer is orphan, we need to find out whether or not there is other replicas of the 
                    // windows computer object in the domain.
                    // Can remove all the "GC" search if it hurts performance
                    //
                    if (null == m_dataObject)
                    {
                        Trace.Information("Computer ctor searching gc {0} for profiles", m_cims.Server);

                        // The second pass reuses the same filter and loaded properties against the
                        // session's global catalog. That catalog can return profile objects held
                        // outside the DC's own domain.
                        searcher.Target = DirectorySearcherEx.TargetType.GC;
                        searcher.Gc = m_cims.Gc;

                        try
                        {
                            using (var gcResults = searcher.FindAll())
                            {
                                // The counting rules match the DC pass: exactly one result builds
                                // the profile and two or more throw. Zero leaves m_dataObject
                                // null.
                                if (gcResults.Count == 1)
                                {
                                    SearchResult result = gcResults[0];

                                    m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
                                }
                                else if (gcResults.Count > 1)
                                {
                                    // The computer belongs to more than one zone
                                    Trace.Error("Computer joined to multiple zones, ADsPath: {0}", path);
                                    throw new MutliZonedComputerException(m_adObjectPath, "The computer had joined to more than one zone.");
                                }

                                //
                                // else the computer is not joined
                                //
                            }
                        }
                        catch (NoGcException)
                        {
                            // A missing GC is only logged. m_dataObject stays null, and the check
                            // below turns that into ProfileNotFoundException.
                            Trace.Warning("No available GC server for '{0}'.", m_cims.Server);
                        }
                    }
                }
            }
            else
            {
                Trace.Warning("AD computer does not exist {0}", m_adObjectPath);
            }

            // If we still can't find one
            if (null == m_dataObject)
            {
                throw new ProfileNotFoundException(m_adObjectPath, Properties.Resources.ErrorNotJoinToZone);
            }
            // Get the associated computer's path from the windows computer object
            // Normally this should not be null, if it is then we are in big trouble
            m_adObjectPath = m_dataObject.AssociatedObjectPath;
            if (null == m_adObjectPath)
            {
                m_canonicalName = null;
                m_name = null;
            }
            else
            {
                // Both names come from the DN captured before the search, that is, from the
                // caller's path and not from the profile's recorded link.
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
                String firstDnAttrib = DirectoryServices.GetFirstDNAttribute(dn);
                m_name = DirectoryServices.GetNameFromCN(firstDnAttrib);
            }
            Trace.Information("Windows Computer Completed");
        }

        /// <summary>
        /// Runs the path constructor on de.Path. It then replaces whatever entry that constructor
        /// cached in m_de with the caller's entry, so ADObject returns the caller's instance.
        /// </summary>
        internal WindowsComputer(DirectoryEntry de, Cims cims)
            : this(de.Path, cims)
        {
            m_de = de;
        }

        /// <summary>
        /// Builds the computer directly from a profile search result. It does not bind AD and makes
        /// no multi-zone or existence checks.
        /// </summary>
        internal WindowsComputer(SearchResult result, Cims cims)
        {
            Trace.Information("Windows Computer ctor(SearchResult, Cims) Begin...");
            // Make sure we have all the parameter that we need
            if (result == null)
            {
                throw new ArgumentNullException("result", "Search result cannot be null");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            m_cims = cims;

            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
            m_adObjectPath = m_dataObject.AssociatedObjectPath;
            // With a recorded AD link, the name and canonical name come from the linked computer's
            // DN.
            if (null != m_adObjectPath)
            {
                var dn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
                String firstDnAttrib = DirectoryServices.GetFirstDNAttribute(dn);
                m_name = DirectoryServices.GetNameFromCN(firstDnAttrib);
            }
            else
            {
                // Orphan case: there is no canonical name, and the name falls back to the first DN
                // component of the profile object's own path.
                m_canonicalName = null;
                String dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                m_name = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(dn));
            }
            Trace.Information("Windows Computer ctor(SearchResult, Cims) Completed");
        }

        /// <summary>
        /// Works like the SearchResult constructor, but the AD computer path comes from AdResult
        /// instead of the profile's recorded link. A null AdResult makes the computer orphaned.
        /// </summary>
        internal WindowsComputer(ComputerSearcherResult cmpSearcherResult, Cims cims)
        {
            Trace.Information("Windows Computer ctor(ComputerSearcherResult, Cims) Begin...");
            // Make sure we have all the parameter that we need
            if (cmpSearcherResult.ScpResult == null)
            {
                throw new ArgumentNullException("scpResult", "Search SCP result cannot be null");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            m_cims = cims;
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, cmpSearcherResult.ScpResult);
            m_adObjectPath = cmpSearcherResult.AdResult == null?null: cmpSearcherResult.AdResult.Path;
            if (null != m_adObjectPath)
            {
                var dn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
                String firstDnAttrib = DirectoryServices.GetFirstDNAttribute(dn);
                m_name = DirectoryServices.GetNameFromCN(firstDnAttrib);
            }
            else
            {
                m_canonicalName = null;
                String dn = DirectoryServices.GetDNFromLdapPath(cmpSearcherResult.ScpResult.Path);
                m_name = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(dn));
            }
            Trace.Information("Windows Computer ctor(ComputerSearcherResult, Cims) Completed");
        }

        /// <summary>
        /// Builds the computer from imported computer information, without argument checks. The
        /// profile comes from mcomp. The AD path is assembled from comp.Dn on a domain controller
        /// that the session returns for the domain named in that DN.
        /// </summary>
        internal WindowsComputer(ManagedComputerInfo mcomp, ComputerInfo comp, Cims cims)
        {
            m_cims = cims;
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, mcomp);

            String zoneDomainName = DirectoryServices.GetDomainNameFromDN(comp.Dn);
            String zoneDcName = m_cims.Session.GetDomainController(zoneDomainName).Name;
            m_adObjectPath = DirectoryServices.GetLdapPathFromDN(zoneDcName, comp.Dn);
            String dn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);

            m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
            String firstDnAttrib = DirectoryServices.GetFirstDNAttribute(dn);
            m_name = DirectoryServices.GetNameFromCN(firstDnAttrib);
        }

        /// <summary>
        /// Builds the computer from the LDAP path of the profile object itself. The profile's
        /// recorded link supplies the AD computer path; without a link, the name comes from the
        /// first DN component of profilePath.
        /// </summary>
        internal WindowsComputer(Cims cims, string profilePath)
        {
            Trace.Information("Windows Computer ctor(Cims, string) Begin...");
            // Make sure we have all the parameter that we need
            if (String.IsNullOrEmpty(profilePath))
            {
                // Both null and empty paths raise ArgumentNullException here, whereas the path
                // constructor raises ArgumentException for an empty path.
                throw new ArgumentNullException("profilePath", "profilePath cannot be null or empty");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            m_cims = cims;

            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, profilePath);
            m_adObjectPath = m_dataObject.AssociatedObjectPath;
            if (null != m_adObjectPath)
            {
                var dn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
                String firstDnAttrib = DirectoryServices.GetFirstDNAttribute(dn);
                m_name = DirectoryServices.GetNameFromCN(firstDnAttrib);
            }
            else
            {
                m_canonicalName = null;
                String dn = DirectoryServices.GetDNFromLdapPath(profilePath);
                m_name = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(dn));
            }
            Trace.Information("Windows Computer ctor(Cims, string) Completed");
        }

        //
        // Private property
        //

        private CimsData Data
        {
            // Null when there is no profile object, so readers such as AgentVersion and
            // OperatingSystem check it before indexing.
            get
            {
                CimsData data = null;
                if (null != m_dataObject)
                {
                    data = m_dataObject.Data;
                }
                return data;
            }
        }

        /// <summary>
        /// Binds the AD computer entry on first use with the session's user name and password and
        /// caches it. It returns null for an orphan, whose path is null or empty. The cached entry
        /// is reused until Refresh disposes it.
        /// </summary>
        DirectoryEntry ADObject
        {
            get
            {
                if (null == m_de && (false == String.IsNullOrEmpty(m_adObjectPath)))
                {
                    m_de = DirectoryServices.GetDirectoryEntry(m_adObjectPath, m_cims.UserName, m_cims.Password);
                }
                return this.m_de;
            }
        }

        /// <summary>
        /// DNS name of the computer, used as the scope name in the authorization store. It reads
        /// dNSHostName from the AD entry. If that value is missing, or the computer is orphaned, it
        /// falls back to the name in the first DN component of the profile path.
        /// </summary>
        internal string DnsHostName
        {
            get
            {
                if (String.IsNullOrEmpty(m_dnsName))
                {
                    var de = ADObject;
                    if(de!=null)
                    {
                        m_dnsName = de.GetProperties("dNSHostName").Value as String;
                    }
                    if (String.IsNullOrEmpty(m_dnsName) && !String.IsNullOrEmpty(ProfileADsPath))
                    {
                        var dn = DirectoryServices.GetDNFromLdapPath(ProfileADsPath);
                        String firstDnAttrib = DirectoryServices.GetFirstDNAttribute(dn);
                        m_dnsName = DirectoryServices.GetNameFromCN(firstDnAttrib);
                    }
                }
                return m_dnsName;
            }
        }

        //
        // Methods
        //

        internal Scope GetScope()
        {
            // Finds this computer's scope in the zone's store: the scope whose display name begins
            // with COMPUTER_SCOPE_VERSION_PREFIX and whose name equals DnsHostName. It returns
            // null when the store or the scope does not exist. It throws ApplicationException when
            // the DNS name or the zone is unavailable, or when the lookup raises
            // ObjectNotFoundException<Store> or a COMException.
            if (String.IsNullOrEmpty(DnsHostName))
            {
                throw new ApplicationException("Failed to get the computer DNS host name");
            }

            Zone zone = this.Zone as Zone;
            if (zone == null)
            {
                throw new ApplicationException("Failed to get the containing zone");
            }

            try
            {
                Scope scope = null;
                Store store = null;
                // An ApplicationException while opening the store counts as having no store, so
                // callers get a null scope instead of an error.
                try
                {
                    // Read operation; Create a access right store if it not exists
                    store = zone.GetDzStore(false);
                    //  store should not be null here
                }
                catch (ApplicationException)
                {
                    // Just swallow the exception
                }

                if (null != store)
                {
                    scope = store.GetScopeFilter().DisplayNameStartsWith(COMPUTER_SCOPE_VERSION_PREFIX)
                        .NameEquals(DnsHostName).FindOne();
                }
                return scope;
            }
            catch (ObjectNotFoundException<Store> e)
            {
                // The message names the zone by its canonical name, taken from the store's zone
                // carried in the exception.
                throw new ApplicationException(
                    String.Format("Cannot find authorization data for windows computer {0}. It may be deleted already.",
                    DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath)), e);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get windows computer scope. Reason: {0}", e.Message), e);
            }
        }

        /// <summary>
        /// Create scope for computer
        /// </summary>
        public void CreateScope()
        {
            // Makes sure the scope exists. It opens the store with GetDzStore(true), looks the
            // scope up with the same filter as GetScope, and commits a new scope named after the
            // DNS host name only when none is found, so a second call finds the scope the first
            // one made. With no DNS name it does nothing. Store errors other than
            // ObjectNotFoundException<Store> are not caught here.
            String ComputerDNSName = DnsHostName;
            if (false == String.IsNullOrEmpty(ComputerDNSName))
            {
                try
                {
                    var store = ((Zone)Zone).GetDzStore(true);
                    var scope = store.GetScopeFilter().DisplayNameStartsWith(COMPUTER_SCOPE_VERSION_PREFIX)
                        .NameEquals(ComputerDNSName).FindOne();
                    // Always make sure we have the computer scope in AD
                    if (null == scope)
                    {
                        store.CreateScope(ComputerDNSName, CURRENT_COMPUTER_SCOPE_VERSION).Commit();
                    }
                }
                catch (ObjectNotFoundException<Store> e)
                {
                    throw new ApplicationException(
                        String.Format("Cannot find authorization data for windows computer {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath)), e);
                }
            }
        }

        //
        // Public properties
        //
        public IHierarchicalZone Zone
        {
            // The profile entry sits two levels below the zone entry, so the zone is the profile's
            // grandparent. The zone's required attributes are loaded into that entry's cache
            // before the Zone is built. A missing profile, entry or parent leaves the result null,
            // and the lookup runs again on the next read.
            get
            {
                if (m_zone == null)
                {
                    // Parent1 -> Computers
                    // Parent2 -> Profiles
                    if (m_dataObject != null)
                    {
                        DirectoryEntry entry = m_dataObject.GetDirectoryEntry();
                        if (entry != null)
                        {
                            DirectoryEntry Parent1 = entry.Parent;
                            DirectoryEntry Parent2 = Parent1 == null ? null : Parent1.Parent;
                            if (Parent2 != null)
                            {
                                //cache the zone attribute
                                DirectoryEntryEx.RefreshCache(Parent2, API.Zone.REQUIRED_ATTRIBUTES);
                                m_zone = new Zone(Parent2, m_cims);
                            }
                        }
                    }
                }
                return m_zone;
            }
            // Moves the profile into another hierarchical zone's computers container. Only the
            // concrete Zone type is accepted, and a zone whose ID equals the current one (ignoring
            // case) makes the call a no-op. A profile name already used in the target container is
            // rejected before the move. When the target has no computers container, nothing moves
            // but m_zone still becomes the new zone.
            set
            {
                var z = value as Zone;
                if (z == null)
                {
                    throw new ApplicationException("Unsupported zone type");
                }

                if (z.IsHierarchical == false)
                {
                    throw new ApplicationException(Properties.Resources.MoveComputerFailIncompatible);
                }
                //check the zone to be the same zone but different DN
                var currentZone = Zone as Zone;
                if (currentZone != null && String.Equals(currentZone.ID, z.ID, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }
                try
                {
                    var compsContainer = z.GetComputersContainer();
                    if (compsContainer != null)
                    {
                        if ((m_dataObject != null) && DirectoryServices.IsDirectoryObjectNameInUse(compsContainer, m_dataObject.Name))
                        {
                            throw new ApplicationException(
                                String.Format(Properties.Resources.MoveComputerFailDuplicated, z.FullName, Name));
                        }
                        if (m_dataObject != null)
                        {
                            m_dataObject.MoveTo(compsContainer);
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    Trace.Error("Failed to move computer", e);
                    // Three COM error codes raised by the move are turned into resource messages
                    // that name the target zone's domain. Any other COMException is rethrown
                    // unchanged, and m_zone keeps its old value.
                    if (e.ErrorCode == unchecked((int)0x8007200F))
                    {
                        throw new ApplicationException(
                            String.Format(Properties.Resources.MoveComputerFailWithMixedMode,
                            DirectoryServices.GetDomainNameFromCanonicalName(z.FullName)));
                    }
                    else if (e.ErrorCode == unchecked((int)0x80072035))
                    {
                        throw new ApplicationException(
                            String.Format(Properties.Resources.MoveComputerFailUnwilllingly,
                            DirectoryServices.GetDomainNameFromCanonicalName(z.FullName)));
                    }
                    else if (e.ErrorCode == unchecked((int)0x80072015))
                    {
                        //case when move zoned computer to a zone with computer zone disable, and alter the schema in AD database
                        throw new ApplicationException(
                            String.Format(Properties.Resources.MoveComputerFailed,
                            DirectoryServices.GetDomainNameFromCanonicalName(z.FullName)));
                    }
                    else
                    {
                        throw;
                    }
                }
                m_zone = z;
            }
        }
        #region IComputer
        /// <summary>
        /// Non-hierarchical zones are refused with InvalidOperationException. The public setter
        /// then also requires the concrete Zone type.
        /// </summary>
        IZone IComputer.Zone
        {
            get
            {
                return Zone;
            }
            set
            {
                var z = value as IHierarchicalZone;
                if (z == null)
                {
                    throw new InvalidOperationException();
                }
                Zone = z;
            }
        }
        #endregion
        /// <summary>
        /// Native ADSI interface of the entry that ADObject binds and caches.
        /// </summary>
        public IADs AdsiInterface
        {
            get
            {
                // Get the AD computer object's entry
                return ADObject.NativeObject as IADs;
            }
        }
        /// <summary>
        /// The application server flags are fixed: the getters return false and the setters throw
        /// InvalidOperationException.
        /// </summary>
        public bool TomcatEnabled { get { return false; } set { throw new InvalidOperationException(); } }
        public bool JBossEnabled { get { return false; } set { throw new InvalidOperationException(); } }
        public bool WebLogicEnabled { get { return false; } set { throw new InvalidOperationException(); } }
        public bool WebSphereEnabled { get { return false; } set { throw new InvalidOperationException(); } }

        /// <summary>
        /// Version cast to int.
        /// </summary>
        public int SchemaVersion
        {
            get
            {
                return (int)Version;
            }
        }
        /// <summary>
        /// Parsed from the profile's version string after VERSION_STRING_PREFIX is removed, so
        /// "$CimsWindowsComputerVersion1" becomes "1" and yields 1. Returns 0 when there is no
        /// profile object.
        /// </summary>
        public long Version
        {
            get
            {
                // v2
                    long version = 0;
                    if (null != m_dataObject)
                    {
                        version = CimsData.ParseInt(m_dataObject.SchemaVersion.Replace(VERSION_STRING_PREFIX, string.Empty), "Version");
                    }
                    return version;
            }
        }

        /// <summary>
        /// Reads agentVersion from the profile data. Missing data, a null value and an empty value
        /// all give UNKNOWN_AGENT_VERSION.
        /// </summary>
        public string AgentVersion
        {
            get
            {
                string agentVersion = null;

                if (null != Data)
                {
                    agentVersion = Data[ATTRIBUTE_AGENT_VERSION].Value as string;
                }

                if (String.IsNullOrEmpty(agentVersion))
                {
                    return UNKNOWN_AGENT_VERSION;
                }
                else
                {
                    return agentVersion;
                }
            }
        }

        /// <summary>
        /// Read from the profile data, not from the AD computer's operatingSystem attribute, which
        /// LicenseType reads. Null when there is no profile object.
        /// </summary>
        public string OperatingSystem
        {
            get
            {
                string operatingSystem = null;

                if (null != Data)
                {
                    operatingSystem = Data[ATTRIBUTE_OS].Value as string;
                }

                return operatingSystem;
            }

            // Changes the value held in the profile data. Commit is the member here that calls the
            // data object's Commit.
            set
            {
                Data[ATTRIBUTE_OS].Value = value;
            }
        }

        /// <summary>
        /// Path of the linked AD computer object, not of the profile. Null for an orphan; Refresh
        /// reloads it.
        /// </summary>
        public string ADsPath
        {
            get
            {
                return m_adObjectPath;
            }
        }

        /// <summary>
        /// Return CIMS_LDAP path to the versioned profile
        /// </summary>
        public string ProfileADsPath
        {
            // Null when no profile object is held. DnsHostName, Key and PreferredServer all derive
            // values from this path.
            get
            {
                string result = null;
                if (null != m_dataObject)
                {
                    result = m_dataObject.ADsPath;
                }
                return result;
            }
        }

        /// <summary>
        /// Set once by the constructors from a DN's first component; Refresh does not update it.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public string CanonicalName
        {
            get
            {
                return m_canonicalName;
            }
        }

        /// <summary>
        /// Defaults to true: only an explicit false from the profile object makes it false.
        /// </summary>
        public bool IsReadable
        {
            get
            {
                bool? isReadable = null;

                if (null != m_dataObject)
                {
                    isReadable = m_dataObject.IsReadable;
                }

                return (null == isReadable || isReadable.Value);
            }
        }

        /// <summary>
        /// Same rule as IsReadable: a missing profile object or an unknown flag counts as writable.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                bool? isWritable = null;

                if (null != m_dataObject)
                {
                    isWritable = m_dataObject.IsWritable;
                }

                return !isWritable.HasValue || isWritable.Value;
            }
        }

        /// <summary>
        /// True when the profile records no AD computer. It can change after Refresh, because the
        /// path is reloaded from the profile.
        /// </summary>
        public bool IsOrphan
        {
            get
            {
                return (null == m_adObjectPath);
            }
        }

        public Cims Cims
        {
            get
            {
                return (m_cims);
            }
        }

        /// <summary>
        /// Return zone mode <see cref="Zalmevik.SolraFen.API.ComputerZoneMode"/>
        /// </summary>
        public ComputerZoneMode ZoneMode
        {
            get
            {
                return ComputerZoneMode.Zoned;
            }
        }


        /// <summary>
        /// Identity string of the form scp:&lt;profile ID&gt;@&lt;domain of the profile path&gt;,
        /// or empty when there is no profile object. The ID is printed as a GUID in the "d" format,
        /// which is 32 hex digits in hyphen-separated groups of 8-4-4-4-12.
        /// </summary>
        public string Key
        {
            get
            {
                string Key = String.Empty;
                if (m_dataObject != null)
                {
                    Key = String.Format("scp:{0}@{1}", new Guid(m_dataObject.ID).ToString("d"),
                                        DirectoryServices.GetDomainNameFromDN
                                            (ProfileADsPath));
                }
                return Key;
            }
        }

        /// <summary>
        /// The preferred server name for this computer
        /// </summary>
        public string PreferredServer
        {
            // Server component parsed from ProfileADsPath, or null when that path is null or
            // empty.
            get
            {
                String PreferredServer = null;
                if(!string.IsNullOrEmpty(this.ProfileADsPath))
                {
                    PreferredServer = DirectoryServices.GetServer(this.ProfileADsPath);
                }
                return PreferredServer;
            }
        }

        /// <summary>
        /// The license type of this computer. Read AD to determine it.
        /// </summary>
        public LicenseType LicenseType
        {
            // Decided from the AD computer's operatingSystem attribute. With no bound entry the
            // result is NotDefined. A value containing "Server" in any case gives Server. Anything
            // else, including an empty value, gives Workstation.
            get
            {
                LicenseType licenseType = LicenseType.NotDefined;
                DirectoryEntry entry = ADObject;
                if (entry != null)
                {
                    licenseType = LicenseType.Workstation;
                    String os = entry.GetProperties(ATTRIBUTE_OS).Value as String;
                    if (String.IsNullOrEmpty(os) == false)
                    {
                        if (os.IndexOf("Server", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            licenseType = LicenseType.Server;
                        }
                    }
                }
                return licenseType;
            }
        }
  
        //
        // Public methods
        //
        public void Commit()
        {
            // Commits the profile and writes an Update audit record naming the zone and this
            // computer. On failure it writes a failure record with the error message and rethrows.
            // With no profile object, nothing is committed or audited.
            Trace.Information("Start committing for windows computer '{0}'", m_adObjectPath);
            if (null != m_dataObject)
            {
                try
                {
                    m_dataObject.Commit();
                    new ComputerOperation().Success(
                        OpType.Update,
                        DirectoryServices.GetCanonicalNameFromLdapPath(Zone.ADsPath),
                        m_name
                        );
                }
                catch (Exception e)
                {
                    new ComputerOperation().Failure(
                        OpType.Update,
                        DirectoryServices.GetCanonicalNameFromLdapPath(Zone.ADsPath),
                        m_name,
                        e.Message
                        );
                    throw;
                }
            }

            Trace.Information("End of committing for windows computer '{0}'", m_adObjectPath);
        }

        public void Refresh()
        {
            // Reloads the profile first and then takes its recorded AD path, so a link removed in
            // AD turns this computer into an orphan. The cached AD entry is disposed rather than
            // refreshed, and ADObject binds a new one on next use.
            Trace.Information("Refreshing windows computer '{0}'", m_adObjectPath);
            if (null != m_dataObject)
            {
                m_dataObject.Refresh();
                m_adObjectPath = m_dataObject.AssociatedObjectPath;
            }
            if (m_de != null)
            {
                //NOTE: for WMI AD object, de.Refresh method does not work, we have to get another de object.
                m_de.Dispose();
                m_de = null;
            }
            Trace.Information("Refreshing windows computer '{0}' done", m_adObjectPath);
        }


        public void Delete()
        {
            // Deletes the profile object and audits the deletion. The success record is skipped
            // when DeleteZone has already written one on this instance. Failures are always
            // audited and then rethrown.
            Trace.Information("Start delete windows computer '{0}'", m_adObjectPath);
            if (null != m_dataObject)
            {
                try
                {
                    m_dataObject.Delete();
                    if (!m_auditDeleteZoneDone)
                    {
                        new ComputerOperation().Success(
                            OpType.Delete,
                            DirectoryServices.GetCanonicalNameFromLdapPath(Zone.ADsPath),
                            m_name);
                        m_auditDeleteZoneDone = false;
                    }
                }
                catch (Exception e)
                {
                    new ComputerOperation().Failure(
                        OpType.Delete,
                        DirectoryServices.GetCanonicalNameFromLdapPath(Zone.ADsPath),
                        m_name,
                        e.Message);
                    throw;
                }
            }
            Trace.Information("End delete windows computer '{0}'", m_adObjectPath);
        }

        /// <summary>
        /// Returns the same lazily bound entry as ADObject. All callers share that instance, and
        /// Refresh disposes it.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return ADObject;
        }

        /// <summary>
        /// Always 0 for this computer type.
        /// </summary>
        public int WorkflowVersion
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// The remaining methods uses for the DALRIVIK-AM
        /// </summary>

        public System.DirectoryServices.DirectoryEntry GetDzScopeContainer()
        {
            // Directory entry of the computer's scope, or null when GetScope finds none.
            // Exceptions from GetScope pass through.
            DirectoryEntry scopeContainer = null;
            var scope = this.GetScope();
            if(scope!=null)
            {
                var entry = scope.GetScopeEntry();
                if(entry!=null)
                {
                    scopeContainer = entry.GetDirectoryEntry();
                }
            }

            return scopeContainer;
        }

        public System.DirectoryServices.DirectoryEntry GetDzRolesContainer()
        {
            // Looks up the scope's container under the name prefix AzRoleObjectContainer-. Null
            // when there is no scope.
            DirectoryEntry rolesContainer = null;
            var scope = this.GetScope();
            if (scope != null)
            {
                rolesContainer = scope.GetContainer("AzRoleObjectContainer-", false);
            }
            return rolesContainer;
        }

        /// <summary>
        /// The import-pending, partial profile, primary user and secondary user members below are
        /// not supported by this computer type, and each one throws InvalidOperationException.
        /// </summary>
        IUserInfos IHierarchicalZoneComputer.GetImportPendingUsers()
        {
            throw new InvalidOperationException();
        }

        IUserInfo IHierarchicalZoneComputer.CreateImportPendingUser(string source, DateTime timestamp)
        {
            throw new InvalidOperationException();
        }

        string IHierarchicalZoneComputer.GetPendingUserID(string unixName)
        {
            throw new InvalidOperationException();
        }

        IUserInfo IHierarchicalZoneComputer.GetImportPendingUser(string id, bool storePendingAD, string storePendingFilePath)
        {
            throw new InvalidOperationException();
        }

        IGroupInfos IHierarchicalZoneComputer.GetImportPendingGroups()
        {
            throw new InvalidOperationException();
        }

        IGroupInfo IHierarchicalZoneComputer.CreateImportPendingGroup(string source, DateTime timestamp)
        {
            throw new InvalidOperationException();
        }

        string IHierarchicalZoneComputer.GetPendingGroupID(string unixName)
        {
            throw new InvalidOperationException();
        }

        IGroupInfo IHierarchicalZoneComputer.GetImportPendingGroup(string id, bool storePendingAD, string storePendingFilePath)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalZone IHierarchicalZoneComputer.Zone
        {
            get
            {
                return Zone;
            }
            set
            {
                Zone = value;
            }
        }

        /// <summary>
        /// Fixed to false, and ComputerZoneADsPath is fixed to null.
        /// </summary>
        bool IHierarchicalZoneComputer.IsOrphanZone
        {
            get
            {
                return false;
            }
        }

        string IHierarchicalZoneComputer.ComputerZoneADsPath
        {
            get
            {
                return null;
            }
        }

        IHierarchicalUser IHierarchicalZoneComputer.AddUserPartialProfile(DirectoryEntry user)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.AddUserPartialProfile(SearchResult user)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.AddUserPartialProfile(IADsUser user)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.AddUserPartialProfile(string user)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.AddLocalUserPartialProfile(string userName)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetPrimaryUser(DirectoryEntry user)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetPrimaryUser(SearchResult user)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetPrimaryUser(IADsUser user)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetPrimaryUser(string user)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetSecondaryUsers(DirectoryEntry user)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetSecondaryUsers(SearchResult user)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetSecondaryUsers(IADsUser user)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetSecondaryUsers(string user)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetUserProfiles(DirectoryEntry user)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetUserProfiles(SearchResult user)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetUserProfiles(IADsUser user)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetUserProfiles(string user)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Returns an empty collection instead of failing when GetScope finds no scope. Otherwise
        /// it gathers this computer's user assignments through CreateMzUserAsgs.
        /// </summary>
        public IRoleAssignments GetUserRoleAssignments()
        {
            if (GetScope() == null)
            {
                return Dz.RoleAssignments.CreateEmpty();
            }
            return Dz.RoleAssignments.CreateMzUserAsgs(this);
        }

        /// <summary>
        /// Each user overload reduces its input to a DN, here taken from the entry's path. It then
        /// asks CreateMzUserAsgs for that user's assignments on this computer. An empty collection
        /// comes back when no scope exists.
        /// </summary>
        public IRoleAssignments GetUserRoleAssignments(DirectoryEntry user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            if (GetScope() == null)
            {
                return Dz.RoleAssignments.CreateEmpty();
            }
            string userDN = DirectoryServices.GetDNFromLdapPath(user.Path);
            return Dz.RoleAssignments.CreateMzUserAsgs(this, null, userDN);
        }

        public IRoleAssignments GetUserRoleAssignments(SearchResult user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (GetScope() == null)
            {
                return Dz.RoleAssignments.CreateEmpty();
            }
            string userDN = DirectoryServices.GetDNFromLdapPath(user.Path);
            return Dz.RoleAssignments.CreateMzUserAsgs(this, null, userDN);
        }

        public IRoleAssignments GetUserRoleAssignments(IUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (GetScope() == null)
            {
                return Dz.RoleAssignments.CreateEmpty();
            }
            string userDN = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
            return Dz.RoleAssignments.CreateMzUserAsgs(this, null, userDN);
        }

        public IRoleAssignments GetUserRoleAssignments(IADsUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (GetScope() == null)
            {
                return Dz.RoleAssignments.CreateEmpty();
            }
            string userDN = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
            return Dz.RoleAssignments.CreateMzUserAsgs(this, null, userDN);
        }

        /// <summary>
        /// The string is used as-is where the other overloads pass a DN. A null or empty string
        /// throws.
        /// </summary>
        public IRoleAssignments GetUserRoleAssignments(string user)
        {
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }
            if (GetScope() == null)
            {
                return Dz.RoleAssignments.CreateEmpty();
            }
            return Dz.RoleAssignments.CreateMzUserAsgs(this, null, user);
        }

        /// <summary>
        /// Group partial profiles are not supported, and these members throw
        /// InvalidOperationException.
        /// </summary>
        IHierarchicalGroup IHierarchicalZoneComputer.AddGroupPartialProfile(DirectoryEntry group)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.AddGroupPartialProfile(SearchResult group)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.AddGroupPartialProfile(IADsGroup group)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.AddGroupPartialProfile(string group)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.AddLocalGroupPartialProfile(string groupName)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Creates a group role assignment on this computer. If GetScope finds no scope, it creates
        /// one first, so the call writes to the store even when the group check below then fails.
        /// The entry's objectClass must include group; otherwise ApplicationException names the
        /// object by its canonical name.
        /// </summary>
        public IMzRoleAssignment AddAccessGroup(DirectoryEntry group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                CreateScope();
            }
            var groupDn = DirectoryEntryEx.GetProperties(group, "distinguishedName").Value as string;
            if (!DirectoryEntryEx.GetProperties(group, "objectClass").Contains("group"))
            {
                var cn = DirectoryServices.GetCanonicalNameFromDN(groupDn);
                throw new ApplicationException(String.Format("Cannot create access group because {0} is not a group.", cn));
            }
            return MzRoleAssignment.Create(this, null, groupDn, TrusteeType.Group);
        }

        public IMzRoleAssignment AddAccessGroup(SearchResult group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                CreateScope();
            }
            string groupDN = DirectoryEntryEx.GetProperties(group, "distinguishedName")[0].ToString();
            if (!DirectoryEntryEx.GetProperties(group, "objectClass").Contains("group"))
            {
                string cn = DirectoryServices.GetCanonicalNameFromDN(groupDN);
                throw new ApplicationException(String.Format("Cannot create access group because {0} is not a group.", cn));
            }
            return MzRoleAssignment.Create(this, null, groupDN, TrusteeType.Group);
        }

        /// <summary>
        /// Wraps the ADSI group in an unbound DirectoryEntry and passes it to the DirectoryEntry
        /// overload, which repeats the scope check.
        /// </summary>
        public IMzRoleAssignment AddAccessGroup(IADsGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                CreateScope();
            }
            return ((IHierarchicalZoneComputer)this).AddAccessGroup(DirectoryServices.GetDirectoryEntryNoBind(group));
        }

        /// <summary>
        /// Treats the string as a group DN. It finds a DC and the session's connection for the DN's
        /// domain, binds the group there with that connection's credentials, and passes the entry
        /// to the DirectoryEntry overload. The entry is disposed afterwards.
        /// </summary>
        public IMzRoleAssignment AddAccessGroup(string group)
        {
            if (String.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                CreateScope();
            }

            IMzRoleAssignment ra = null;
            string groupDomain = DirectoryServices.GetDomainNameFromDN(group);
            string groupDcName = m_cims.GetDcOnDomain(groupDomain);
            string groupLdapPath = DirectoryServices.GetLdapPathFromDN(groupDcName, group);
            Connection conn = m_cims.GetConnection(groupDomain);
            using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(groupLdapPath, conn.UserName, conn.Password))
            {
                if (de == null)
                {
                    throw new ApplicationException(String.Format(
                        "Failed to create role assignment. Cannot find group {0}", DirectoryServices.GetCanonicalNameFromDN(group)));
                }
                // Reading NativeObject forces the bind, so an unreachable group fails here, before
                // any role assignment is created.
                var obj = de.NativeObject;
                ra = ((IHierarchicalZoneComputer)this).AddAccessGroup(de);
            }
            return ra;
        }

        /// <summary>
        /// Returns null rather than an error when the computer has no scope. Otherwise it reads the
        /// group's distinguishedName and defers to the string overload.
        /// </summary>
        public IMzRoleAssignment GetAccessGroup(IRole role, DirectoryEntry group)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                return null;
            }

            String groupDN = DirectoryEntryEx.GetProperties(group, "distinguishedName").Value.ToString();
            return ((IHierarchicalZoneComputer)this).GetAccessGroup(role, groupDN);
        }

        public IMzRoleAssignment GetAccessGroup(IRole role, SearchResult group)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                return null;
            }

            String groupDN = DirectoryEntryEx.GetProperties(group, "distinguishedName")[0].ToString();
            return ((IHierarchicalZoneComputer)this).GetAccessGroup(role, groupDN);
        }

        public IMzRoleAssignment GetAccessGroup(IRole role, IADsGroup group)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                return null;
            }
            return ((IHierarchicalZoneComputer)this).GetAccessGroup(role, DirectoryServices.GetDirectoryEntryNoBind(group));
        }

        /// <summary>
        /// Takes the first assignment that CreateMzGroupAsgs returns for this role and group DN, or
        /// null when there is none.
        /// </summary>
        public IMzRoleAssignment GetAccessGroup(IRole role, string group)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            if (String.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                return null;
            }
            IRoleAssignments ras = Dz.RoleAssignments.CreateMzGroupAsgs(this, role, group);
            IMzRoleAssignment ra = null;
            if (ras != null)
            {
                foreach (IMzRoleAssignment i in ras)
                {
                    ra = i;
                    break;
                }
            }

            return ra;
        }

        /// <summary>
        /// All group assignments on this computer, or an empty collection when there is no scope.
        /// </summary>
        public IRoleAssignments GetAccessGroups()
        {
            if (GetScope() == null)
            {
                return Dz.RoleAssignments.CreateEmpty();
            }
            return Dz.RoleAssignments.CreateMzGroupAsgs(this);
        }

        /// <summary>
        /// Every assignment the store filter finds in this computer's scope, whatever the trustee
        /// type, unlike the user- and group-specific methods above.
        /// </summary>
        public IRoleAssignments GetRoleAssignments()
        {
            IRoleAssignments ras;
            Scope scope = GetScope();
            if (scope == null)
            {
                ras = Dz.RoleAssignments.CreateEmpty();
            }
            else
            {
                ras = Dz.RoleAssignments.Create(scope.Store.GetAssignmentFilter().InScope(scope));
            }
            return ras;
        }

        /// <summary>
        /// An empty GUID is rejected as if it were null. Unlike most lookups here, this one makes
        /// no scope check first. It returns the first match from CreateMzAsgs, or null.
        /// </summary>
        public IRoleAssignment GetRoleAssignmentById(Guid id)
        {
            if (id == Guid.Empty)
            {
                throw new ArgumentNullException("id");
            }

            IRoleAssignments asgs = Dz.RoleAssignments.CreateMzAsgs(this, id);
            IMzRoleAssignment ra = null;
            if (asgs != null)
            {
                foreach (IMzRoleAssignment i in asgs)
                {
                    ra = i;
                    break;
                }
            }
            return ra;
        }

        /// <summary>
        /// First assignment of the role to the object with this DN, or null. This lookup also makes
        /// no scope check.
        /// </summary>
        public IRoleAssignment GetRoleAssignment(IRole role, string dn)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            if (String.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("dn");
            }
            IRoleAssignments asgs = Dz.RoleAssignments.CreateMzAsgs(this, role, dn);
            IMzRoleAssignment ra = null;
            if (asgs != null)
            {
                foreach (IMzRoleAssignment i in asgs)
                {
                    ra = i;
                    break;
                }
            }
            return ra;
        }

        /// <summary>
        /// Answers whether the bound credentials could create the scope chain for this computer.
        /// First, the zone's computers container must allow container children; a missing container
        /// answers false. Then the store decides. A store with an application entry must allow
        /// msDS-AzScope children, and a store without one must allow msDS-AzApplication children.
        /// With no store yet, the zone's IsCreateDzStoreAllowed decides.
        /// </summary>
        private bool IsCreateComputerZoneAllowed()
        {
            bool allowed = false;
            var compsContainer = this.Zone.GetComputersContainer();
            if (compsContainer != null)
            {
                DirectoryEntryEx.RefreshCache(compsContainer, ALLOWED_CHILD_CLASSES_EFF);
                allowed = DirectoryEntryEx.GetProperties(compsContainer, ALLOWED_CHILD_CLASSES_EFF)
                    .Contains("container");
            }

            if (allowed)   // We may create the Zone Scope object under this container object
            {
                Zone z = (Zone)Zone;
                // Try to see what kind of store was created in anther thread/machine
                Store store = null;
                try
                {
                    // An ApplicationException while opening the store is treated as having no
                    // store, which hands the decision to IsCreateDzStoreAllowed.
                    store = z.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                }

                if (null != store)
                {
                    var storeEntry = store.GetApplicationEntry();   // Store is an AZ application
                    if (null != storeEntry)    // It is Cronus store (Store as an AzAppliction)
                    {
                        DirectoryEntry storeContainer = storeEntry.GetDirectoryEntry();
                        DirectoryEntryEx.RefreshCache(storeContainer, ALLOWED_CHILD_CLASSES_EFF);
                        allowed = DirectoryEntryEx.GetProperties(storeContainer, ALLOWED_CHILD_CLASSES_EFF)
                            .Contains("msDS-AzScope");
                    }
                    else
                    {
                        // Else we can create the msDS-AzScope object under the msDS-AzStore, if it exists now
                        var store_de = store.GetStoreEntry();
                        DirectoryEntryEx.RefreshCache(store_de, ALLOWED_CHILD_CLASSES_EFF);
                        allowed = DirectoryEntryEx.GetProperties(store_de, ALLOWED_CHILD_CLASSES_EFF)
                        .Contains("msDS-AzApplication");
                    }
                }
                else
                {
                    // If the store does not exist, even if it the container, we don't how it may look like when created
                    allowed = z.IsCreateDzStoreAllowed(); // Call this method to get the answer
                }
            }

            return allowed;
        }

        /// <summary>
        /// When the roles container exists, creation is allowed if msDS-AzRole objects may be made
        /// under it. Otherwise the answer comes from IsCreateComputerZoneAllowed. Errors from
        /// GetScope inside GetDzRolesContainer propagate.
        /// </summary>
        public bool IsCreateRoleAssignmentAllowed()
        {
            bool allowed = false;
            var store_de = this.GetDzRolesContainer();
            if (null != store_de)
            {
                DirectoryEntryEx.RefreshCache(store_de, ALLOWED_CHILD_CLASSES_EFF);
                allowed = DirectoryEntryEx.GetProperties(store_de, ALLOWED_CHILD_CLASSES_EFF)
                    .Contains("msDS-AzRole");
            }
            else
            {
                // Determine if the computer (also the user) can modify the AD or not
                // Computer could create a child object under computers container object?
                allowed = IsCreateComputerZoneAllowed();
            }

            return allowed;
        }

        /// <summary>
        /// Finds the assignment of the role to the all-Unix-users trustee in this computer's scope,
        /// or null. The role must be a Dz.Role, because its InternalRole is read through a cast;
        /// any other IRole implementation raises InvalidCastException.
        /// </summary>
        public IRoleAssignment GetRoleAssignmentToAllUnixUsers(IRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            IRoleAssignment ra = null;
            Scope scope = GetScope();
            if (scope != null)
            {
                ra = (from IRoleAssignment i
                      in Dz.RoleAssignments.Create(scope.Store.GetAssignmentFilter()
                                                    .InScope(scope)
                                                    .AssignedToRole(((Dz.Role)role).InternalRole)
                                                    .AssignedToPrincipal(TrusteeType.AllUnixUser)
                                                )
                      select i
                     ).FirstOrDefault();
            }
            return ra;
        }

        /// <summary>
        /// Same lookup as GetRoleAssignmentToAllUnixUsers, but for the all-AD-users trustee type.
        /// </summary>
        public IRoleAssignment GetRoleAssignmentToAllADUsers(IRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            IRoleAssignment ra = null;
            Scope scope = GetScope();
            if (scope != null)
            {
                ra = (from IRoleAssignment i
                      in Dz.RoleAssignments.Create(scope.Store.GetAssignmentFilter()
                                                    .InScope(scope)
                                                    .AssignedToRole(((Dz.Role)role).InternalRole)
                                                    .AssignedToPrincipal(TrusteeType.AllADUsers)
                                                )
                      select i
                     ).FirstOrDefault();
            }
            return ra;
        }

        /// <summary>
        /// Returns a new role assignment with no role, no trustee and TrusteeType.Unknown. No scope
        /// is checked or created here.
        /// </summary>
        public IRoleAssignment AddRoleAssignment()
        {
            return MzRoleAssignment.Create(this, null, null, TrusteeType.Unknown);
        }

        /// <summary>
        /// Profile deletion is not supported for this computer type.
        /// </summary>
        void IHierarchicalZoneComputer.DeleteAllProfiles()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Deletes the computer's scope from the store and writes a Delete audit record. On success
        /// it sets m_auditDeleteZoneDone, so a later Delete on this instance does not audit the
        /// deletion again. Without a scope it does nothing. Failures are audited and rethrown.
        /// </summary>
        public void DeleteZone()
        {
            Scope scope = GetScope();
            if (scope != null)
            {
                try
                {
                    scope.Delete();
                    new ComputerOperation().Success(
                       OpType.Delete,
                       DirectoryServices.GetCanonicalNameFromLdapPath(Zone.ADsPath),
                       m_name);
                    m_auditDeleteZoneDone = true;
                }
                catch (Exception e)
                {
                    new ComputerOperation().Failure(
                       OpType.Delete,
                       DirectoryServices.GetCanonicalNameFromLdapPath(Zone.ADsPath),
                       m_name,
                       e.Message);
                    throw;
                }

            }
        }

        #region IHierarchicalComputer membership
        /// <summary>
        /// Every member in this region throws InvalidOperationException, from shell and home
        /// directory through NSS variables to user and group Unix profiles.
        /// </summary>
        string IHierarchicalZoneComputer.UserShell
        {
            get
            {
                throw new InvalidOperationException();
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

        string IHierarchicalZoneComputer.UserHomeDirectory
        {
            get
            {
                throw new InvalidOperationException();
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

        IDictionary<string, string> IHierarchicalZoneComputer.NssVariables
        {
            get
            {
                throw new InvalidOperationException();
            }
        }

        System.Collections.IEnumerable IHierarchicalZoneComputer.GetNssVariables()
        {
            throw new InvalidOperationException();
        }

        string IHierarchicalZoneComputer.GetNssVariable(string name)
        {
            throw new InvalidOperationException();
        }

        void IHierarchicalZoneComputer.SetNssVariable(string name, string value)
        {
            throw new InvalidOperationException();
        }

        IComputerUserUnixProfiles IHierarchicalZoneComputer.GetUserUnixProfiles()
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetUserUnixProfile(IUser user)
        {
            throw new InvalidOperationException();
        }

        bool IHierarchicalZoneComputer.UserUnixProfileExists(IUser user)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetUserUnixProfileByUid(int uid)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetUserUnixProfileByUid(long uid)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetUserUnixProfileByName(string name)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetUserUnixProfileByDN(string dn)
        {
            throw new InvalidOperationException();
        }

        IComputerUserUnixProfiles IHierarchicalZoneComputer.GetLocalUserUnixProfiles()
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetLocalUserUnixProfile(string userName)
        {
            throw new InvalidOperationException();
        }

        Boolean IHierarchicalZoneComputer.LocalUserUnixProfileExists(string userName)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetLocalUserUnixProfileByUid(int uid)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetLocalUserUnixProfileByUid(long uid)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalUser IHierarchicalZoneComputer.GetLocalUserUnixProfileByDN(string dn)
        {
            throw new InvalidOperationException();
        }

        IComputerGroupUnixProfiles IHierarchicalZoneComputer.GetGroupUnixProfiles()
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetGroupUnixProfile(IGroup group)
        {
            throw new InvalidOperationException();
        }

        bool IHierarchicalZoneComputer.GroupUnixProfileExists(IGroup group)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetGroupUnixProfileByGid(int gid)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetGroupUnixProfileByGid(long gid)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetGroupUnixProfileByName(string name)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetGroupUnixProfileByDN(string dn)
        {
            throw new InvalidOperationException();
        }

        IComputerGroupUnixProfiles IHierarchicalZoneComputer.GetLocalGroupUnixProfiles()
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetLocalGroupUnixProfile(string groupName)
        {
            throw new InvalidOperationException();
        }

        bool IHierarchicalZoneComputer.LocalGroupUnixProfileExists(string groupName)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetLocalGroupUnixProfileByGid(int gid)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetLocalGroupUnixProfileByGid(long gid)
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetLocalGroupUnixProfileByDN(string dn)
        {
            throw new InvalidOperationException();
        }

        IUserUnixProfiles IHierarchicalZoneComputer.GetEffectiveUserUnixProfiles()
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetEffectiveGroupProfile(long gid)
        {
            throw new InvalidOperationException();
        }

        public IEnumerable<IHierarchicalGroup> GetEffectiveGroupUnixProfiles()
        {
            throw new InvalidOperationException();
        }

        IHierarchicalGroup IHierarchicalZoneComputer.GetEffectiveLocalGroupProfile(long gid)
        {
            throw new InvalidOperationException();
        }

        public IEnumerable<IHierarchicalGroup> GetEffectiveLocalGroupUnixProfiles()
        {
            throw new InvalidOperationException();
        }
        #endregion

        #region IWindowsComputer member
        /// <summary>
        /// Always Windows.
        /// </summary>
        public ComputerType Type
        {
            get
            {
                return ComputerType.Windows;
            }
        }

        /// <summary>
        /// Uses the session-wide cache when one is set. Otherwise it builds a new EffectiveCache on
        /// this computer's Cims session.
        /// </summary>
        public IWindowsUsers GetEffectiveWindowsUsers()
        {
            return new EffectiveWindowsUserCollection(CacheSession.Cache ?? new EffectiveCache (m_cims), this);
        }
        #endregion
        /// <summary>
        /// Grants delegation tasks to each trustee SID. Tasks are validated first, and each
        /// selected task becomes one task object keyed by its name, so a task listed twice makes
        /// Dictionary.Add throw ArgumentException. Each task is committed for every trustee in
        /// turn, and every success is audited. The first failing commit stops the whole operation.
        /// </summary>
        public void DelegateTask(IEnumerable<ComputerDelegationTasks> tasks, IEnumerable<SecurityIdentifier> trustees)
        {
            var sysSpeTasks = InitTasks();
            string invalidTasks = String.Empty;
            var isValid = ValidateTasks(tasks, sysSpeTasks, out invalidTasks);

            Dictionary<string, Interface.ITask> sysSpeTaskObjects = new Dictionary<string, Interface.ITask>();
            if (isValid)
            {
                // When ALL is requested, any other requested tasks are ignored and the two system
                // tasks are used instead.
                if (tasks.Contains(ComputerDelegationTasks.ALL))
                {
                    foreach (var task in sysSpeTasks)
                    {
                        sysSpeTaskObjects.Add(task.ToString(), GetDelegationTask(task));
                    }
                }
                else
                {
                    foreach (var task in tasks)
                    {
                        sysSpeTaskObjects.Add(task.ToString(), GetDelegationTask(task));
                    }
                }

                // Collects the SIDs whose commit succeeded; on failure, trustees not in this list
                // get a failure audit record. The list is not reset between tasks, only in the
                // failure handlers.
                var succeededUserList = new List<String>();
                foreach (var task in sysSpeTaskObjects)
                {
                    try
                    {
                        foreach (var userSid in trustees)
                        {
                            task.Value.Commit(userSid.ToString());
                            succeededUserList.Add(userSid.ToString());
                            ReportToEventsViewer(true, task.Key, userSid.ToString(), null);
                        }
                    }
                    catch (LoadTaskException ex)
                    {
                        // The inner message, with CR LF pairs removed, goes into the failure audit
                        // records. The thrown ApplicationException carries only the generic
                        // message naming the task.
                        var warningMsg1 = String.Format("Failed to load delegation rights {0}.", task.Key);
                        var warningMsg2 = ex.Message;
                        if (warningMsg2.Contains("\r\n"))
                        {
                            warningMsg2 = warningMsg2.Replace("\r\n", string.Empty);
                        }
                        foreach (var userSid in trustees.Cast<Object>().Where(userSid => !succeededUserList.Contains(userSid.ToString())))
                        {
                            ReportToEventsViewer(false, task.Key, userSid.ToString(), warningMsg2);
                        }
                        succeededUserList.Clear();
                        throw new ApplicationException(warningMsg1);
                    }
                    catch (ApplicationException ex)
                    {
                        // Handled the same way as LoadTaskException.
                        var warningMsg1 = String.Format("Failed to load delegation rights {0}.", task.Key);
                        var warningMsg2 = ex.Message;
                        if (warningMsg2.Contains("\r\n"))
                        {
                            warningMsg2 = warningMsg2.Replace("\r\n", string.Empty);
                        }
                        foreach (var userSid in trustees.Cast<Object>().Where(userSid => !succeededUserList.Contains(userSid.ToString())))
                        {
                            ReportToEventsViewer(false, task.Key, userSid.ToString(), warningMsg2);
                        }
                        succeededUserList.Clear();
                        throw new ApplicationException(warningMsg1);
                    }
                }
            }
            else
            {
                // invalidTasks already starts with a space, so one bad task named Foo gives
                // "Cannot delegate invalid task 'Foo'.".
                throw new ApplicationException(String.Format("Cannot delegate invalid task{0}.", invalidTasks));
            }
        }

        /// <summary>
        /// Audits one delegation outcome for one trustee. The SID is resolved to an account name
        /// through the zone session's server. The computer is named by the canonical form of its AD
        /// path and by Name.
        /// </summary>
        private void ReportToEventsViewer(bool isSucceeded, String task, String userSid, String warningMsg)
        {
            var zoneDN = DirectoryServices.GetCanonicalNameFromLdapPath(ADsPath);
            var userName = DirectoryServices.GetAccountNameFromSid(userSid, Zone.Cims.Server);
            if (isSucceeded)
                new DcAuditTrail.ComputerDelegation().Success(userName, task, zoneDN, Name);
            else
                new DcAuditTrail.ComputerDelegation().Failiure(userName, task, zoneDN, Name, warningMsg);
        }


        /// <summary>
        /// Maps a task to its task object from ComputerDelegation. Values other than the two system
        /// tasks give null.
        /// </summary>
        public Interface.ITask GetDelegationTask(ComputerDelegationTasks task)
        {
            Interface.ITask delegationTask = null;
            switch (task)
            {
                case ComputerDelegationTasks.RemoveWindowsComputer:
                    delegationTask = API.ComputerDelegation.GetRemoveWindowsComputerTask(this);
                    break;
                case ComputerDelegationTasks.ManageRoleAssignmentsInWindowsComputer:
                    delegationTask = API.ComputerDelegation.GetManageRoleAssignmentsInWindowsComputerTask(this);
                    break;
            }
            return delegationTask;
        }

        /// <summary>
        /// Fixed list of delegation tasks for a Windows computer. ALL expands to exactly these, in
        /// this order.
        /// </summary>
        private List<ComputerDelegationTasks> InitTasks()
        {
            var sysSpeTasks = new List<ComputerDelegationTasks>()
            {
                ComputerDelegationTasks.RemoveWindowsComputer,                   // Right 1
                ComputerDelegationTasks.ManageRoleAssignmentsInWindowsComputer   // Right 2
            };

            return sysSpeTasks;
        }
        /// <summary>
        /// A request is valid when every task is in the system list or equals zero, so an empty
        /// request is valid. Each rejected task is appended as a space and a quoted name; two bad
        /// tasks A and B give " 'A' 'B'".
        /// </summary>
        private bool ValidateTasks(IEnumerable<ComputerDelegationTasks> userSpecifiedTasks,
                                   List<ComputerDelegationTasks> sysSpecifiedTasks, out string invalidTasks)
        {
            var isValid = true;
            invalidTasks = String.Empty;
            foreach (var task in userSpecifiedTasks)
            {
                if ((!sysSpecifiedTasks.Contains(task)) && task != 0)
                {
                    invalidTasks += " '" + task.ToString() + "'";
                    isValid = false;
                }
            }
            return isValid;
        }

        /// <summary>
        /// Trustees explicitly holding one task, read through ComputerGetDelegation. Null for any
        /// other task value.
        /// </summary>
        private IEnumerable<SecurityIdentifier> GetTrusteesOnDelegationTask(ComputerDelegationTasks task,
                                                                    ComputerGetDelegation computerGetDelegation)
        {
            IEnumerable<SecurityIdentifier> trustees = null;
            switch (task)
            {
                case ComputerDelegationTasks.RemoveWindowsComputer:
                    trustees = computerGetDelegation.GetTrusteeOnRemoveWindowsComputerTask();
                    break;
                case ComputerDelegationTasks.ManageRoleAssignmentsInWindowsComputer:
                    trustees = computerGetDelegation.GetTrusteeOnManageRoleAssignmentsInWindowsComputerTask();
                    break;
            }
            return trustees;
        }
        /// <summary>
        /// Effective holders of one task among the given trustees. Null for any other task value.
        /// </summary>
        private IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteesOnDelegationTask(DirectoryEntry[] trustees,
                                                                    ComputerDelegationTasks task,
            ComputerGetDelegation computerGetDelegation)
        {
            IEnumerable<ComputerDelegationEffectiveTrustee> effectTrustees = null;
            switch (task)
            {
                case ComputerDelegationTasks.RemoveWindowsComputer:
                    effectTrustees = computerGetDelegation.GetEffectiveTrusteeOnRemoveWindowsComputerTask(trustees);
                    break;
                case ComputerDelegationTasks.ManageRoleAssignmentsInWindowsComputer:
                    effectTrustees = computerGetDelegation.GetEffectiveTrusteeOnManageRoleAssignmentsInWindowsComputerTask(trustees);
                    break;
            }
            return effectTrustees;
        }

        /// <summary>
        /// Lists (trustee, task) pairs for the requested tasks, with ALL expanding to both system
        /// tasks. Because this is an iterator, validation, the invalid-task exception and all
        /// directory reads happen only when enumeration starts, not when the method is called.
        /// </summary>
        public IEnumerable<ComputerDelegationTrustee> GetDelegation(IEnumerable<ComputerDelegationTasks> tasks)
        {

            var sysSpeTasks = InitTasks();
            var invalidTasks = String.Empty;
            var isValid = ValidateTasks(tasks, sysSpeTasks, out invalidTasks);

            if (isValid)
            {
                var computerGetDelegation = new ComputerGetDelegation(this);
                if (tasks.Contains(ComputerDelegationTasks.ALL))
                {
                    foreach (var task in sysSpeTasks)
                    {
                        foreach (var trustee in GetTrusteesOnDelegationTask(task, computerGetDelegation))
                        {
                            yield return new ComputerDelegationTrustee()
                                                    {Trustee = trustee, ComputerTask = task};
                        }
                    }
                }
                else
                {
                    foreach (var task in tasks)
                    {
                        foreach (var trustee in GetTrusteesOnDelegationTask(task, computerGetDelegation))
                        {
                            yield return new ComputerDelegationTrustee()
                                                    {Trustee = trustee, ComputerTask = task};
                        }
                    }
                }
            }
            else
            {
                throw new ApplicationException(String.Format("Cannot get invalid task{0}.", invalidTasks));
            }
        }

        /// <summary>
        /// Effective delegation for the given trustees, with the same validation, ALL expansion and
        /// deferred execution as GetDelegation.
        /// </summary>
        public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveDelegation(DirectoryEntry[] trustees, IEnumerable<ComputerDelegationTasks> tasks)
        {
            var sysSpeTasks = InitTasks();
            var invalidTasks = String.Empty;
            var isValid = ValidateTasks(tasks, sysSpeTasks, out invalidTasks);

            if (isValid)
            {
                var computerGetDelegation = new ComputerGetDelegation(this);
                if (tasks.Contains(ComputerDelegationTasks.ALL))
                {
                    foreach (var task in sysSpeTasks)
                    {
                        foreach (var trustee in GetEffectiveTrusteesOnDelegationTask(trustees, task, computerGetDelegation))
                        {
                            yield return trustee;
                        }
                    }
                }
                else
                {
                    foreach (var task in tasks)
                    {
                        foreach (var trustee in GetEffectiveTrusteesOnDelegationTask(trustees, task, computerGetDelegation))
                        {
                            yield return trustee;
                        }
                    }
                }
            }
            else
            {
                throw new ApplicationException(String.Format("Cannot get invalid task{0}.", invalidTasks));
            }
        }

        /// <summary>
        /// Checks one task for one trustee. A zero task means every system task must be effective;
        /// the checks are combined with &amp;&amp;, so they stop at the first false. Invalid tasks
        /// throw ApplicationException at once, since this method is not an iterator.
        /// </summary>
        public Boolean CheckEffectiveDelegationLegacy(DirectoryEntry trustee, ComputerDelegationTasks task)
        {
            var result = false;
            var sysSpeTasks = InitTasks();
            string invalidTasks;
            var isValid = ValidateTasks(new List<ComputerDelegationTasks> { task }, sysSpeTasks, out invalidTasks);
            if (isValid)
            {
                var computerGetDelegation = new ComputerGetDelegation(this);
                if (task == 0)
                {
                    if (sysSpeTasks != null && sysSpeTasks.Count > 0)
                    {
                        result = true;
                        foreach (var task1 in sysSpeTasks)
                        {
                            result = result && CheckEffectiveOnDelegationTask(trustee, task1, computerGetDelegation);
                        }
                    }
                }
                else
                {
                    result = CheckEffectiveOnDelegationTask(trustee, task, computerGetDelegation);
                }
            }
            else
            {
                throw new ApplicationException(String.Format("Cannot get invalid task{0}.", invalidTasks));
            }

            return result;
        }

        /// <summary>
        /// Dispatches a single task check to ComputerGetDelegation. Other task values give false.
        /// </summary>
        private static Boolean CheckEffectiveOnDelegationTask(DirectoryEntry trustee, ComputerDelegationTasks task,
                                                        ComputerGetDelegation acctGetDelegation)
        {
            var result = false;
            switch (task)
            {
                case ComputerDelegationTasks.RemoveWindowsComputer:
                    result = acctGetDelegation.CheckEffectiveOnRemoveWindowsComputerTask(trustee);
                    break;
                case ComputerDelegationTasks.ManageRoleAssignmentsInWindowsComputer:
                    result = acctGetDelegation.GetManageRoleAssignmentsInWindowsComputerTask(trustee);
                    break;
            }

            return result;
        }
    }
}
