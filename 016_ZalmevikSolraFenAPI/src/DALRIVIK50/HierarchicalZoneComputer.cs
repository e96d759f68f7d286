using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.ComponentModel;
using System.Security.Principal;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.API.EffectiveUsers;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.API.Properties;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// <para>Provides methods and properties to manage a computer object in accordance with the hierarchical zone schema model.</para>
    /// <para>This type implements the <see cref="Zalmevik.SolraFen.API.IComputer"/> interface</para>
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Zalmevik.SolraFen.HierarchicalZoneComputer")]
    [ComVisible(true)]
    public class HierarchicalZoneComputer : IHierarchicalZoneComputer, IComputer
    {
        public const string CURRENT_VERSION_STRING = "$CimsComputerVersion3";
        internal const string VERSION_STRING_PREFIX = "$CimsComputerVersion";

        public const string CURRENT_COMPUTER_ZONE_VERSION_STRING = "$CimsComputerZoneVersion1";
        internal const string COMPUTER_VERSION_STRING_PREFIX = "$CimsComputerZoneVersion";

        internal const string COMPUTER_SCOPE_VERSION_PREFIX = "$CimsComputerZone";
        internal const string CURRENT_COMPUTER_SCOPE_VERSION = "$CimsComputerZone1";

        public const int PRE_WINDOWS_2000_LENGTH = 15;

        internal const string ATTRIBUTE_UNIX_ENABLED = "unix_enabled";
        internal const string ATTRIBUTE_APPLICATION_ENABLED = "app_enabled";
        internal const string ATTRIBUTE_AGENT_VERSION = "agentVersion";
        internal const string ATTRIBUTE_WORKFLOW_VERSION = "workflowVersion";
        internal const string ATTRIBUTE_OPERATING_SYSTEM = "operatingSystem";
        internal const string ATTRIBUTE_POSTAL_ADDRESS = "postalAddress";

        internal const string ATTRIBUTE_TOMCAT_ENABLED = "tomcat_enabled";
        internal const string ATTRIBUTE_JBOSS_ENABLED = "jboss_enabled";
        internal const string ATTRIBUTE_WEBLOGIC_ENABLED = "weblogic_enabled";
        internal const string ATTRIBUTE_WEBSPHERE_ENABLED = "websphere_enabled";
        internal const string ATTRIBUTE_APACHE_ENABLED = "apache_enabled";
        internal const string ATTRIBUTE_DB2_ENABLED = "db2_enabled";

        internal const string ATTRIBUTE_NIS_SERVER = "nisserver";

        internal const string ATTRIBUTE_AGENTLESS_CLIENT = "agentless";

        internal const string TATOO_AD_ATTRIBUTE = "operatingSystemServicePack";
        internal const string TATOO_PREFIX = "GalteVex";
        internal const char TATOO_PACKAGE_SPLIT = ' ';
        internal const char TATOO_STRING_SPLIT = ':';
        internal const string TATOO_ZONED_FLAG = "Z";
        internal const string TATOO_NULL_ZONE_FLAG = "N";
        internal const string TATOO_WORKSTATION_FLAG = "W";
        internal const string TATOO_EXPRESS_FLAG = "E";

        const string UNKNOWN_AGENT_VERSION = "<Unknown>";

        private const string ALLOWED_CHILD_CLASSES_EFF = "allowedChildClassesEffective";

        private Cims m_cims;

        // The fully qualified distinguished name of the profile
        private string m_adObjectPath;

        // The fully qualified distinguished name of computer zone
        private string m_zoneObjectPath;

        // The canonical name (X500 style name) of the profile
        private string m_canonicalName;

        // The short name of the profile
        private string m_name;

        // The computer zone mode
        private ComputerZoneMode m_zoneMode;

        // The service connection point profile object
        private CimsDataObject m_dataObject;

        // The data payload of computer zone object
        private CimsData m_dataZone;

        // The hierarchical zone containing the computer
        private Zone m_zone;

        // Associated AD object
        private DirectoryEntry m_de;
        private DirectoryEntry m_usersContainer;
        private DirectoryEntry m_localUsersContainer;
        private bool m_auditDeleteZoneDone;

        internal const string COMPUTER_CLASS_NAME = "computer";
        internal const string COMPUTER_ZONE_CLASS_NAME = "container";
        internal const string COMPUTER_ZONE_SUFFIX = ":zone";
        internal const string ADOBJECT_ATTRIBUTE_DATA = "keywords";
        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
        internal const string ADOBJECT_ATTRIBUTE_NAME = "cn";

        internal const string ATTRIBUTE_SCHEMA = "schema";
        internal const string ATTRIBUTE_AVAILABLE_SHELLS = "availableshells";
        internal const string ATTRIBUTE_UID_RESERVED = "uidreserved";
        internal const string ATTRIBUTE_GID_RESERVED = "gidreserved";
        internal const string ATTRIBUTE_VARIABLE_SHELL = "variableshell";
        internal const string ATTRIBUTE_VARIABLE_HOME = "variablehome";
        internal const string ATTRIBUTE_DEFAULT_GROUP_GID = "defaultgroupgid";
        internal const string ATTRIBUTE_DEFAULT_GROUP_NAME = "groupname";
        internal const string ATTRIBUTE_DEFAULT_UID = "defaultuid";
        internal const string ATTRIBUTE_DEFAULT_USER_NAME = "username";
        internal const string ATTRIBUTE_DEFAULT_HOME_DIRECTORY = "defaulthome";
        internal const string ATTRIBUTE_DEFAULT_SHELL = "defaultshell";
        internal const string ATTRIBUTE_DEFAULT_GID = "defaultgid";
        internal const string ATTRIBUTE_DEFAULT_GECOS = "defaultgecos";
        internal const string ATTRIBUTE_DEFAULT_ROLE = "defaultrole";
        internal const string ATTRIBUTE_PARENTLINK = "parentLink";
        internal const string ATTRIBUTE_POSTAL_ADDRESS_VALUE_PREFERRED_SITE = "PreferredSite";
        internal const string ATTRIBUTE_POSTAL_ADDRESS_VALUE_SUBNET_SITE = "SubnetSite";

        internal static readonly string[] COMP_ZONE_REQUIRED_ATTRIBUTES = { ADOBJECT_ATTRIBUTE_NAME, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, HierarchicalZoneComputer.ADOBJECT_ATTRIBUTE_DATA };

        public static readonly string[] COMPUTER_CONTAINER_CATEGORYS
            = { COMPUTER_ZONE_CLASS_NAME, "domainDNS", "country", "organizationalUnit", "organization" };


        #region NSS variables

        Dictionary<string, string> m_nssVars = new Dictionary<string, string>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class.
        /// </summary>
        /// <param name="path">The LDAP path to the service connection point object or computer. This corresponds to the .NET DirectoryEntry.Path property value.</param>
        /// <param name="cims">The computer Identity Management Services to which this object belongs.</param>
        /// <exception cref="System.ArgumentException">path cannot be <see langword="null"/> or empty.</exception>
        /// <exception cref="System.ArgumentNullException">cims cannot be <see langword="null"/>.</exception>
        /// <exception cref="System.ApplicationException">The object does not exist or it is not an AD computer or a service connection point object.</exception>
        internal HierarchicalZoneComputer(string path, Cims cims)
        {
            Trace.Information("NGComputer ctor(string, string) Begin...");
            Trace.Information("Path: {0}, Server: {1}, Username: {2}", path, cims.Server, cims.UserName);

            if (path == null || path.Length <= 0)
            {
                throw new ArgumentException("Path to the computer object cannot be empty", "path");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            path = cims.GcToLdap(path);

            string profileDn = DirectoryServices.GetDNFromLdapPath(path);
            m_cims = cims;
            m_adObjectPath = path;
            // Reads the agent version and zone mode from the AD computer before any profile
            // search. Express and Workstation modes skip the whole search, because those computers
            // are not tied to a profile object.
            PasteTatooInfo(ADObject, out string strAgentVersion, out m_zoneMode);

            // Only Zoned, NullZone and Unknown modes reach the searches below. Express and
            // Workstation computers go straight to the name setup with no profile data.
            if (m_zoneMode != ComputerZoneMode.Express && m_zoneMode != ComputerZoneMode.Workstation)
            {
                string adDn = DirectoryServices.GetDomainNameFromDN(profileDn);
                string profileServer = m_cims.GetDcOnDomain(adDn);

                m_dataObject = null;
                bool sameForest = false;
                try
                {
                    sameForest = !DirectoryServices.IsOnDifferentForest(m_cims.Server, profileServer, m_cims.GetConnection());
                }
                catch (ApplicationException e)
                {
                    // OBSOLETE AIX 5.2, AIX PFE, HP-UX 11.0 using AD 2003
                    // underlying api doesn't work on AIX 5.2 or PFE, 11.0, this usually won't happen because PFEs are joined on AD 2008
                    // but it doesn't prevent awdc from starting..
                    Trace.Information("Unable to perform different forest checking", e);
                }
                // When this is true, the profile is looked up on the domain controller of the
                // computer's own domain and matched through managedBy. Exactly one hit is
                // accepted. More than one means the computer is joined to several zones and is an
                // error.
                if (sameForest)
                {
                    DirectorySearcherEx searcher = new DirectorySearcherEx(profileServer, m_cims.UserName, m_cims.Password);
                    searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING),
                        SearchFilter.EqualityMatch("managedBy", profileDn));
                    Trace.Information("Computer ctor searching dc \"{0}\" for profiles", cims.Server);
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        if (results.Count == 1)
                        {
                            SearchResult result = results[0];
                            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
                        }
                        else if (results.Count > 1)
                        {
                            Trace.Error("Computer joined to multiple zones, ADsPath: {0}", path);
                            throw new MutliZonedComputerException(m_adObjectPath, "Computer joined to multiple zones");
                        }
                    }
                }
                // Next lookup: search the connected server for a profile whose keywords hold
                // "parentLink:<computer identifier>". It runs when the managedBy search found
                // nothing or was skipped.
                if (m_dataObject == null)
                {
                    DirectoryEntry computer = GetDirectoryEntry();
                    if (computer != null)
                    {
                        Trace.Information("Computer ctor searching dc {0} for profiles", m_cims.Server);
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
                        {
                            searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                            searcher.SearchFilter = SearchFilter.And(
                                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING),
                                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, string.Format("{0}:{1}", ATTRIBUTE_PARENTLINK, CimsDataObject.GetDirectoryObjectIdentifier(computer))));
                            searcher.Target = DirectorySearcherEx.TargetType.DC;
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                if (results.Count == 1)
                                {
                                    SearchResult result = results[0];
                                    m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
                                }
                                else if (results.Count > 1)
                                {
                                    Trace.Error("Computer joined to multiple zones, ADsPath: {0}", path);
                                    throw new MutliZonedComputerException(m_adObjectPath, "The computer had joined to more than one zone.");
                                }
                            }
                            // Last lookup: the same filter is run against the global catalog. If
                            // no GC is reachable, the NoGcException is only logged, so the
                            // computer may still end up with no profile.
                            if (m_dataObject == null)
                            {
                                Trace.Information("Computer ctor searching gc {0} for profiles", m_cims.Server);
                                searcher.Target = DirectorySearcherEx.TargetType.GC;
                                searcher.Gc = m_cims.Gc;
                                try
                                {
                                    using (SearchResultCollection results = searcher.FindAll())
                                    {
                                        if (results.Count == 1)
                                        {
                                            SearchResult result = results[0];
                                            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
                                        }
                                        else if (results.Count > 1)
                                        {
                                            Trace.Error("Computer joined to multiple zones, ADsPath: {0}", path);
                                            throw new MutliZonedComputerException(m_adObjectPath, "The computer had joined to more than one zone.");
                                        }
                                    }
                                }
                                catch (NoGcException ex)
                                {
                                    // Lacking a GC is not fatal here. The null check after the
                                    // search decides whether construction fails.
                                    Trace.Warning("No available GC server for '{0}'.", m_cims.Server);
                                }
                            }
                        }
                    }
                    else
                    {
                        Trace.Warning("AD computer does not exist {0}", m_adObjectPath);
                    }
                }
            }
            // With no profile found, Unknown, Zoned and NullZone modes cannot be represented and
            // throw. Express and Workstation computers are still built without a profile object.
            if (m_dataObject == null)
            {
                if (m_zoneMode == ComputerZoneMode.Unknown || m_zoneMode == ComputerZoneMode.Zoned || m_zoneMode == ComputerZoneMode.NullZone)
                {
                    throw new ProfileNotFoundException(m_adObjectPath, Resources.ErrorNotJoinToZone);
                }
            }
            else
            {
                // A profile found by any search makes the computer Zoned, whatever the tattoo
                // said. The AD path is replaced with the one the profile points at.
                m_adObjectPath = m_dataObject.AssociatedObjectPath;
                m_zoneMode = ComputerZoneMode.Zoned;
            }
            if (m_adObjectPath != null)
            {
                // The names are taken from the DN that was passed in, not from the profile's
                // associated path. The two are the same object whenever a profile was found
                // through it.
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(profileDn);
                string firstDn = DirectoryServices.GetFirstDNAttribute(profileDn);
                m_name = DirectoryServices.GetNameFromCN(firstDn);
            }
            else
            {
                m_canonicalName = null;
                m_name = null;
            }
            // The computer zone record is optional. Without it, m_dataZone stays null, no NSS
            // variables are loaded, and m_zoneObjectPath stays null.
            SearchResult result2 = GetComputerZone();
            if (result2 != null)
            {
                m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(result2, "description"));
                m_zoneObjectPath = m_cims.GcToLdap(result2.Path);

                // Must run after m_dataZone is set, because it rebuilds m_nssVars from the
                // '%'-prefixed keys.
                InitNssVariables();

                // This is the name fallback when no AD computer gave one. The ":zone" suffix is
                // stripped from the computer zone CN, for example "host.example.com:zone" becomes
                // "host.example.com".
                if (string.IsNullOrEmpty(m_name))
                {
                    string computerZoneDn = DirectoryServices.GetDNFromLdapPath(m_zoneObjectPath);
                    string rdn = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(computerZoneDn));
                    m_name = HierarchicalZoneComputer.GetDnsNameFromComputerZoneName(rdn);
                }
            }

            Trace.Information("Computer Completed");
        }

        /// <summary>
        /// Delegates everything to the path constructor and then keeps the caller's entry. ADObject
        /// will return this entry instead of binding again. Note that the path constructor has
        /// already bound its own entry through ADObject while reading the tattoo.
        /// </summary>
        internal HierarchicalZoneComputer(DirectoryEntry de, Cims cims)
            : this(de.Path, cims)
        {
            m_de = de;
        }

        /// <summary>
        /// Initializes a new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class using the same credential of the Cims object.
        /// </summary>
        /// <param name="computer">A DirectoryServices. SearchResult object referencing a CIMS service connection point object (shcCommaeraInfo) or AD computer object. This object has to be managed by Zalmevik CIMS.</param>
        /// <param name="cims">The computer Identity Management Services to which this object belongs.</param>
        internal HierarchicalZoneComputer(SearchResult result, Cims cims)
        {
            Trace.Information("Computer ctor(SearchResult, Cims) Begin...");
            if (result == null)
            {
                throw new ArgumentNullException("result", "Search result cannot be null");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            m_cims = cims;
            // A search result is always treated as a profile (SCP) hit, so the mode is forced to
            // Zoned without reading any tattoo.
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
            m_zoneMode = ComputerZoneMode.Zoned;
            m_adObjectPath = m_dataObject.AssociatedObjectPath;
            // A profile with no associated AD computer is an orphan. Its name then comes from the
            // profile's own RDN instead.
            if (m_adObjectPath != null)
            {
                string profileDn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(profileDn);
                string firstDn = DirectoryServices.GetFirstDNAttribute(profileDn);
                m_name = DirectoryServices.GetNameFromCN(firstDn);
            }
            else
            {
                m_canonicalName = null;
                string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                m_name = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(dn));
            }
            SearchResult result2 = GetComputerZone();
            if (result2 != null)
            {
                m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(result2, "description"));
                m_zoneObjectPath = m_cims.GcToLdap(result2.Path);

                InitNssVariables();

                if (string.IsNullOrEmpty(m_name))
                {
                    string computerZoneDn = DirectoryServices.GetDNFromLdapPath(m_zoneObjectPath);
                    string rdn = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(computerZoneDn));
                    m_name = HierarchicalZoneComputer.GetDnsNameFromComputerZoneName(rdn);
                }
            }
            Trace.Information("Computer ctor(SearchResult, Cims) Completed");
        }

        /// <summary>
        /// Initializes a new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class using the same credential of the Cims object.
        /// </summary>
        /// <param name="computer">A DirectoryServices. SearchResult object referencing a CIMS service connection point object (shcCommaeraInfo) or AD computer object. This object has to be managed by Zalmevik CIMS.</param>
        /// <param name="cims">The computer Identity Management Services to which this object belongs.</param>
        internal HierarchicalZoneComputer(ComputerSearcherResult cmpSearcherResult, Cims cims)
        {
            Trace.Information("Computer ctor(ComputerSearcherResult, Cims) Begin...");
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            m_cims = cims;
            // Each part of the searcher result is optional: the profile (SCP), the AD computer,
            // and the computer zone. Each one that is missing leaves its fields null.
            m_dataObject = (cmpSearcherResult.ScpResult != null) ? new CimsDataObject(CURRENT_VERSION_STRING, m_cims, cmpSearcherResult.ScpResult) : null;
            m_zoneMode = ComputerZoneMode.Zoned;           
            // The AD computer result wins over ManagedByPath. An empty ManagedByPath counts as
            // missing, which makes the computer an orphan (IsOrphan).
            m_adObjectPath = (cmpSearcherResult.AdResult != null ? cmpSearcherResult.AdResult.Path : (!String.IsNullOrEmpty(cmpSearcherResult.ManagedByPath) ? cmpSearcherResult.ManagedByPath : null));
            if (m_dataObject != null)
            {
                if (m_adObjectPath != null)
                {
                    string profileDn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                    m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(profileDn);
                    string firstDn = DirectoryServices.GetFirstDNAttribute(profileDn);
                    m_name = DirectoryServices.GetNameFromCN(firstDn);
                }
                else
                {
                    m_canonicalName = null;
                    string dn = DirectoryServices.GetDNFromLdapPath(cmpSearcherResult.ScpResult.Path);
                    m_name = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(dn));
                }
            }
            else if (m_adObjectPath != null)
            {
                string profileDn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(profileDn);
                string firstDn = DirectoryServices.GetFirstDNAttribute(profileDn);
                m_name = DirectoryServices.GetNameFromCN(firstDn);
            }
            else
            {
                m_canonicalName = null;
                m_name = null;
            }

            if (cmpSearcherResult.CmpZoneResult != null)
            {
                m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(cmpSearcherResult.CmpZoneResult, "description"));
                m_zoneObjectPath = m_cims.GcToLdap(cmpSearcherResult.CmpZoneResult.Path);

                InitNssVariables();

                if (string.IsNullOrEmpty(m_name))
                {
                    // Unlike the other constructors, only the first DNS label is kept here. For
                    // example "host.example.com:zone" gives "host". If the CN splits into no
                    // labels, the name is the empty string.
                    var dnsNames = GetDnsNameFromComputerZoneName(DirectoryEntryEx.GetProperties(cmpSearcherResult.CmpZoneResult, ADOBJECT_ATTRIBUTE_NAME)[0].ToString()).Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    var dnsName = dnsNames.Length < 1 ? string.Empty : dnsNames[0];
                    m_name = dnsName;
                }
            }
            Trace.Information("Computer ctor(ComputerSearcherResult, Cims) Completed");
        }

        /// <summary>
        /// Initializes a new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class using the same credential of the Cims object.
        /// </summary>
        /// <param name="computer">A DirectoryServices. ManagedComputerInfo object referencing a CIMS service connection point object (shcCommaeraInfo) or AD computer object. This object has to be managed by Zalmevik CIMS.</param>
        /// <param name="cims">The computer Identity Management Services to which this object belongs.</param>
        internal HierarchicalZoneComputer(ManagedComputerInfo mcomp, ComputerInfo comp, Cims cims)
        {
            m_cims = cims;
            // This constructor does no null checks, and it requires comp.Dn to be set. The AD path
            // is always built against a domain controller of the DN's domain.
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, mcomp);
            m_zoneMode = ComputerZoneMode.Zoned;
            string domain = DirectoryServices.GetDomainNameFromDN(comp.Dn);
            string server = m_cims.Session.GetDomainController(domain).Name;
            m_adObjectPath = DirectoryServices.GetLdapPathFromDN(server, comp.Dn);
            string profileDn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
            m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(profileDn);
            string firstDn = DirectoryServices.GetFirstDNAttribute(profileDn);
            m_name = DirectoryServices.GetNameFromCN(firstDn);

            // HasContainer tells whether a computer zone record was loaded alongside the profile.
            // Without one, no NSS variables are initialised beyond the empty default dictionary.
            if (mcomp.HasContainer)
            {
                m_dataZone = new CimsData(mcomp.ContainerCram);

                domain = DirectoryServices.GetDomainNameFromDN(mcomp.ContainerDn);
                server = m_cims.Session.GetDomainController(domain).Name;
                m_zoneObjectPath = DirectoryServices.GetLdapPathFromDN(server, mcomp.ContainerDn);

                InitNssVariables();

                if (string.IsNullOrEmpty(m_name))
                {
                    string computerZoneDn = DirectoryServices.GetDNFromLdapPath(m_zoneObjectPath);
                    string rdn = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(computerZoneDn));
                    m_name = HierarchicalZoneComputer.GetDnsNameFromComputerZoneName(rdn);
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class.
        /// </summary>
        /// <param name="profilePath">The LDAP path to the service connection point object (shcCommaeraInfo). This corresponds to the .NET DirectoryEntry.Path property value.</param>
        /// <param name="cims">The computer Identity Management Services to which this object belongs.</param>
        internal HierarchicalZoneComputer(Cims cims, string profilePath)
        {
            Trace.Information("Computer ctor(Cims, string) Begin...");
            if (string.IsNullOrEmpty(profilePath))
            {
                // Unlike the other constructors, an empty path throws ArgumentNullException here,
                // not ArgumentException.
                throw new ArgumentNullException("profilePath", "profilePath cannot be null or empty");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            m_cims = cims;
            // The path must point at the profile (SCP). The AD computer is reached only through
            // the profile's associated path.
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, profilePath);
            m_zoneMode = ComputerZoneMode.Zoned;
            m_adObjectPath = m_dataObject.AssociatedObjectPath;
            if (m_adObjectPath != null)
            {
                string profileDn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(profileDn);
                string firstDn = DirectoryServices.GetFirstDNAttribute(profileDn);
                m_name = DirectoryServices.GetNameFromCN(firstDn);
            }
            else
            {
                m_canonicalName = null;
                string dn = DirectoryServices.GetDNFromLdapPath(profilePath);
                m_name = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(dn));
            }
            SearchResult result = GetComputerZone();
            if (result != null)
            {
                m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(result, "description"));
                m_zoneObjectPath = m_cims.GcToLdap(result.Path);

                InitNssVariables();

                if (string.IsNullOrEmpty(m_name))
                {
                    string computerZoneDn = DirectoryServices.GetDNFromLdapPath(m_zoneObjectPath);
                    string rdn = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(computerZoneDn));
                    m_name = HierarchicalZoneComputer.GetDnsNameFromComputerZoneName(rdn);
                }
            }
            Trace.Information("Computer ctor(Cims, string) Completed");
        }

        /// <summary>
        /// The default constructor that is used by NewInstanceWithZone static methods.
        /// </summary>
        private HierarchicalZoneComputer()
        {
        }

        /// <summary>
        /// Creates a new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class at the specified computer zone with the same credentials of the Cims object.
        /// </summary>
        /// <param name="zoneResult">A DirectoryServices.SearchResult object referencing a CIMS computer zone object (shcCommaeraInfo).</param>
        /// <param name="cims">The computer Identity Management Services to which this object belongs.</param>
        /// <returns>A new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class using the same connection credentials as the Cims object.</returns>
        internal static HierarchicalZoneComputer CreateInstanceWithZone(SearchResult zoneResult, Cims cims)
        {
            // The instance is created before the arguments are checked, so a null argument throws
            // without any further side effects.
            HierarchicalZoneComputer obj = new HierarchicalZoneComputer();
            Trace.Information("NewInstanceWithZone(SearchResult, Cims) Begin...");
            if (zoneResult == null)
            {
                throw new ArgumentNullException("zoneResult", "Search result cannot be null");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            obj.m_cims = cims;
            obj.m_dataObject = null;
            obj.m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(zoneResult, "description"));
            obj.m_zoneObjectPath = cims.GcToLdap(zoneResult.Path);

            obj.InitNssVariables();

            string dn = DirectoryServices.GetDNFromLdapPath(zoneResult.Path);
            string firstDn = DirectoryServices.GetFirstDNAttribute(dn);
            string name = DirectoryServices.GetNameFromCN(firstDn);
            // The ":zone" suffix is matched ignoring case. It is removed at its last occurrence,
            // for example "Host.example.com:ZONE" becomes "Host.example.com". This name is only
            // provisional and is replaced below.
            if (name.EndsWith(HierarchicalZoneComputer.COMPUTER_ZONE_SUFFIX, true, System.Globalization.CultureInfo.InstalledUICulture))
            {
                name = name.Remove(name.Length - HierarchicalZoneComputer.COMPUTER_ZONE_SUFFIX.Length);
            }
            obj.m_name = name;
            obj.m_zoneMode = ComputerZoneMode.Zoned;
            SearchResult profileResult = null;
            // The computer zone's parentLink holds the SID of the AD computer. An empty value
            // means an older schema, where the computer is instead found by the DNS host name in
            // the zone's CN.
            string prtLink = obj.m_dataZone[ATTRIBUTE_PARENTLINK].Value as string;
            if (string.IsNullOrEmpty(prtLink))
            {
                // Compatibility code to support DALRIVIK 2.x(and earlier releases) schema.
                profileResult = GetAdComputerByZonePath(cims, zoneResult.Path);
            }
            else
            {
                // A missing or unreadable linked computer is only logged. The object is still
                // built as an orphan, so that a computer zone whose AD computer is gone can still
                // be loaded and removed.
                try
                {
                    profileResult = cims.SearchBySid(prtLink);
                }
                catch (COMException ex)
                {
                    //6.0 force delete if associated computer is missing.
                    Trace.Warning("Failed to load AD computer from computer zone parent link {0} : {1}", prtLink, ex);
                }
                catch (ApplicationException ex)
                {
                    Trace.Warning("Failed to load AD computer from computer zone parent link {0} : {1}", prtLink, ex);
                }
            }
            // Either an AD computer was found, and it supplies the path and names, or the zone
            // stands alone and only a name is derived from its CN.
            if (profileResult != null)
            {
                obj.m_adObjectPath = profileResult.Path;
                obj.m_canonicalName = DirectoryServices.GetCanonicalNameFromLdapPath(profileResult.Path);
                obj.m_name = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(profileResult.Path));
            }
            else
            {
                // Support joining computer to an empty container, which will be used by 
                // SolraFen.OAUTH to register trusted OAUTH API clients
                obj.m_adObjectPath = null;
                obj.m_canonicalName = null;
                // Keeps the first DNS label of the zone CN. For example
                // "web01.corp.example.com:zone" gives "web01". A CN that yields no labels gives an
                // empty name.
                string[] dnsNames = GetDnsNameFromComputerZoneName(DirectoryEntryEx.GetProperties(zoneResult, ADOBJECT_ATTRIBUTE_NAME)[0].ToString()).Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                string dnsName = dnsNames.Length < 1 ? string.Empty : dnsNames[0];
                obj.m_name = dnsName;
            }
            Trace.Information("NewInstanceWithZone(SearchResult, Cims) Completed");
            return obj;
        }

        /// <summary>
        /// Creates a new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class at the specified computer zone with the same credentials of the Cims object.
        /// </summary>
        /// <param name="zoneResult">A DirectoryServices.DirectoryEntry object referencing a CIMS computer zone object (shcCommaeraInfo).</param>
        /// <param name="cims">The computer Identity Management Services to which this object belongs.</param>
        /// <returns>A new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class using the same connection credentials as the Cims object.</returns>
        internal static HierarchicalZoneComputer CreateInstanceWithZone(DirectoryEntry zoneEntry, Cims cims)
        {
            HierarchicalZoneComputer obj = new HierarchicalZoneComputer();
            Trace.Information("NewInstanceWithZone(SearchResult, Cims) Begin...");
            if (zoneEntry == null)
            {
                throw new ArgumentNullException("zoneEntry", "Search result cannot be null");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            obj.m_cims = cims;
            obj.m_dataObject = null;
            obj.m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(zoneEntry, "description"));
            obj.m_zoneObjectPath = cims.GcToLdap(zoneEntry.Path);

            obj.InitNssVariables();

            string dn = DirectoryServices.GetDNFromLdapPath(zoneEntry.Path);
            string firstDn = DirectoryServices.GetFirstDNAttribute(dn);
            string name = DirectoryServices.GetNameFromCN(firstDn);
            if (name.EndsWith(HierarchicalZoneComputer.COMPUTER_ZONE_SUFFIX, true, System.Globalization.CultureInfo.InstalledUICulture))
            {
                name = name.Remove(name.Length - HierarchicalZoneComputer.COMPUTER_ZONE_SUFFIX.Length);
            }
            obj.m_name = name;
            obj.m_zoneMode = ComputerZoneMode.Zoned;
            SearchResult profileResult = null;
            // Same resolution as the SearchResult overload: a parentLink SID first, then, for the
            // older schema, a lookup by DNS host name.
            string prtLink = obj.m_dataZone[ATTRIBUTE_PARENTLINK].Value as string;
            if (string.IsNullOrEmpty(prtLink))
            {
                // Compatibility code to support DALRIVIK 2.x(and earlier releases) schema.
                profileResult = GetAdComputerByZonePath(cims, zoneEntry.Path);
            }
            else
            {
                try
                {
                    profileResult = cims.SearchBySid(prtLink);
                }
                catch (COMException ex)
                {
                    //6.0 force delete if associated computer is missing.
                    Trace.Warning("Failed to load AD computer from computer zone parent link {0} : {1}", prtLink, ex);
                }
                catch (ApplicationException ex)
                {
                    Trace.Warning("Failed to load AD computer from computer zone parent link {0} : {1}", prtLink, ex);
                }
            }
            if (profileResult != null)
            {
                obj.m_adObjectPath = profileResult.Path;
                obj.m_canonicalName = DirectoryServices.GetCanonicalNameFromLdapPath(profileResult.Path);
                obj.m_name = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(profileResult.Path));
            }
            else
            {
                // Support joining computer to an empty container, which will be used by 
                // SolraFen.OAUTH to register trusted OAUTH API clients
                obj.m_adObjectPath = null;
                obj.m_canonicalName = null;
                // Unlike the SearchResult overload, the first label is taken only when the CN ends
                // in ":zone". Otherwise the name set above from the RDN is kept.
                string dnsName = DirectoryEntryEx.GetProperties(zoneEntry, ADOBJECT_ATTRIBUTE_NAME).Value.ToString();
                if (dnsName.EndsWith(HierarchicalZoneComputer.COMPUTER_ZONE_SUFFIX, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The split is on "." only, so the ":zone" suffix never reaches the first
                    // label. For example "db1.example.com:zone" gives "db1".
                    string[] parts = dnsName.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    string temp = parts.Length < 1 ? string.Empty : parts[0];
                    obj.m_name = temp;
                }
            }
            Trace.Information("NewInstanceWithZone(SearchResult, Cims) Completed");
            return obj;
        }

        /// <summary>
        /// Creates a new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class at the specified computer zone with the same credentials of the Cims object.
        /// </summary>
        /// <param name="computerZoneEntry">A DirectoryServices.DirectoryEntry object referencing a CIMS computer zone object (shcCommaeraInfo).</param>
        /// <param name="cims">The computer Identity Management Services to which this object belongs.</param>
        /// <returns>A new instance of the Zalmevik.SolraFen.HierarchicalZoneComputer class using the same connection credentials as the Cims object.</returns>
        internal static HierarchicalZoneComputer CreateInstanceWithZone(DirectoryEntry computerZoneEntry, DirectoryEntry computerEntry, Cims cims)
        {
            Trace.Information("NewInstanceWithZone(DirectoryEntry, DirectoryEntry, Cims) Begin...");
            if (computerZoneEntry == null)
            {
                throw new ArgumentNullException("computerZoneEntry", "computer zone cannot be null");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            // Here the caller supplies both entries, so no SID or DNS lookup is made. A null
            // computerEntry makes the result an orphan.
            HierarchicalZoneComputer obj = new HierarchicalZoneComputer();
            obj.m_cims = cims;
            obj.m_dataObject = null;
            obj.m_zoneMode = ComputerZoneMode.Zoned;
            obj.m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(computerZoneEntry, "description"));
            obj.m_zoneObjectPath = cims.GcToLdap(computerZoneEntry.Path);

            obj.InitNssVariables();

            if (computerEntry != null)
            {
                obj.m_adObjectPath = computerEntry.Path;
                obj.m_canonicalName = DirectoryServices.GetCanonicalNameFromLdapPath(computerEntry.Path);
                obj.m_name = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(computerEntry.Path));
            }
            else
            {
                // Support joining computer to an empty container
                obj.m_adObjectPath = null;
                obj.m_canonicalName = null;
                // The split is limited to 2 parts because only the first label is needed. If the
                // zone CN yields no labels, dnsNames[0] throws IndexOutOfRangeException.
                var dnsNames = GetDnsNameFromComputerZoneName(DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(computerZoneEntry.Path))).Split(new string[] { "." }, 2, StringSplitOptions.RemoveEmptyEntries);
                obj.m_name = dnsNames[0];
            }
            Trace.Information("NewInstanceWithZone(DirectoryEntry, DirectoryEntry, Cims) Completed");
            return obj;
        }

        /// <summary>
        /// Rebuilds the NSS variable map from the computer zone data. A key "%name" becomes the
        /// variable "name", so edits made through SetNssVariable before a refresh are discarded. A
        /// duplicate variable name would make Add throw.
        /// </summary>
        private void InitNssVariables()
        {
            m_nssVars = new Dictionary<string, string>();
            if (m_dataZone != null)
            {
                foreach (string key in m_dataZone.Keys)
                {
                    // The prefix test here uses the current culture. SaveNssVariables uses an
                    // invariant ignore-case test instead.
                    if (key.StartsWith("%"))
                    {
                        string property = key.Substring(1);
                        string value = m_dataZone[key].Value as string;
                        m_nssVars.Add(property, value);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the map back in full. Every existing '%' key is removed first, so a variable
        /// deleted from m_nssVars is also deleted from the stored data.
        /// </summary>
        private void SaveNssVariables(ref CimsData data)
        {
            // remove all attribute starts with '%'
            List<string> keysRemoved = new List<string>();
            // The keys are collected first and removed afterwards, because removing entries from
            // data.Keys while enumerating it would invalidate the enumerator.
            foreach (string attr in data.Keys)
            {
                if (attr.StartsWith("%", StringComparison.InvariantCultureIgnoreCase))
                {
                    keysRemoved.Add(attr);
                }
            }

            foreach (string key in keysRemoved)
            {
                data.Remove(key);
            }

            // Each variable is stored under "%" plus its name. For example "nisdomain" is written
            // as "%nisdomain".
            foreach (string key in m_nssVars.Keys)
            {
                string property = String.Format("%{0}", key);
                data[property].Value = m_nssVars[key];
            }
        }

        /// <summary>
        /// The profile's data. It is null when there is no profile, for example for an orphan
        /// computer zone or an Express or Workstation computer.
        /// </summary>
        private CimsData Data
        {
            get
            {
                CimsData data = null;
                if (m_dataObject != null)
                {
                    data = m_dataObject.Data;
                }
                return data;
            }
        }

        /// <summary>
        /// Binds lazily, once per path. Refresh disposes and clears m_de so that the next access
        /// binds again. It stays null while m_adObjectPath is null or empty.
        /// </summary>
        private DirectoryEntry ADObject
        {
            get
            {
                if (m_de == null && !string.IsNullOrEmpty(m_adObjectPath))
                {
                    m_de = DirectoryServices.GetDirectoryEntry(m_adObjectPath, m_cims.UserName, m_cims.Password);
                }
                return m_de;
            }
        }

        /// <summary>
        /// Parses tatoo informatio from an AD computer entry.
        /// </summary>
        /// <param name="computer">The AD computer entry.</param>
        /// <param name="agentVersion">Agent version.</param>
        /// <param name="zoneMode">Computer zone mode.</param>
        /// <returns>True if <paramref name="computer"/> is not null and a valid tattoo is found; otherwise, false.</returns>
        static bool PasteTatooInfo(DirectoryEntry computer, out string agentVersion, out ComputerZoneMode zoneMode)
        {
            // Sets defaults so that callers always get defined out values, even when there is no
            // entry or no tattoo is found.
            agentVersion = null;
            zoneMode = ComputerZoneMode.Unknown;

            bool hasTatoo = false;
            if (computer != null)
            {
                ICollection adObjectValues = DirectoryEntryEx.GetProperties(computer, TATOO_AD_ATTRIBUTE);
                if (adObjectValues != null)
                {
                    foreach (object val in adObjectValues)
                    {
                        #region Parse Tatoo Properties

                        string valStr = val as string;
                        if (valStr != null && valStr.StartsWith(TATOO_PREFIX))
                        {
                            // Only the first two ':' fields are used. Any extra fields are
                            // ignored.
                            string[] splits = valStr.Split(HierarchicalZoneComputer.TATOO_STRING_SPLIT);

                            // e.g. GalteVex 5.0.5: W (zone or ws)
                            string strPackage = (splits.Length > 0) ? splits[0] : null;

                            string[] packages = !string.IsNullOrEmpty(strPackage) ? strPackage.Split(HierarchicalZoneComputer.TATOO_PACKAGE_SPLIT) : null;

                            // '5.0.5'
                            agentVersion = (packages != null && packages.Length > 1) ? packages[1] : null;

                            // 'W'
                            string strZoneFlag = (splits.Length > 1) ? splits[1] : null;
                            // The flag comparison ignores case. A missing or unrecognised flag
                            // gives Unknown, but the tattoo still counts as found.
                            zoneMode = string.Equals(strZoneFlag, HierarchicalZoneComputer.TATOO_ZONED_FLAG, System.StringComparison.OrdinalIgnoreCase) ? ComputerZoneMode.Zoned
                                     : string.Equals(strZoneFlag, HierarchicalZoneComputer.TATOO_WORKSTATION_FLAG, System.StringComparison.OrdinalIgnoreCase) ? ComputerZoneMode.Workstation
                                     : string.Equals(strZoneFlag, HierarchicalZoneComputer.TATOO_EXPRESS_FLAG, System.StringComparison.OrdinalIgnoreCase) ? ComputerZoneMode.Express
                                     : string.Equals(strZoneFlag, HierarchicalZoneComputer.TATOO_NULL_ZONE_FLAG, System.StringComparison.OrdinalIgnoreCase) ? ComputerZoneMode.NullZone
                                     : ComputerZoneMode.Unknown;

                            hasTatoo = true;
                            // Only the first matching value is used, even if the attribute holds
                            // several tattoos.
                            break;
                        }

                        #endregion
                    }
                }
            }

            return hasTatoo;
        }

        /// <summary>
        /// Looks up this computer's authorization scope in its zone's store. The scope is matched
        /// by DNS host name and by a display name starting with COMPUTER_SCOPE_VERSION_PREFIX. The
        /// result is null when the store cannot be opened or no scope exists. A missing DNS name or
        /// zone throws.
        /// </summary>
        internal Zalmevik.SolraFen.API.Azman.Scope GetScope()
        {
            if (string.IsNullOrEmpty(DnsHostName))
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
                Zalmevik.SolraFen.API.Azman.Scope machineScope = null;
                Zalmevik.SolraFen.API.Azman.Store store = null;
                try
                {
                    // Passing false asks for the store without creating it. A store that cannot be
                    // opened is treated the same as a missing one and returns null.
                    store = zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    // proceed with null store
                }
                if (store != null)
                {
                    machineScope = store.GetScopeFilter()
                        .DisplayNameStartsWith(COMPUTER_SCOPE_VERSION_PREFIX)
                        .NameEquals(this.DnsHostName)
                        .FindOne();
                }
                return machineScope;
            }
            catch (Zalmevik.SolraFen.API.Azman.ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Store> ex)
            {
                throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)), ex);
            }
            catch (COMException ex)
            {
                throw new ApplicationException(string.Format("Failed to get machine zone. Reason: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Gets the schema type object.
        /// </summary>
        /// <value>schema type object.</value>
        public ZoneSchema Schema
        {
            get
            {
                // With no computer zone record, the schema comes from the containing zone. With a
                // record that has no schema key, the schema is Unknown.
                string scheme = m_dataZone == null ? null : m_dataZone[ATTRIBUTE_SCHEMA].Value as string;
                if (m_dataZone == null)
                {
                    return this.Zone.Schema;
                }
                else
                {
                    // The stored schema name is resolved against the computer zone version string,
                    // not the zone's own version string.
                    return String.IsNullOrEmpty(scheme) ? ZoneSchema.Unknown : Zalmevik.SolraFen.API.Zone.GetZoneSchema(scheme, CURRENT_COMPUTER_ZONE_VERSION_STRING);
                }
            }
        }

        /// <summary>
        /// Cached after the first non-empty result. The sources are tried in order: the computer
        /// zone CN (with ":zone" stripped), then the AD computer's dNSHostName, then the profile's
        /// RDN. Refresh does not clear this cache.
        /// </summary>
        internal string DnsHostName
        {
            get
            {
                if (string.IsNullOrEmpty(m_dnsName))
                {
                    using (DirectoryEntry zone = GetComputerZoneEntry())
                    {
                        if (zone != null)
                        {
                            string name = DirectoryEntryEx.GetProperties(zone, ADOBJECT_ATTRIBUTE_NAME).Value as string;
                            m_dnsName = HierarchicalZoneComputer.GetDnsNameFromComputerZoneName(name);
                        }
                        else 
                        {
                            DirectoryEntry computer = this.ADObject;
                            if (computer != null)
                            {
                                m_dnsName = DirectoryEntryEx.GetProperties(computer, "dNSHostName").Value as string;
                            }
                        }
                    }

                    // This is the fallback for profiles without a computer zone. The RDN of the
                    // profile object is used as the host name.
                    if (string.IsNullOrEmpty(m_dnsName) && !string.IsNullOrEmpty(ProfileADsPath))
                    {
                        // Compatibility code to support DALRIVIK 2.x schema.
                        string name = DirectoryServices.GetFirstDNAttribute(DirectoryServices.GetDNFromLdapPath(ProfileADsPath));
                        m_dnsName = DirectoryServices.GetNameFromCN(name);
                    }
                }
                return m_dnsName;
            }
        }

        private string m_dnsName;

        /// <summary>
        /// Gets whether the computer is writable.
        /// </summary>
        /// <value>True if the data is writable.</value>
        public bool IsWritable
        {
            // Writable only if every object that exists is writable. A missing profile or a
            // missing computer zone does not count against it, so a computer with neither reports
            // true.
            get
            {
                bool? isMzParamWritable = null;
                if (m_dataObject != null)
                {
                    isMzParamWritable = m_dataObject.IsWritable;
                }
                bool? isRzParamWritable = null;
                SearchResult result = GetComputerZone();
                if (result != null)
                {
                    const string ATTRIBUTE_ALLOWED_ATTRIBUTES = "allowedAttributesEffective";
                    ResultPropertyValueCollection values = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_ALLOWED_ATTRIBUTES);
                    // The computer zone is writable when the caller may write "description", which
                    // holds the zone data.
                    isRzParamWritable = values.Contains("description");
                }

                return ((!isMzParamWritable.HasValue || isMzParamWritable.Value)
                        && (!isRzParamWritable.HasValue || isRzParamWritable.Value));
            }
        }

        /// <summary>
        /// Gets whether the computer is readable.
        /// </summary>
        /// <value>True if the data is readable.</value>
        public bool IsReadable
        {
            // Same rule as IsWritable, but it uses allowedAttributes and requires both
            // "description" and "displayName" to be readable.
            get
            {
                bool? isMzParamReadable = null;
                if (m_dataObject != null)
                {
                    isMzParamReadable = m_dataObject.IsReadable;
                }
                bool? isRzParamReadable = null;
                SearchResult result = GetComputerZone();
                if (result != null)
                {
                    const string ATTRIBUTE_ALLOWED_ATTRIBUTES = "allowedAttributes";
                    ResultPropertyValueCollection values = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_ALLOWED_ATTRIBUTES);
                    isRzParamReadable = values.Contains("description");
                    isRzParamReadable = isRzParamReadable.Value && values.Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                }
                return (!isMzParamReadable.HasValue || isMzParamReadable.Value)
                    && (!isRzParamReadable.HasValue || isRzParamReadable.Value);
            }
        }

        /// <summary>
        /// <para>Determines whether the computer is an orphan.</para>
        /// <para>An "orphan" computer only has a Service Connection Point (SCP) tied to a zone; it has no corresponding AD Computer object.
        /// Of the two corresponding objects, the SCP is always the first to be discovered and is also what's directly manipulated by the agent
        /// operations.If a profile is not orphan, then there is an associated AD Computer object that can be accessed by AdObject.</para>
        /// </summary>
        /// <value><see langword="true"/> if the object does not have an associated AD Computer object; otherwise, <see langword="false"/>. </value>
        public bool IsOrphan
        {
            get
            {
                // This is true for a profile with no AD computer, and also for a zone-only
                // instance built without a computer.
                return (m_adObjectPath == null);
            }
        }

        /// <summary>
        /// Gets the Zalmevik Identity Management Services to which this object belongs.
        /// </summary>
        /// <value>A Zalmevik.SolraFen.Cims object representing the Zalmevik Identity Management Services to which this object belongs.</value>
        public Cims Cims
        {
            get
            {
                return m_cims;
            }
        }

        /// <summary>
        /// Gets the relative distinguished name (short name) of the computer to which this object is referencing.
        /// </summary>
        /// <value>The relative distinguished name (short name) of the computer to which this object is referencing.</value>
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Gets the canonical name (X500 form) of the computer to which this object is referencing.
        /// </summary>
        /// <value>The canonical name (X500 form) of the computer to which this object is referencing.</value>
        public string CanonicalName
        {
            get
            {
                return m_canonicalName;
            }
        }

        /// <summary>
        /// Gets or sets the hierarchical zone containing the computer.
        /// <para>When set, the computer will be moved to the given zone.</para>
        /// <para>The computer can only be moved to an hierarchical zone. The move will fail if the current and new zone are associated with difference user domains forest.</para>
        /// </summary>
        /// <value>A Zalmevik.SolraFen.Zone object representing the hierarchical zone containing the computer.</value>
        /// <exception cref="System.ArgumentNullException">Assigning a null value to this property while not moving to anywhere.</exception>
        /// <exception cref="System.ArgumentException">When set, the value is not an hierarchical zone.</exception>
        /// <exception cref="System.ApplicationException">
        /// <para>When set, fails to move the computer due to the specified reason in the exception message. </para>
        /// <para>The computer might have been moved to the new zone already. Check the current zone of the computer to determine the current status.</para>
        /// </exception>
        public IHierarchicalZone Zone
        {
            // Lazily resolves the zone two levels above the profile (SCP), or else two levels
            // above the computer zone: first the computers container, then the zone. The result is
            // cached in m_zone.
            get
            {
                if (m_zone == null && m_dataObject != null)
                {
                    DirectoryEntry result = m_dataObject.GetDirectoryEntry();
                    if (result != null)
                    {
                        DirectoryEntry container = result.Parent; // computer container
                        DirectoryEntry parent = container == null ? null : container.Parent; // zone
                        if (parent != null)
                        {
                            // Loads the attributes Zone needs before constructing it from the
                            // entry.
                            DirectoryEntryEx.RefreshCache(parent, Zalmevik.SolraFen.API.Zone.REQUIRED_ATTRIBUTES);
                            m_zone = new Zone(parent, m_cims);
                        }
                    }
                }
                else if (m_zone == null && m_dataZone != null)
                {
                    using (DirectoryEntry result = GetComputerZoneEntry())
                    {
                        DirectoryEntry container = result.Parent; // computer container
                        DirectoryEntry parent = container == null ? null : container.Parent; // zone
                        if (parent != null)
                        {
                            DirectoryEntryEx.RefreshCache(parent, Zalmevik.SolraFen.API.Zone.REQUIRED_ATTRIBUTES);
                            m_zone = new Zone(parent, m_cims);
                        }
                    }
                }
                return m_zone;
            }
            set
            {
                // Only concrete Zone objects are accepted, and only hierarchical ones. Anything
                // else throws ApplicationException, not the ArgumentException named in the docs.
                Zone target = value as Zone;
                if (target == null)
                {
                    throw new ApplicationException("Unsupported zone type");
                }
                else if (!target.IsHierarchical)
                {
                    // flat zone is deprecated
                    throw new ApplicationException(Resources.MoveComputerFailIncompatible);
                }
                // The move is skipped when the target has the same ID, compared ignoring case.
                // The current zone is read through the getter, which loads it if needed.
                if (!string.Equals(this.Zone.ID, target.ID, StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        // ### target zone computers container -- e.g. ouA/computers
                        DirectoryEntry computersContainer = target.GetComputersContainer();
                        if (computersContainer != null)
                        {
                            // Before anything is changed, both the profile name and the computer
                            // zone name must be free in the target computers container. A clash
                            // aborts the move with no side effects.
                            bool conflict = (m_dataObject != null && DirectoryServices.IsDirectoryObjectNameInUse(computersContainer, m_dataObject.Name));
                            if (!conflict)
                            {
                                using (DirectoryEntry computerEntry = GetComputerZoneEntry())
                                {
                                    conflict = (computerEntry != null && DirectoryServices.IsDirectoryObjectNameInUse(computersContainer, DirectoryServices.GetNameFromCN(computerEntry.Name)));
                                }
                            }
                            if (conflict)
                            {
                                throw new ApplicationException(string.Format(Resources.MoveComputerFailDuplicated, target.FullName, this.Name));
                            }

                            // ### computer zone - e.g. ouA/computers/host.example.com:zone
                            using (DirectoryEntry computerEntry = GetComputerZoneEntry())
                            {
                                if (computerEntry != null)
                                {
                                    //### machine scope - e.g. dz://ouA/computers/host.example.com:zone
                                    Zalmevik.SolraFen.API.Azman.Scope machineScope = GetScope();
                                    if (machineScope != null)
                                    {
                                        machineScope.Delete();
                                    }
                                    // ### move computer zone to target zone computers container - e.g. ouA/system/computers
                                    DirectoryEntry computersEntry = DirectoryServices.MoveDirectoryEntry(computerEntry, computersContainer, m_cims.UserName, m_cims.Password);
                                    m_zoneObjectPath = computersEntry.Path;
                                    // Passing true creates the target store if needed. The scope
                                    // is then created only if none with this host name already
                                    // exists, so repeating a move does not make duplicates.
                                    Zalmevik.SolraFen.API.Azman.Store store = target.GetDzStore(true);
                                    machineScope = store.GetScopeFilter()
                                        .DisplayNameStartsWith(COMPUTER_SCOPE_VERSION_PREFIX)
                                        .NameEquals(this.DnsHostName)
                                        .FindOne();
                                    if (machineScope == null)
                                    {
                                        machineScope = store.CreateScope(this.DnsHostName, CURRENT_COMPUTER_SCOPE_VERSION);
                                        machineScope.Commit();
                                    }
                                }
                            }

                            // The profile moves after the computer zone. A failure here leaves the
                            // computer zone already in the new zone, which is the partial state
                            // the property docs warn about.
                            if (m_dataObject != null)
                            {
                                m_dataObject.MoveTo(computersContainer);
                            }
                        }
                    }
                    catch (COMException ex)
                    {
                        Trace.Error("Failed to move computer", ex);
                        // Three known directory error codes are turned into messages naming the
                        // target domain. Any other COM error is rethrown unchanged.
                        if (ex.ErrorCode == unchecked((int)0x8007200F))
                        {
                            throw new ApplicationException(string.Format(Resources.MoveComputerFailWithMixedMode, DirectoryServices.GetDomainNameFromCanonicalName(target.FullName)));
                        }
                        else if (ex.ErrorCode == unchecked((int)0x80072035))
                        {
                            throw new ApplicationException(string.Format(Resources.MoveComputerFailUnwilllingly, DirectoryServices.GetDomainNameFromCanonicalName(target.FullName)));
                        }
                        else if (ex.ErrorCode == unchecked((int)0x80072015))
                        {
                            throw new ApplicationException(string.Format(Resources.MoveComputerFailed, DirectoryServices.GetDomainNameFromCanonicalName(target.FullName)));
                        }
                        else
                        {
                            throw;
                        }
                    }
                    // The cached zone is updated only after every step has succeeded.
                    m_zone = target;
                }
            }
        }

        /// <summary>
        /// Gets the hierarchical zone containing the computer.
        /// </summary>
        /// <value>A Zalmevik.SolraFen.Zone object representing the hierarchical zone containing the computer.</value>
        /// <exception cref="System.ArgumentNullException">Assigning a null value to this property while not moving to anywhere.</exception>
        /// <exception cref="System.ArgumentException">When set, the value is not an hierarchical zone.</exception>
        /// <exception cref="System.ApplicationException">
        /// <para>When set, fails to move the computer due to the specified reason in the exception message. </para>
        /// <para>The computer might have been moved to the new zone already. Check the current zone of the computer to determine the current status.</para>
        /// </exception>
        IHierarchicalZone IHierarchicalZoneComputer.Zone
        {
            get
            {
                return this.Zone;
            }
            set
            {
                this.Zone = value;
            }
        }

        /// <summary>
        /// Gets the Zone object containing the computer.
        /// <para>When set, the computer will be moved to the given zone.</para>
        /// </summary>
        /// <value>The Zalmevik.SolraFen.Zone object containing the computer.</value>
        /// <exception cref="System.ArgumentNullException">Thrown when assigning a null value to this property while not moving to anywhere.</exception>
        /// <exception cref="System.ArgumentException">Thrown when set, the value is not an hierarchical zone.</exception>
        /// <exception cref="System.ApplicationException">
        /// <para>Thrown when set, fails to move the computer due to the specified reason in the exception message. </para>
        /// <para>The computer might have been moved to the new zone already. Check the current zone of the computer to determine the current status.</para>
        /// </exception>
        IZone IComputer.Zone
        {
            get
            {
                return this.Zone;
            }
            set
            {
                // Non-hierarchical zones throw InvalidOperationException here, before the
                // hierarchical setter is reached.
                IHierarchicalZone target = value as IHierarchicalZone;
                if (target == null)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    this.Zone = target;
                }
            }
        }

        /// <summary>
        /// Gets the AD computer object. From version 6.0 this function may return a different object
        /// than DirectorySearcher returns, so make sure you can handle this situation.
        /// </summary>
        public IADs AdsiInterface
        {
            // Requires a bound AD computer. For an orphan, ADObject is null and this throws
            // NullReferenceException.
            get { return ADObject.NativeObject as IADs; }
        }

        /// <summary>
        /// These application-server flags are not stored in this schema. They always read false,
        /// and setting them throws.
        /// </summary>
        public bool TomcatEnabled
        {
            get { return false; }
            set
            {
                throw new InvalidOperationException();
            }
        }

        public bool JBossEnabled
        {
            get { return false; }
            set
            {
                throw new InvalidOperationException();
            }
        }

        public bool WebLogicEnabled
        {
            get { return false; }
            set
            {
                throw new InvalidOperationException();
            }
        }

        public bool WebSphereEnabled
        {
            get { return false; }
            set
            {
                throw new InvalidOperationException();
            }
        }

        public int SchemaVersion
        {
            get
            {
                return (int)Version;
            }
        }

        /// <summary>
        /// The number after VERSION_STRING_PREFIX in the profile's schema version. For example
        /// "$CimsComputerVersion3" gives 3. The value is 0 without a profile.
        /// </summary>
        public long Version
        {
            get
            {
                long version = 0;
                if (m_dataObject != null)
                {
                    version = CimsData.ParseInt(m_dataObject.SchemaVersion.Replace(VERSION_STRING_PREFIX, string.Empty), "Version");
                }
                return version;
            }
        }

        public string ADsPath
        {
            get
            {
                return m_adObjectPath;
            }
        }

        public string ProfileADsPath
        {
            get
            {
                string adPath = null;
                if (m_dataObject != null)
                {
                    adPath = m_dataObject.ADsPath;
                }
                return adPath;
            }
        }

        /// <summary>
        /// <para>Gets a string representation of the agent version that manages the computer,  which corresponds to the returned string of the GalteVex.exe later than 5.0.</para>
        /// <para>This method only works when retrieving computer information from AD/ComputerName$.</para>
        /// <para>The value will be replaced with the proxy agent version instead of the managing agent version under the Agentless* workflow.</para>
        /// <para>Because of being unsupported the data type for this parameter at the hierarchical zone schema.</para>
        /// </summary>
        /// <value>A string representation of the agent version that manages the computer.
        ///<para>The null will be returned when the agent version isn't found from the AD computer.</para></value>
        /// <exception cref="System.InvalidOperationException">Getting the property value while not reading from AD/ComputerName$.</exception>
        public string AgentVersion
        {
            get
            {
                string agentVersion;
                ComputerZoneMode zoneMode;

                // The tattoo on the AD computer takes priority. The profile's agentVersion value
                // is used only when no tattoo is found. A tattoo with no version still yields
                // "<Unknown>".
                if (!PasteTatooInfo(ADObject, out agentVersion, out zoneMode) && Data != null)
                {
                    agentVersion = Data[ATTRIBUTE_AGENT_VERSION].Value as string;
                }
                if (agentVersion == null)
                {
                    agentVersion = UNKNOWN_AGENT_VERSION;
                }
                return agentVersion;
            }
        }

        /// <summary>
        /// <para>Gets the workflow version of plugin installed on the client in the AD zone.  </para>
        /// <para>Because of being unsupported the data type for this parameter at the hierarchical zone schema.</para>
        /// </summary>
        /// <value>An integer representation of the workflow version of the DirectoryEntry object.
        ///<para>0 will be returned when the version isn't defined.</para>
        ///<list type="table">
        ///<listheader><term>Version</term><description>Description</description></listheader>
        ///<item>
        ///<term>1</term><description>Lotus Workflow is enabled</description>
        ///</item>
        ///</list>
        ///</value>
        public int WorkflowVersion
        {
            get
            {
                int workflowVersion = 0;
                if (Data != null)
                {
                    string workflow = Data[ATTRIBUTE_WORKFLOW_VERSION].Value as string;
                    if (workflow != null)
                    {
                        // A value that does not parse leaves workflowVersion at 0.
                        int.TryParse(workflow, out workflowVersion);
                    }
                }
                return workflowVersion;
            }
        }

        /// <summary>
        /// This is a stable key for the computer, built from the first source that exists. With a
        /// profile it is "scp:&lt;profile guid&gt;@&lt;domain&gt;". With only a computer zone it is
        /// "zone:&lt;guid&gt;@&lt;domain&gt;". An Express or Workstation computer gives
        /// "auto:&lt;guid&gt;@&lt;domain&gt;". Anything else gives the empty string.
        /// </summary>
        public string Key
        {
            get
            {
                string key = string.Empty;
                if (m_dataObject != null)
                {
                    key = string.Format("scp:{0}@{1}", (new Guid(m_dataObject.ID)).ToString("d"), DirectoryServices.GetDomainNameFromDN(ProfileADsPath));
                }
                else if (!string.IsNullOrEmpty(m_zoneObjectPath))
                {
                    DirectoryEntry zoneEntry = GetComputerZoneEntry();
                    var objClass = DirectoryEntryEx.GetProperties(zoneEntry, "objectClass");
                    string objGuid = (new Guid((byte[])DirectoryEntryEx.GetProperties(zoneEntry, "objectGUID")[0])).ToString();
                    // The key is built only if the entry really is a container (a computer zone).
                    // Otherwise it stays empty.
                    if (objClass.Contains(COMPUTER_ZONE_CLASS_NAME))
                    {
                        key = string.Format("zone:{0}@{1}", objGuid, DirectoryServices.GetDomainNameFromDN(ComputerZoneADsPath));
                    }
                }
                else if (ZoneMode == ComputerZoneMode.Express || ZoneMode == ComputerZoneMode.Workstation)
                {
                    string objGuid = (new Guid((byte[])DirectoryEntryEx.GetProperties(GetDirectoryEntry(), "objectGUID")[0])).ToString();
                    key = string.Format("auto:{0}@{1}", objGuid, DirectoryServices.GetDomainNameFromDN(ADsPath));
                }
                return key;
            }
        }

        public ComputerZoneMode ZoneMode
        {
            get
            {
                return m_zoneMode;
            }
        }

        /// <summary>
        /// <para>Gets the preferred server used by the computer.</para>
        /// </summary>
        public string PreferredServer
        {
            get
            {
                string preferredServer = null;
                // The server is taken from the profile path, or else from the computer zone path,
                // so it is whichever server those paths were bound against.
                if (!string.IsNullOrEmpty(ProfileADsPath))
                {
                    preferredServer = DirectoryServices.GetServer(ProfileADsPath);
                }
                else if (!string.IsNullOrEmpty(ComputerZoneADsPath))
                {
                    preferredServer = DirectoryServices.GetServer(ComputerZoneADsPath);
                }
                return preferredServer;
            }
        }

        public LicenseType LicenseType
        {
            get
            {
                LicenseType licenseType = LicenseType.NotDefined;
                // A zone-only computer has no AD computer to read from, so its license type is
                // NotDefined.
                if (this.ProfileADsPath == null && this.ComputerZoneADsPath != null)
                {
                    licenseType = LicenseType.NotDefined;
                }
                else
                {
                    licenseType = LicenseType.NotDefined;
                    if (this.ADObject != null)
                    {
                        // postalAddress on the AD computer holds key:value pairs. LicenseType is
                        // read from there and matched ignoring case. Values other than Server and
                        // Workstation leave it NotDefined.
                        PropertyValueCollection properties = DirectoryEntryEx.GetProperties(this.ADObject, ATTRIBUTE_POSTAL_ADDRESS);
                        if (properties != null)
                        {
                            CimsData data = new CimsData((ICollection)properties);
                            if (data.Contains("LicenseType"))
                            {
                                string type = data["LicenseType"].Value as string;
                                if (type.Equals("Server", StringComparison.OrdinalIgnoreCase))
                                {
                                    licenseType = LicenseType.Server;
                                }
                                else if (type.Equals("Workstation", StringComparison.OrdinalIgnoreCase))
                                {
                                    licenseType = LicenseType.Workstation;
                                }
                            }
                        }
                    }
                }
                return licenseType;
            }
        }

        /// <summary>
        /// <para>Gets the preferred site used by the computer.</para>
        /// </summary>
        public string PreferredSite
        {
            get
            {
                string preferredSite = null;
                if (this.ADObject != null)
                {
                    // PreferredSite and SubnetSite are read from the same key:value pairs in
                    // postalAddress.
                    PropertyValueCollection properties = DirectoryEntryEx.GetProperties(this.ADObject, ATTRIBUTE_POSTAL_ADDRESS);
                    if (properties != null)
                    {
                        CimsData data = new CimsData((ICollection)properties);
                        if (data.Contains(HierarchicalZoneComputer.ATTRIBUTE_POSTAL_ADDRESS_VALUE_PREFERRED_SITE))
                        {
                            preferredSite = data[HierarchicalZoneComputer.ATTRIBUTE_POSTAL_ADDRESS_VALUE_PREFERRED_SITE].Value as string;
                        }
                    }
                }
                return preferredSite;
            }
        }

        public string SubnetSite
        {
            get
            {
                string subnetSite = null;
                if (this.ADObject != null)
                {
                    PropertyValueCollection properties = DirectoryEntryEx.GetProperties(this.ADObject, HierarchicalZoneComputer.ATTRIBUTE_POSTAL_ADDRESS);
                    if (properties != null)
                    {
                        CimsData data = new CimsData((ICollection)properties);
                        if (data.Contains(HierarchicalZoneComputer.ATTRIBUTE_POSTAL_ADDRESS_VALUE_SUBNET_SITE))
                        {
                            subnetSite = data[HierarchicalZoneComputer.ATTRIBUTE_POSTAL_ADDRESS_VALUE_SUBNET_SITE].Value as string;
                        }
                    }
                }
                return subnetSite;
            }
        }

        /// <summary>
        /// <para>Saves updates made to computer parameters with the Commit method.</para>
        /// </summary>
        /// <exception cref="System.ApplicationException">Failed to update computer parameters.</exception>
        public void Commit()
        {
            Trace.Information("Start committing for computer '{0}'", m_adObjectPath);
            try
            {
                bool commited = false;
                if (m_dataObject != null)
                {
                    m_dataObject.Commit();
                    commited = true;
                }
                if (m_dataZone != null)
                {
                    // The NSS variables must be merged into m_dataZone before GetData, or variable
                    // edits would not be saved.
                    SaveNssVariables(ref m_dataZone);

                    string[] data = m_dataZone.GetData();
                    using (DirectoryEntry computerZone = GetComputerZoneEntry())
                    {
                        // The whole description value is replaced with the serialized data, so
                        // keys removed from m_dataZone are removed in the directory too.
                        DirectoryEntryEx.GetProperties(computerZone, "description").Value = data;
                        DirectoryEntryEx.CommitChanges(computerZone);
                        commited = true;
                    }
                }
                if (commited)
                {
                    // Commit requires a resolvable Zone for the audit record, even when nothing
                    // was written to the zone itself.
                    new DcAuditTrail.ComputerOperation().Success(DcAuditTrail.OpType.Update, this.Zone.FullName, this.Name);
                }
            }
            catch (Exception ex)
            {
                new DcAuditTrail.ComputerOperation().Failure(DcAuditTrail.OpType.Update, this.Zone.FullName, this.Name, ex.Message);
                throw;
            }
            Trace.Information("End of committing for computer '{0}'", m_adObjectPath);
        }

        /// <summary>
        /// <para>Updates the data in the object attributes to match the data in the computer.</para>
        /// <para>Unlike AdplanUser.Load, this method doesn't need to search AD and doesn't throw exceptions when any are missing.</para>
        /// </summary>
        /// <exception cref="System.ApplicationException">Failed to refresh the computer data.</exception>
        public void Refresh()
        {
            // Reloads the profile, or searches for one that appeared after the computer zone was
            // created. The cached directory entries are then dropped so the next access binds
            // again, and finally the computer zone data is reloaded.
            Trace.Information("Refreshing computer '{0}'", m_adObjectPath);
            if (m_dataObject != null)
            {
                m_dataObject.Refresh();
                m_adObjectPath = m_dataObject.AssociatedObjectPath;
            }
            else
            {
                SearchResult result = GetScpByComputerZonePath(m_cims, m_zoneObjectPath);
                if (result != null)
                {
                    m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
                    m_adObjectPath = m_dataObject.AssociatedObjectPath;
                }
            }

            // Cached entries are disposed so that a stale binding is not reused after the profile
            // or the path changes.
            if (m_de != null)
            {
                m_de.Dispose();
                m_de = null;
            }

            if (m_usersContainer != null)
            {
                m_usersContainer.Dispose();
                m_usersContainer = null;
            }
            if (m_localUsersContainer != null)
            {
                m_localUsersContainer.Dispose();
                m_localUsersContainer = null;
            }

            using (DirectoryEntry zone = GetComputerZoneEntry())
            {
                if (zone != null)
                {
                    // The zone data is replaced from the directory, and the NSS variable map is
                    // rebuilt from it.
                    m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(zone, "description"));
                    m_zoneObjectPath = zone.Path;
                    InitNssVariables();
                }
            }
            Trace.Information("Refreshing computer '{0}' done", m_adObjectPath);
        }

        /// <summary>
        /// Deletes only the profile. The computer zone and the scope are removed by DeleteZone. The
        /// success record is written only while m_auditDeleteZoneDone is false, so a DeleteZone
        /// done beforehand suppresses it.
        /// </summary>
        public void Delete()
        {
            Trace.Information("Start delete computer '{0}'", m_adObjectPath);
            try
            {
                if (m_dataObject != null)
                {
                    m_dataObject.Delete();
                    if (!m_auditDeleteZoneDone)
                    {
                        new DcAuditTrail.ComputerOperation().Success(DcAuditTrail.OpType.Delete, this.Zone.FullName, this.Name);
                        m_auditDeleteZoneDone = false;
                    }
                }
            }
            catch (Exception ex)
            {
                new DcAuditTrail.ComputerOperation().Failure(DcAuditTrail.OpType.Delete, this.Zone.FullName, this.Name, ex.Message);
                throw;
            }
            Trace.Information("End delete computer '{0}'", m_adObjectPath);
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return this.ADObject;
        }

        /// <summary>
        /// <para>Gets a DirectoryEntry object of the Scope container in sync zone.</para>
        /// </summary>
        /// <value>A .NET directory entry object representing the scope container in sync zone.</value>
        /// <exception cref="System.ApplicationException">Failed to get the directory entry.</exception>
        public DirectoryEntry GetDzScopeContainer()
        {
            DirectoryEntry scopecontainer = null;
            Zalmevik.SolraFen.API.Azman.Scope scope = GetScope();
            if (scope != null)
            {
                SearchResult scopeEntry = scope.GetScopeEntry();
                if (scopeEntry != null)
                {
                    scopecontainer = scopeEntry.GetDirectoryEntry();
                }
            }
            return scopecontainer;
        }

        /// <summary>
        /// <para>Gets a DirectoryEntry object of the role container in sync zone.</para>
        /// </summary>
        /// <value>A .NET directory entry object representing the role container in sync zone.</value>
        /// <remarks>Use this method to obtain an object that is required but only exposed here when using Adsi interface.</remarks>
        /// <exception cref="System.ApplicationException">Failed to get the directory entry.</exception>
        public DirectoryEntry GetDzRolesContainer()
        {
            DirectoryEntry rolesContainer = null;
            Zalmevik.SolraFen.API.Azman.Scope scope = GetScope();
            if (scope != null)
            {
                // The roles container is requested with false, which does not create it, so the
                // result can be null.
                rolesContainer = scope.GetContainer("AzRoleObjectContainer-", false);
            }
            return rolesContainer;
        }

        /// <summary>
        /// <para>Determines whether the computer is an orphan zone (created during join but has not been successfully committed).</para>
        /// <para>An "orphan" computer only has a computer zone tied to a zone, it has no corresponding SCP object or AD Computer object.</para>
        /// </summary>
        /// <value><see langword="true"/> if the object only has a computer zone; otherwise, <see langword="false"/>. </value>
        public bool IsOrphanZone
        {
            get
            {
                // This state means join has created the computer zone but no profile exists yet.
                return (m_dataObject == null && m_dataZone != null);
            }
        }

        public string ComputerZoneADsPath
        {
            get
            {
                return this.m_zoneObjectPath;
            }
        }

        public IHierarchicalUser AddUserPartialProfile(DirectoryEntry user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            // Every AddXxxPartialProfile method creates the computer zone on first use, because
            // the new profile must be stored under it. CreateComputerZone needs a profile to take
            // the name and parentLink from.
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            User u = new User(m_cims, user);
            return new UserUnixProfile(m_cims, this, u);
        }

        public IHierarchicalUser AddUserPartialProfile(SearchResult user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            User u = new User(m_cims, user);
            return new UserUnixProfile(m_cims, this, u);
        }

        public IHierarchicalUser AddUserPartialProfile(IADsUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            // Converts the ADSI object without binding again and reuses the DirectoryEntry
            // overload.
            DirectoryEntry entry = DirectoryServices.GetDirectoryEntryNoBind(user);
            return AddUserPartialProfile(entry);
        }

        public IHierarchicalUser AddUserPartialProfile(string user)
        {
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }
            // The DN's domain selects the domain controller, so users from other domains are bound
            // on their own domain's DC.
            string domain = DirectoryServices.GetDomainNameFromDN(user);
            string path = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), user);
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            User u = new User(m_cims, path);
            return new UserUnixProfile(m_cims, this, u);
        }

        public IHierarchicalUser AddLocalUserPartialProfile(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName");
            }
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            return new LocalUserUnixProfile(m_cims, this, userName);
        }

        public IHierarchicalUser GetPrimaryUser(DirectoryEntry user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            User u = new User(m_cims, user);
            return GetPrimaryUser(u, DirectoryServices.GetStringSid(user));
        }

        public IHierarchicalUser GetPrimaryUser(SearchResult user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            byte[] sidValue = (byte[])DirectoryEntryEx.GetProperties(user, "objectSid")[0];
            User u = new User(m_cims, user);
            return GetPrimaryUser(u, DirectoryServices.GetStringSid(sidValue));
        }

        public IHierarchicalUser GetPrimaryUser(IADsUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            DirectoryEntry entry = DirectoryServices.GetDirectoryEntryNoBind(user);
            return GetPrimaryUser(entry);
        }

        public IHierarchicalUser GetPrimaryUser(string user)
        {
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }
            string domain = DirectoryServices.GetDomainNameFromDN(user);
            string path = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), user);
            // An entry that cannot be bound is reported as ArgumentNullException with the DN in
            // its message.
            using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, m_cims.UserName,m_cims.Password, User.RequiredAttributes))
            {
                if (entry == null)
                {
                    throw new ArgumentNullException(string.Format("{0} does not exist", user));
                }
                User u = new User(m_cims, entry);
                return GetPrimaryUser(u, DirectoryServices.GetStringSid(entry));
            }
        }

        /// <summary>
        /// Returns null when no primary profile matches the SID. The user object is only carried
        /// along to build the result.
        /// </summary>
        private IHierarchicalUser GetPrimaryUser(IUser user, string sid)
        {
            SearchResult result = UserUnixProfile.FindPrimaryUser(this, sid);
            if (result != null)
            {
                return new UserUnixProfile(m_cims, this, user,result);
            }
            return null;
        }


        public IUserUnixProfiles GetSecondaryUsers(DirectoryEntry user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            // Secondary profiles are found by SID, and the filter depends on the zone schema.
            ISearchFilter filter = UserUnixProfile.GetSecondarySearchFilter(DirectoryServices.GetStringSid(user), this.Schema);
            return new ComputerUserUnixProfiles(m_cims, this, filter);
        }

        public IUserUnixProfiles GetSecondaryUsers(SearchResult user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            ISearchFilter filter = UserUnixProfile.GetSecondarySearchFilter(DirectoryServices.GetStringSid((byte[])DirectoryEntryEx.GetProperties(user, "objectSid")[0]), this.Schema);
            return new ComputerUserUnixProfiles(m_cims, this, filter);
        }

        public IUserUnixProfiles GetSecondaryUsers(IADsUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return this.GetSecondaryUsers(DirectoryServices.GetDirectoryEntryNoBind(user));
        }

        public IUserUnixProfiles GetSecondaryUsers(string user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            string domain = DirectoryServices.GetDomainNameFromDN(user);
            string path = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), user);
            using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password, User.RequiredAttributes))
            {
                if (entry == null)
                {
                    throw new ArgumentNullException(string.Format("{0} does not exist", user));
                }
                ISearchFilter filter = UserUnixProfile.GetSecondarySearchFilter(DirectoryServices.GetStringSid(entry), this.Schema);
                return new ComputerUserUnixProfiles(m_cims, this, filter);
            }
        }

        public IUserUnixProfiles GetUserProfiles(DirectoryEntry user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            string value = DirectoryServices.GetStringSid(user);
            // Every profile of the user is matched by keywords "parentLink:<SID>". For example
            // "parentLink:S-1-5-21-…-1104".
            string linkValue = string.Format("{0}:{1}", ATTRIBUTE_PARENTLINK, value);
            ISearchFilter filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, linkValue);
            return new ComputerUserUnixProfiles(m_cims, this, filter);
        }

        public IUserUnixProfiles GetUserProfiles(SearchResult user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            string value = DirectoryServices.GetStringSid((byte[])DirectoryEntryEx.GetProperties(user, "objectSid")[0]);
            string linkValue = string.Format("{0}:{1}", ATTRIBUTE_PARENTLINK, value);
            ISearchFilter filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, linkValue);
            return new ComputerUserUnixProfiles(m_cims, this, filter);
        }

        public IUserUnixProfiles GetUserProfiles(IADsUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return this.GetUserProfiles(DirectoryServices.GetDirectoryEntryNoBind(user));
        }

        public IUserUnixProfiles GetUserProfiles(string user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            string domain = DirectoryServices.GetDomainNameFromDN(user);
            string path = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), user);
            using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password, User.RequiredAttributes))
            {
                if (entry == null)
                {
                    throw new ArgumentNullException(string.Format("{0} does not exist", user));
                }

                string value = DirectoryServices.GetStringSid(entry);
                string linkValue = string.Format("{0}:{1}", ATTRIBUTE_PARENTLINK, value);
                ISearchFilter filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, linkValue);
                return new ComputerUserUnixProfiles(m_cims, this, filter);
            }
        }

        /// <summary>
        /// <para>Get all the user role assignments in the computer zone.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>An empty collection is returned if the computer zone doesn't have any access manager data or the role assignment is not readable.</para>
        /// </summary>
        /// <returns>A collection of role assignments.</returns>
        public IRoleAssignments GetUserRoleAssignments()
        {
            // Without a scope there can be no assignments, so the result is empty instead of an
            // exception.
            if (GetScope() == null)
            {
                return RoleAssignments.CreateEmpty();
            }
            return RoleAssignments.CreateMzUserAsgs(this);
        }

        /// <summary>
        /// <para>Get the user role assignments of the specified user in the computer zone.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>An empty collection is returned if the computer zone doesn't have any access manager data or the role assignment is not readable.</para>
        /// </summary>
        /// <param name="user">The user object to look for role assignments with.</param>
        /// <returns>A collection of role assignments containing the specified user.</returns>
        public IRoleAssignments GetUserRoleAssignments(DirectoryEntry user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (GetScope() == null)
            {
                return RoleAssignments.CreateEmpty();
            }
            string userDn = DirectoryServices.GetDNFromLdapPath(user.Path);
            return RoleAssignments.CreateMzUserAsgs(this, null, userDn);
        }

        /// <summary>
        /// <para>Get the user role assignments of the specified user in the computer zone.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>An empty collection is returned if the computer zone doesn't have any access manager data or the role assignment is not readable.</para>
        /// </summary>
        /// <param name="user">The user object to look for role assignments with.</param>
        /// <returns>A collection of role assignments containing the specified user.</returns>
        public IRoleAssignments GetUserRoleAssignments(SearchResult user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (GetScope() == null)
            {
                return RoleAssignments.CreateEmpty();
            }
            string userDn = DirectoryServices.GetDNFromLdapPath(user.Path);
            return RoleAssignments.CreateMzUserAsgs(this, null, userDn);
        }

        /// <summary>
        /// <para>Get the user role assignments of the specified user in the computer zone.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>An empty collection is returned if the computer zone doesn't have any access manager data or the role assignment is not readable.</para>
        /// </summary>
        /// <param name="user">The user object to look for role assignments with.</param>
        /// <returns>A collection of role assignments containing the specified user.</returns>
        public IRoleAssignments GetUserRoleAssignments(IADsUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (GetScope() == null)
            {
                return RoleAssignments.CreateEmpty();
            }
            string userDn = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
            return RoleAssignments.CreateMzUserAsgs(this, null, userDn);
        }

        /// <summary>
        /// <para>Get the user role assignments of the specified user in the computer zone.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>An empty collection is returned if the computer zone doesn't have any access manager data or the role assignment is not readable.</para>
        /// </summary>
        /// <param name="user">The user object to look for role assignments with.</param>
        /// <returns>A collection of role assignments containing the specified user.</returns>
        public IRoleAssignments GetUserRoleAssignments(IUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (GetScope() == null)
            {
                return RoleAssignments.CreateEmpty();
            }
            string userDn = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
            return RoleAssignments.CreateMzUserAsgs(this, null, userDn);
        }

        /// <summary>
        /// <para>Get the user role assignments of the specified user in the computer zone.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>An empty collection is returned if the computer zone doesn't have any access manager data or the role assignment is not readable.</para>
        /// </summary>
        /// <param name="userDn">The DN of the user role assignments are searched with.</param>
        /// <returns>A collection of role assignments containing the specified user.</returns>
        public IRoleAssignments GetUserRoleAssignments(string userDn)
        {
            if (string.IsNullOrEmpty(userDn))
            {
                throw new ArgumentNullException("userDn");
            }
            if (GetScope() == null)
            {
                return RoleAssignments.CreateEmpty();
            }
            return RoleAssignments.CreateMzUserAsgs(this, null, userDn);
        }

        public IHierarchicalGroup AddGroupPartialProfile(DirectoryEntry group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            return new GroupUnixProfile(m_cims, this, new Group(m_cims, group));
        }

        public IHierarchicalGroup AddGroupPartialProfile(SearchResult group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            return new GroupUnixProfile(m_cims, this, new Group(m_cims, group));
        }

        public IHierarchicalGroup AddGroupPartialProfile(IADsGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            DirectoryEntry entry = DirectoryServices.GetDirectoryEntryNoBind(group);
            return new GroupUnixProfile(m_cims, this, new Group(m_cims, entry));
        }

        public IHierarchicalGroup AddGroupPartialProfile(string group)
        {
            if (string.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException("group");
            }
            string domain = DirectoryServices.GetDomainNameFromDN(group);
            string path = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), group);
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            return new GroupUnixProfile(m_cims, this, new Group(m_cims, path));
        }

        public IHierarchicalGroup AddLocalGroupPartialProfile(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ArgumentNullException("groupName");
            }
            if (m_dataZone == null)
            {
                CreateComputerZone();
            }
            return new LocalGroupUnixProfile(m_cims, this, groupName);
        }

        /// <summary>
        /// <para>Creates a new user role assignment in variable scope and assigns the access group to the computer zone.</para>
        /// <para>Use this method if you need DN of the AD object or if it will be an access group.</para>
        /// </summary>
        /// <param name="group">The group object to be an access group of the computer zone.</param>
        /// <returns>An object of role assignment.</returns>
        /// <remarks>Use this method to obtain an object that is required but only exposed here when using Adsi interface.</remarks>
        public IMzRoleAssignment AddAccessGroup(DirectoryEntry group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            // The scope is created on demand, because the assignment must live inside it.
            if (GetScope() == null)
            {
                CreateScope();
            }
            string groupDn = DirectoryEntryEx.GetProperties(group, DirectoryConstants.ATTRIBUTE_DISTINGUISHED_NAME).Value as string;
            // Only objects whose objectClass includes group may become access groups. Anything
            // else throws, naming the object by its canonical name.
            if (!DirectoryEntryEx.GetProperties(group, DirectoryConstants.ATTRIBUTE_OBJECT_CLASS).Contains(DirectoryConstants.OBJECT_CLASS_GROUP))
            {
                string canonicalName = DirectoryServices.GetCanonicalNameFromDN(groupDn);
                throw new ApplicationException(string.Format("Cannot create access group because {0} is not a group.", canonicalName));
            }
            return MzRoleAssignment.Create(this, null, groupDn, TrusteeType.Group);
        }

        /// <summary>
        /// <para>Creates a new user role assignment in variable scope and assigns the access group to the computer zone.</para>
        /// <para>Use this method if you need DN of the AD object or if it will be an access group.</para>
        /// </summary>
        /// <param name="group">The group object to be an access group of the computer zone.</param>
        /// <returns>An object of role assignment.</returns>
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
            string groupDn = DirectoryEntryEx.GetProperties(group, DirectoryConstants.ATTRIBUTE_DISTINGUISHED_NAME)[0].ToString();
            if (!DirectoryEntryEx.GetProperties(group, DirectoryConstants.ATTRIBUTE_OBJECT_CLASS).Contains(DirectoryConstants.OBJECT_CLASS_GROUP))
            {
                string canonicalName = DirectoryServices.GetCanonicalNameFromDN(groupDn);
                throw new ApplicationException(string.Format("Cannot create access group because {0} is not a group.", canonicalName));
            }
            return MzRoleAssignment.Create(this, null, groupDn, TrusteeType.Group);
        }

        /// <summary>
        /// <para>Creates a new user role assignment in variable scope and assigns the access group to the computer zone.</para>
        /// <para>Use this method if you need DN of the AD object or if it will be an access group.</para>
        /// </summary>
        /// <param name="group">The group object to be an access group of the computer zone.</param>
        /// <returns>An object of role assignment.</returns>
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
            DirectoryEntry entry = DirectoryServices.GetDirectoryEntryNoBind(group);
            return AddAccessGroup(entry);
        }

        /// <summary>
        /// <para>Creates a new user role assignment in variable scope and assigns the access group to the computer zone.</para>
        /// <para>Use this method if you need DN of the AD object or if it will be an access group.</para>
        /// </summary>
        /// <param name="group">The group object to be an access group of the computer zone.</param>
        /// <returns>An object of role assignment.</returns>
        public IMzRoleAssignment AddAccessGroup(string group)
        {
            if (string.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                CreateScope();
            }
            IMzRoleAssignment access = null;
            string domain = DirectoryServices.GetDomainNameFromDN(group);
            string path = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), group);
            // The group is bound with the credentials for its own domain, not those of the Cims
            // session.
            Connection conn = m_cims.GetConnection(domain);
            using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, conn.UserName, conn.Password))
            {
                if (entry == null)
                {
                    throw new ApplicationException(string.Format("Failed to create role assignment. Cannot find group {0}", DirectoryServices.GetCanonicalNameFromDN(group)));
                }
                else
                {
                    // Reading NativeObject forces a bind, so a DN that does not exist fails here
                    // instead of later.
                    object nativeEntry = entry.NativeObject;
                    access = AddAccessGroup(entry);
                }
            }
            return access;
        }

        /// <summary>
        /// <para>Get the access group that is assigned to the computer zone with the specific role.</para>
        /// <para>Use this method if you need compatibility with ADedit Access Tab. Or if you need information without loading the complete RoleAssignment object.</para>
        /// </summary>
        /// <param name="role">The role assigned to the group with respect to scope of computer zone.</param>
        /// <param name="group">The group object to be used as an access group of the computer zone.</param>
        /// <returns>An object of Zalmevik.SolraFen.API.MzRoleAssignment class. Null is returned if the group isn't an access group.</returns>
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
            string groupdn = DirectoryEntryEx.GetProperties(group, DirectoryConstants.ATTRIBUTE_DISTINGUISHED_NAME).Value.ToString();
            return GetAccessGroup(role, groupdn);
        }

        /// <summary>
        /// <para>Get the access group that is assigned to the computer zone with the specific role.</para>
        /// <para>Use this method if you need compatibility with ADedit Access Tab. Or if you need information without loading the complete RoleAssignment object.</para>
        /// </summary>
        /// <param name="role">The role assigned to the group with respect to scope of computer zone.</param>
        /// <param name="group">The group object to be used as an access group of the computer zone.</param>
        /// <returns>An object of Zalmevik.SolraFen.API.MzRoleAssignment class. Null is returned if the group isn't an access group.</returns>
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
            string groupdn = DirectoryEntryEx.GetProperties(group, DirectoryConstants.ATTRIBUTE_DISTINGUISHED_NAME)[0].ToString();
            return GetAccessGroup(role, groupdn);
        }

        /// <summary>
        /// <para>Get the access group that is assigned to the computer zone with the specific role.</para>
        /// <para>Use this method if you need compatibility with ADedit Access Tab. Or if you need information without loading the complete RoleAssignment object.</para>
        /// </summary>
        /// <param name="role">The role assigned to the group with respect to scope of computer zone.</param>
        /// <param name="group">The group object to be used as an access group of the computer zone.</param>
        /// <returns>An object of Zalmevik.SolraFen.API.MzRoleAssignment class. Null is returned if the group isn't an access group.</returns>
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
            DirectoryEntry entry = DirectoryServices.GetDirectoryEntryNoBind(group);
            return GetAccessGroup(role, entry);
        }

        /// <summary>
        /// <para>Get the access group that is assigned to the computer zone with the specific role.</para>
        /// <para>Use this method if you need compatibility with ADedit Access Tab. Or if you need information without loading the complete RoleAssignment object.</para>
        /// </summary>
        /// <param name="role">The role assigned to the group with respect to scope of computer zone.</param>
        /// <param name="group">The group object to be used as an access group of the computer zone.</param>
        /// <returns>An object of Zalmevik.SolraFen.API.MzRoleAssignment class. Null is returned if the group isn't an access group.</returns>
        public IMzRoleAssignment GetAccessGroup(IRole role, string group)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            if (string.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException("group");
            }
            if (GetScope() == null)
            {
                return null;
            }
            RoleAssignments assignments = RoleAssignments.CreateMzGroupAsgs(this, role, group);
            IMzRoleAssignment access = null;
            if (assignments != null)
            {
                // Only the first assignment is returned. Any further matches are ignored.
                foreach (IMzRoleAssignment roleAssignment in assignments)
                {
                    access = roleAssignment;
                    break;
                }
            }
            return access;
        }

        /// <summary>
        /// <para>Get all access groups in the computer zone.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>An empty collection is returned if the computer zone doesn't have any access manager data or the role assignment is not readable.</para>
        /// </summary>
        /// <returns>a collection of role assignments for access groups.</returns>
        public IRoleAssignments GetAccessGroups()
        {
            if (GetScope() == null)
            {
                return RoleAssignments.CreateEmpty();
            }
            return RoleAssignments.CreateMzGroupAsgs(this);
        }

        /// <summary>
        /// <para>Get all role assignments and shadow role assignments in the computer zone.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>Empty collection is returned if the computer zone doesn't have any access manager data or the role assignment is not readable.</para>
        /// </summary>
        /// <returns>a collection of role assignments and shadow role assignments.</returns>
        public IRoleAssignments GetRoleAssignments()
        {
            IRoleAssignments assignments;
            Zalmevik.SolraFen.API.Azman.Scope scope = GetScope();
            if (scope == null)
            {
                assignments = RoleAssignments.CreateEmpty();
            }
            else
            {
                assignments = RoleAssignments.Create(scope.Store.GetAssignmentFilter().InScope(scope));
            }
            return assignments;
        }

        /// <summary>
        /// <para>Gets a role assignments by id.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// </summary>
        /// <param name="id">database id of role assignment object.</param>
        /// <returns>role assignments or shadow role assignments with the id; null if not found.</returns>
        public IRoleAssignment GetRoleAssignmentById(Guid id)
        {
            // Guid.Empty is rejected as if it were a null id.
            if (id == Guid.Empty)
            {
                throw new ArgumentNullException("id");
            }
            RoleAssignments assignments = RoleAssignments.CreateMzAsgs(this, id);
            IMzRoleAssignment assignment = null;
            if (assignments != null)
            {
                foreach (IMzRoleAssignment roleAssignment in assignments)
                {
                    assignment = roleAssignment;
                    break;
                }
            }
            return assignment;
        }

        /// <summary>
        /// <para>Get the user or group role assignment that is assigned to the computer zone with the specific role.</para>
        /// <para>This works only when the computer zone or the AD computer object has been created(committed).</para>
        /// <para>Null is returned if role assignment is not readable or if it's not found true.</para>
        /// </summary>
        /// <param name="role">The role assigned to the principal in variable scope.</param>
        /// <param name="dn">The principal to which the role is assigned with respect to the variable scope.</param>
        /// <returns>An object of Zalmevik.SolraFen.API.MzRoleAssignment class. Null is returned if role assignment isn't found or is not readable.</returns>
        public IRoleAssignment GetRoleAssignment(IRole role, string dn)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            if (string.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("dn");
            }
            RoleAssignments assignments = RoleAssignments.CreateMzAsgs(this, role, dn);
            IMzRoleAssignment assignment = null;
            if (assignments != null)
            {
                foreach (IMzRoleAssignment roleAssignment in assignments)
                {
                    assignment = roleAssignment;
                    break;
                }
            }
            return assignment;
        }

        /// <summary>
        /// <para>Get the user unix profiles role assignment that is assigned to the computer zone with the specific role.</para>
        /// <para>This works when the role assignment has been created(committed).</para>
        /// <para>Null is returned if role assignment is not readable or if it's not found true.</para>
        /// </summary>
        /// <param name="role">The role assigned to the principal in variable scope.</param>
        /// <returns>An object of Zalmevik.SolraFen.API.MzRoleAssignment class. Null is returned if the role assignment is not found or not readable.</returns>
        public IRoleAssignment GetRoleAssignmentToAllUnixUsers(IRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            IRoleAssignment access = null;
            Zalmevik.SolraFen.API.Azman.Scope scope = this.GetScope();
            if (scope != null)
            {
                // An "all Unix users" assignment has no principal DN. It is matched by trustee
                // type within this computer's scope.
                access = RoleAssignments.Create(scope.Store.GetAssignmentFilter().InScope(scope).AssignedToRole(((Zalmevik.SolraFen.API.Dz.Role)role).InternalRole).AssignedToPrincipal(TrusteeType.AllUnixUser))
                .Cast<IRoleAssignment>().FirstOrDefault();
            }
            return access;
        }

        /// <summary>
        /// <para>Get the user unix profiles role assignment that is assigned to the computer zone with the specific role.</para>
        /// <para>This works when the role assignment has been created(committed).</para>
        /// <para>Null is returned if role assignment is not readable or if it's not found true.</para>
        /// </summary>
        /// <param name="role">The role assigned to the principal in variable scope.</param>
        /// <returns>An object of Zalmevik.SolraFen.API.MzRoleAssignment class. Null is returned if the role assignment is not found or not readable.</returns>
        public IRoleAssignment GetRoleAssignmentToAllADUsers(IRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            IRoleAssignment access = null;
            Zalmevik.SolraFen.API.Azman.Scope scope = this.GetScope();
            if (scope != null)
            {
                access = RoleAssignments.Create(scope.Store.GetAssignmentFilter()
               .InScope(scope)
               .AssignedToRole(((Zalmevik.SolraFen.API.Dz.Role)role).InternalRole)
               .AssignedToPrincipal(TrusteeType.AllADUsers))
                .Cast<IRoleAssignment>().FirstOrDefault();
            }
            return access;
        }

        public IRoleAssignment AddRoleAssignment()
        {
            // Creates an assignment with no principal and the Unknown trustee type. The caller
            // must set both before committing.
            return MzRoleAssignment.Create(this, null, null, TrusteeType.Unknown);
        }

        /// <summary>
        /// Deletes the whole computer zone subtree, including all profiles and the zone record. The
        /// authorization scope is left untouched.
        /// </summary>
        public void DeleteAllProfiles()
        {
            SearchResult zoneResult = GetComputerZone();
            if (zoneResult != null)
            {
                using (DirectoryEntry zoneEntry = zoneResult.GetDirectoryEntry())
                {
                    if (zoneEntry != null)
                    {
                        DirectoryEntryEx.DeleteTree(zoneEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the scope first and then the computer zone tree. If the tree delete fails, the
        /// scope is already gone.
        /// </summary>
        public void DeleteZone()
        {
            try
            {
                Zalmevik.SolraFen.API.Azman.Scope scope = GetScope();
                if (scope != null)
                {
                    scope.Delete();
                }
                using (DirectoryEntry zoneEntry = GetComputerZoneEntry())
                {
                    if (zoneEntry != null)
                    {
                        DirectoryEntryEx.DeleteTree(zoneEntry);
                        new DcAuditTrail.ComputerOperation().Success(DcAuditTrail.OpType.Delete, this.Zone.FullName, this.Name);
                        // Records that the delete has been audited, so that the following Delete
                        // call does not write a second success record.
                        m_auditDeleteZoneDone = true;
                    }
                }
            }
            catch (Exception ex)
            {
                new DcAuditTrail.ComputerOperation().Failure(DcAuditTrail.OpType.Delete, this.Zone.FullName, this.Name, ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Returns the live dictionary, so changes made through it are saved by Commit exactly like
        /// SetNssVariable.
        /// </summary>
        public IDictionary<string, string> NssVariables
        {
            get
            {
                return m_nssVars;
            }
        }

        public string GetNssVariable(string name)
        {
            if (!m_nssVars.ContainsKey(name))
            {
                return null;
            }
            else
            {
                return m_nssVars[name];
            }
        }

        /// <summary>
        /// A null or empty value removes the variable. Setting an absent variable to empty does
        /// nothing.
        /// </summary>
        public void SetNssVariable(string name, string value)
        {
            if (m_nssVars.ContainsKey(name))
            {
                if (string.IsNullOrEmpty(value))
                {
                    m_nssVars.Remove(name);
                }
                else
                {
                    m_nssVars[name] = value;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(value))
                {
                    m_nssVars.Add(name, value);
                }
            }
        }

        public IEnumerable GetNssVariables()
        {
            List<string> nssVariables = new List<string>(m_nssVars.Keys);
            return nssVariables.AsReadOnly();
        }

        /// <summary>
        /// <para>Gets or sets the his user shell for non-overridden user profile in inherit from zone installation.</para>
        /// </summary>
        /// <value>the user shell (variableshell) as a string.</value>
        public string UserShell
        {
            get
            {
                if (m_dataZone != null)
                {
                    return m_dataZone[ATTRIBUTE_VARIABLE_SHELL].Value as string;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // Setting these values creates the computer zone if it does not exist. The value
                // is only saved by Commit.
                if (m_dataZone == null)
                {
                    CreateComputerZone();
                }

                m_dataZone[ATTRIBUTE_VARIABLE_SHELL].Value = value;
            }
        }

        /// <summary>
        /// <para>Gets or sets the default user home directory for non-overridden user profile in inherit from zone installation.</para>
        /// </summary>
        /// <value>the user home (variablehome) as a string.</value>
        public string UserHomeDirectory
        {
            get
            {
                if (m_dataZone != null)
                {
                    return m_dataZone[ATTRIBUTE_VARIABLE_HOME].Value as string;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (m_dataZone == null)
                {
                    CreateComputerZone();
                }

                m_dataZone[ATTRIBUTE_VARIABLE_HOME].Value = value;
            }
        }

        /// <summary>
        /// <para>Gets all the user unix profiles required Unix Authentication Service in computer zone in inherit from zone installation.</para>
        /// </summary>
        /// <value>A Zalmevik.SolraFen.ComputerUserUnixProfiles enumerating the user profiles.</value>
        public IComputerUserUnixProfiles GetUserUnixProfiles()
        {
            return new ComputerUserUnixProfiles(m_cims, this);
        }

        /// <summary>
        /// <para>Gets the user unix profile required Unix Authentication Service in computer zone.</para>
        /// </summary>
        /// <returns>The unix user profile specified</returns>
        /// <remarks>Use this method to obtain an object that is required but only exposed here when using Adsi interface.</remarks>
        public IHierarchicalUser GetUserUnixProfile(IUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user", "User object cannot be null");
            }
            // The list is replaced by the search result. Only the RFC 2307 and dynamic 5.0 schemas
            // are supported, and any other schema throws.
            IList profiles=new ArrayList();
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = UserUnixProfile.GetSearchFilter(user, this.Schema);
                profiles = UserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }
            //For higher performance: return the first one only.
            if (profiles.Count > 0)
            {
                return (IHierarchicalUser)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// <para>Gets whether the user unix profile required Unix Authentication Service exists in computer zone.</para>
        /// </summary>
        /// <returns>True if the user profile specified exists, or false otherwise</returns>
        public bool UserUnixProfileExists(IUser user)
        {
            bool isExisted;
            if (user == null)
            {
                throw new ArgumentNullException("user", "User object cannot be null");
            }
            // With no computer zone there can be no profiles, so the answer is false without a
            // search and without a schema check.
            if(m_dataZone==null)
            {
                isExisted=false;
            }
            else if(this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = UserUnixProfile.GetSearchFilter(user, this.Schema);
                IList profiles=UserUnixProfile.Get(m_cims, this, filter);
                isExisted=profiles.Count>0;
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }
            return isExisted;
        }

        /// <summary>
        /// <para>Gets the unix user profile specified by uid.</para>
        ///  <para>When more than one user profiles use same uid, only one of them will be returned.</para>
        /// </summary>
        /// <param name="uid">A 32-bit integer containing the uid of the unix user.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalUser GetUserUnixProfileByUid(Int32 uid)
        {
            // A negative Int32 is reinterpreted as unsigned. For example -2 becomes 4294967294, so
            // the full 32-bit uid range can be passed.
            return GetUserUnixProfileByUid((Int64)(UInt32)uid);
        }

        /// <summary>
        /// <para>Gets the unix user profile specified by uid.</para>
        /// <para>When more than one user profiles use same uid, only one of them will be returned.</para>
        /// </summary>
        /// <param name="uid">A 64-bit integer containing the uid of the unix user.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalUser GetUserUnixProfileByUid(Int64 uid)
        {
            IList profiles = new ArrayList();
            // Negative values are rejected only in the 64-bit overload. The 32-bit overloads never
            // produce one.
            if (uid < 0)
            {
                throw new ArgumentException("UID cannot be negative.");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = UserUnixProfile.GetSearchFilter(uid, this.Schema);
                profiles = UserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }
            //For higher performance: return the first one only.
            if (profiles.Count > 0)
            {
                return (IHierarchicalUser)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// <para>Gets the unix user profile specified by name.</para>
        /// <para>When more than one user profiles use same user name, only one of them will be returned.</para>
        /// </summary>
        /// <param name="user">A 32-bit integer containing the uid of the unix user.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalUser GetUserUnixProfileByName(string name)
        {
            IList profiles = new ArrayList();
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = UserUnixProfile.GetSearchFilter(name, this.Schema);
                profiles = UserUnixProfile.Get(this.Cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }

            // A name must be unique within the computer zone. Two matches are an error, not a
            // choice between them.
            if (profiles.Count > 1)
            {
                throw new ApplicationException(string.Format("Duplicated user {0} found in computer zone {1}", name, this.Name));
            }
            if (profiles.Count > 0)
            {
                return (IHierarchicalUser)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// <para>Gets the unix user profile specified by the unique user id. 
        /// If profile doesn't exist, it will search base profile instead.</para>
        /// </summary>
        /// <param name="dn">user DN</param>
        /// <returns>The unix user profile</returns>
        public IHierarchicalUser GetUserUnixProfileByDN(string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("dn");
            }

            IHierarchicalUser hierarchicalUser = null;
            string zoneADsPath = ((IHierarchicalZoneComputer)this).ComputerZoneADsPath;
            // Without a computer zone there is nowhere for the profile to live, so the result is
            // null without a lookup.
            if (string.IsNullOrEmpty(zoneADsPath))
            {
                // profile doesn't existed yet.
                return null;
            }
            // The DN is bound on the server that holds the computer zone, so the profile is read
            // from the same DC.
            Connection conn = new Connection(DirectoryServices.GetServer(zoneADsPath), m_cims.UserName, m_cims.Password);
            string profileADsPath = string.IsNullOrEmpty(dn) ? String.Empty : DirectoryServices.GetLdapPathFromDN(conn, dn);

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                DirectoryEntry profileEntry = DirectoryServices.GetDirectoryEntry(profileADsPath, m_cims.UserName, m_cims.Password);
                if (profileEntry != null)
                {
                    // The DN must point at a user profile object. Any other object is logged and
                    // gives null.
                    if (UserUnixProfile.IsUserUnixProfile(profileEntry))
                    {
                      hierarchicalUser = new UserUnixProfile(this.Cims, this, null, profileEntry);  
                    }
                    else
                    {
                        Trace.Warning("{0} is not presents a DALRIVIK user unix profile object", profileADsPath);
                        hierarchicalUser = null;
                    }
                }
                else
                {
                    Trace.Warning("{0} is not presents a DALRIVIK user unix profile object because it is not exits", profileADsPath);
                    hierarchicalUser = null;
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }
            return hierarchicalUser;
        }

        /// <summary>
        /// <para>Gets all of the group unix profiles required Unix Authentication Service in computer zone.</para>
        /// </summary>
        /// <returns>An enumerable collection of group UNIX profiles</returns>
        public IComputerGroupUnixProfiles GetGroupUnixProfiles()
        {
            return new ComputerGroupUnixProfiles(m_cims, this);
        }

        /// <summary>
        /// <para>Gets the group unix profile required Unix Authentication Service in computer zone.</para>
        /// </summary>
        /// <returns>The unix group profile specified</returns>
        /// <remarks>Use this method to obtain an object that is required but only exposed here when using Adsi interface.</remarks>
        public IHierarchicalGroup GetGroupUnixProfile(IGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group", "Group object cannot be null");
            }
            IList profiles = new ArrayList();
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = GroupUnixProfile.GetSearchFilter(group, this.Schema);
                profiles = GroupUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }

            if (profiles.Count > 1)
            {
                throw new ApplicationException(string.Format("Duplicated group {0} found in comptuer zone {1}", group.ADsPath, this.Name));
            }
            
            if (profiles.Count > 0)
            {
                return (IHierarchicalGroup)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// Finds group profiles in this computer zone for several SIDs in one one-level search. The
        /// result is keyed by the SID in each profile's parentLink.
        /// </summary>
        internal Dictionary<string, IHierarchicalGroup> GetGroupUnixProfiles(params string[] sids)
        {
            if (sids == null)
            {
                throw new ArgumentNullException("sids", "SID object cannot be null");
            }
            Dictionary<string, IHierarchicalGroup> profiles = new Dictionary<string, IHierarchicalGroup>();
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = SearchFilter.Or(sids.Select(sid => GroupUnixProfile.GetSearchFilter(DirectoryServices.GetBinarySid(sid), this.Schema)).ToArray());
                using(var container = GetGroupsContainer())
                if (container != null)
                {
                    using (var seacher = new DirectorySearcherEx(container))
                    {
                        seacher.PropertiesToLoad.Clear();
                        seacher.PropertiesToLoad.AddRange(GroupUnixProfile.REQUIRED_ATTRIBUTES);
                        seacher.SearchScope = SearchScope.OneLevel;
                        seacher.SearchFilter = filter;
                        using (var results = seacher.FindAll())
                        foreach (SearchResult result in results)
                        {
                            GroupUnixProfile profile = new GroupUnixProfile(this.m_cims, this, null, result);
                            ResultPropertyValueCollection datas = result.Properties[ADOBJECT_ATTRIBUTE_DATA];
                            Dictionary<string, List<string>> data = new Dictionary<string, List<string>>();
                            foreach (object item in datas)
                            {
                                if (item is string)
                                {
                                    // Splits at the first ':' only, so values that contain ':'
                                    // stay whole. For example "parentLink:S-1-5-21-1" gives key
                                    // "parentLink" and value "S-1-5-21-1".
                                    string[] keyValue = ((string)item).Split(new char[] { ':' }, 2);
                                    string key = keyValue.Length > 0 ? keyValue[0] : string.Empty;
                                    string value = keyValue.Length > 1 ? keyValue[1] : string.Empty;
                                    if (!data.ContainsKey(key))
                                    {
                                        data.Add(key, new List<string>());
                                    }
                                    data[key].Add(value);
                                }
                            }
                            string parentLinkSid = null;
                            List<string> values = null;
                            if (data.TryGetValue(HierarchicalZoneComputer.ATTRIBUTE_PARENTLINK, out values))
                            {
                                if (values != null)
                                {
                                    parentLinkSid = values.FirstOrDefault();
                                }
                            }

                            // A profile with no parentLink is stored under a null key. A later
                            // profile with the same SID replaces the earlier one.
                            profiles[parentLinkSid] = profile;
                        }
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }
            return profiles;
        }

        /// <summary>
        /// <para>Gets whether the group unix profile required Unix Authentication Service exists in computer zone.</para>
        /// </summary>
        /// <returns>True if the group profile specified exists, or false otherwise</returns>
        public bool GroupUnixProfileExists(IGroup group)
        {
            bool isExisted;
            IList profiles = new ArrayList();
            if (group == null)
            {
                throw new ArgumentNullException("group", "Group object cannot be null");
            }

            if (m_dataZone == null)
            {
                isExisted = false;
            }
            else
            {
                if (this.Schema == ZoneSchema.Dynamic_Schema_5_0 || this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    ISearchFilter filter = GroupUnixProfile.GetSearchFilter(group, this.Schema);
                    profiles = GroupUnixProfile.Get(m_cims, this, filter);
                    isExisted = (profiles.Count > 0);
                }
                else
                {
                    throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
                }
            }
            return isExisted;
        }

        /// <summary>
        /// <para>Gets the unix group profile specified by gid.</para>
        /// <para>When more than one group profiles use same gid, only one of them will be returned.</para>
        /// </summary>
        /// <param name="gid">A 32-bit integer containing the gid of the unix group.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalGroup GetGroupUnixProfileByGid(Int32 gid)
        {
            return GetGroupUnixProfileByGid((Int64)(UInt32)gid);
        }

        /// <summary>
        /// <para>Gets the unix group profile specified by gid.</para>
        /// <para>When more than one group profiles use same gid, only one of them will be returned.</para>
        /// </summary>
        /// <param name="gid">A 64-bit integer containing the gid of the unix group.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalGroup GetGroupUnixProfileByGid(Int64 gid)
        {
            IList profiles = new ArrayList();
            if (gid < 0)
            {
                throw new ArgumentException("GID cannot be negative.");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = GroupUnixProfile.GetSearchFilter(gid, this.Schema);
                profiles = GroupUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }

            //For higher performance: return the first one only.
            if (profiles.Count > 0)
            {
                return (IHierarchicalGroup)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// Collects the parentLink SIDs of the group profiles that have this gid in this computer
        /// zone. Profiles without a parentLink are skipped.
        /// </summary>
        internal IList<string> GetSidsByGid(long gid)
        {
            List<string> sids = new List<string>();
            if (gid < 0)
            {
                throw new ArgumentException("GID cannot be negative.");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = GroupUnixProfile.GetSearchFilter(gid, this.Schema);
                using(var container = GetGroupsContainer())
                if (container != null)
                {
                    using (var seacher = new DirectorySearcherEx(container))
                    {
                        seacher.PropertiesToLoad.Clear();
                        // we need only parentlink attribute
                        seacher.PropertiesToLoad.Add(ADOBJECT_ATTRIBUTE_DATA);
                        seacher.SearchScope = SearchScope.OneLevel;
                        seacher.SearchFilter = filter;
                        using (var results = seacher.FindAll())
                        foreach (SearchResult result in results)
                        {
                            CimsData data = new CimsData(result.Properties[ADOBJECT_ATTRIBUTE_DATA]);
                            string parentLinkSid = data[ATTRIBUTE_PARENTLINK].Value as string;
                            if (!string.IsNullOrEmpty(parentLinkSid))
                            {
                                sids.Add(parentLinkSid);
                            }
                        }
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }
            return sids;
        }

        /// <summary>
        /// <para>Gets the unix group profile specified by name.</para>
        /// <para>When more than one group profiles use same group name, only one of them will be returned.</para>
        /// </summary>
        /// <param name="user">A 32-bit integer containing the uid of the unix group.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalGroup GetGroupUnixProfileByName(string name)
        {
            IList profiles = new ArrayList();
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = GroupUnixProfile.GetSearchFilter(name, this.Schema);
                profiles = GroupUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }

            if (profiles.Count > 1)
            {
                throw new ApplicationException(string.Format("Duplicated group {0} found in computer zone {1}", name, this.Name));
            }

            if (profiles.Count > 0)
            {
                return (IHierarchicalGroup)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// <para>Gets the unix group profile specified by the unique group id. 
        /// If profile doesn't exist, it will search base profile instead.</para>
        /// </summary>
        /// <param name="dn">group DN</param>
        /// <returns>The unix group profile</returns>
        public IHierarchicalGroup GetGroupUnixProfileByDN(string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("dn");
            }

            IHierarchicalGroup hierarchicalGroup = null;
            string zoneADsPath = ((IHierarchicalZoneComputer)this).ComputerZoneADsPath;
            if (string.IsNullOrEmpty(zoneADsPath))
            {
                // profile doesn't existed yet.
                return null;
            }
            Connection conn = new Connection(DirectoryServices.GetServer(zoneADsPath), m_cims.UserName, m_cims.Password);
            string profileADsPath = string.IsNullOrEmpty(dn) ? String.Empty : DirectoryServices.GetLdapPathFromDN(conn, dn);

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                DirectoryEntry profileEntry = DirectoryServices.GetDirectoryEntry(profileADsPath, m_cims.UserName, m_cims.Password);
                if (profileEntry != null)
                {
                    if (GroupUnixProfile.IsGroupUnixProfile(profileEntry))
                    {
                        hierarchicalGroup = new GroupUnixProfile(this.Cims, this, null, profileEntry);
                    }
                    else
                    {
                        Trace.Warning("{0} is not presents a DALRIVIK group unix profile object", profileADsPath);
                        hierarchicalGroup = null;
                    }
                }
                else
                {
                    Trace.Warning("{0} is not presents a DALRIVIK group unix profile object because it is not exists", profileADsPath);
                    hierarchicalGroup = null;
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }
            return hierarchicalGroup;
        }

        /// <summary>
        /// <para>Gets all the user unix profiles required Unix Authentication Service in this computer and its ancestors in this hierarchical zone.</para>
        /// </summary>
        /// <returns>An enumerable collection of user UNIX profiles</returns>
        public IUserUnixProfiles GetEffectiveUserUnixProfiles()
        {
            return new EffectiveUserProfileCollection(CacheSession.Cache ?? new EffectiveCache(Cims), this);
        }

        /// <summary>
        /// <para>Gets group profile for the group with specified gid.</para>
        /// </summary>
        /// <param name="gid">A 32-bit integer containing the gid of the unix group.</param>
        /// <returns>The unix group profile</returns>
        public IHierarchicalGroup GetEffectiveGroupProfile(long gid)
        {
            // Finds the group whose effective gid matches by merging its profiles from this
            // computer up through every ancestor zone. IDs already seen end the walk, so a loop in
            // the parent chain cannot cause endless iteration.
            IHierarchicalGroup result = null;
            var origin = this.Zone;
            Queue<IHierarchicalZone> containersQueue = new Queue<IHierarchicalZone>();
            HashSet<string> hasReturnedContainers = new HashSet<string>();
            HashSet<string> groupSources = new HashSet<string>();
            Dictionary<string, IHierarchicalGroup> allGroupProfiles = null;

            Action<IList<string>> updateGroupSources = (list) =>
            {
                foreach (var sid in list)
                {
                    if (!groupSources.Contains(sid))
                    {
                        groupSources.Add(sid);
                    }
                }
            };
            Action<Dictionary<string, IHierarchicalGroup>> updateGroupProfiles = (profiles) =>
            {
                foreach (var item in profiles)
                {
                    string sid = item.Key;
                    if (groupSources.Contains(sid))
                    {
                        // The first profile found for a SID is the nearest one, the computer's.
                        // Profiles from further up are only inherited into it, so values set lower
                        // take priority.
                        if (allGroupProfiles.ContainsKey(sid))
                        {
                            ((GroupUnixProfile)allGroupProfiles[sid]).InheritFromProfile(item.Value);
                        }
                        else
                        {
                            allGroupProfiles[sid] = item.Value;
                        }
                    }
                }
            };

            //1. search computer zone
            updateGroupSources(GetSidsByGid(gid));

            //2. search all ancestor HierarchicalZone
            while (origin != null && !hasReturnedContainers.Contains(origin.ID))
            {
                containersQueue.Enqueue(origin);
                updateGroupSources(((Zone)origin).GetSidsByGid(gid));
                hasReturnedContainers.Add(origin.ID);
                origin = origin.Parent;
            }

            if (groupSources.Count > 0)
            {
                allGroupProfiles = new Dictionary<string, IHierarchicalGroup>(groupSources.Count);
                ///Get computer zone
                updateGroupProfiles(this.GetGroupUnixProfiles(groupSources.ToArray()));
                // The seen-set is cleared so it can guard the second walk. After the queue is
                // empty, that walk continues through Parent.
                hasReturnedContainers.Clear();

                // groupSources is only non-empty when at least one zone was enqueued or the
                // computer itself matched. If only the computer matched and the zone is null,
                // Dequeue on the empty queue throws InvalidOperationException.
                var current = containersQueue.Dequeue();
                while (current != null && !hasReturnedContainers.Contains(current.ID))
                {
                    updateGroupProfiles(((Zone)current).GetGroupUnixProfiles(groupSources.ToArray()));
                    hasReturnedContainers.Add(current.ID);
                    current = containersQueue.Count == 0 ? current.Parent : containersQueue.Dequeue();
                }

                // The gid is compared again after merging, because inheritance can change the
                // effective gid. The result is null when no merged profile ends with this gid.
                result = allGroupProfiles.Values.FirstOrDefault(profile => (profile.IsEffectiveGidDefined && profile.EffectiveGid == gid));
            }
            return result;
        }

        /// <summary>
        /// <para>Gets all group profiles for the computer and its ancestors in this hierarchical zone.</para>
        /// </summary>
        /// <returns>An enumerable collection of group UNIX profiles</returns>
        public IEnumerable<IHierarchicalGroup> GetEffectiveGroupUnixProfiles()
        {
            // This is a lazy enumeration. The computer's own complete profiles are yielded first.
            // The map and the returned-set are then passed to the zone walk, so ancestors add to
            // the same entries instead of yielding duplicates.
            Dictionary<string, IHierarchicalGroup> profiles = new Dictionary<string, IHierarchicalGroup>();
            HashSet<string> hasReturned = new HashSet<string>();
            //0. search computer zone
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = GroupUnixProfile.GetSearchFilter(this.Schema);
                SearchResultCollection results = null;
                DirectoryEntry groupsContainer = null;
                DirectorySearcherEx searcher = null;
                try
                {
                    groupsContainer = this.GetGroupsContainer();
                    if (groupsContainer != null)
                    {
                        searcher = new DirectorySearcherEx(groupsContainer);
                        searcher.PropertiesToLoad.Clear();
                        searcher.PropertiesToLoad.AddRange(GroupUnixProfile.REQUIRED_ATTRIBUTES);
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = filter;
                        results = searcher.FindAll();
                        foreach (SearchResult result in results)
                        {
                            GroupUnixProfile profile = new GroupUnixProfile(this.Zone.Cims, this, null, result);
                            CimsData data = new CimsData(result.Properties[ADOBJECT_ATTRIBUTE_DATA]);
                            string parentLinkSid = data[ATTRIBUTE_PARENTLINK].Value as string;
                            if (!string.IsNullOrEmpty(parentLinkSid))
                            {
                                profiles[parentLinkSid] = profile;
                                // Only profiles that already have an effective name and gid are
                                // yielded here. Incomplete ones are left in the map to be
                                // completed by the ancestor zones.
                                if (profiles[parentLinkSid].IsEffectiveNameDefined && profiles[parentLinkSid].IsEffectiveGidDefined)
                                {
                                    hasReturned.Add(parentLinkSid);
                                    yield return profiles[parentLinkSid];
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (results != null)
                    {
                        results.Dispose();
                        results = null;
                    }
                    if (groupsContainer != null)
                    {
                        groupsContainer.Dispose();
                        groupsContainer = null;
                    }
                    if (searcher != null)
                    {
                        searcher.Dispose();
                        searcher = null;
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }
            //1. search all ancestor HierarchicalZone
            foreach (var item in ((Zone)this.Zone).GetEffectiveGroupUnixProfiles(profiles, hasReturned))
            {
                yield return item;
            }
        }

        /// <summary>
        /// <para>Gets all the direct user unix profiles in this computer required Unix Authentication Service.</para>
        /// </summary>
        /// <returns>An enumerable collection of local user UNIX profiles</returns>
        public IComputerUserUnixProfiles GetLocalUserUnixProfiles()
        {
            return new ComputerLocalUserUnixProfiles(m_cims, this);
        }

        /// <summary>
        /// <para>Gets whether the local user unix profile required UNIX for Local Users exists in computer.</para>
        /// </summary>
        /// <returns>True if the user profile specified exists, or false otherwise</returns>
        public bool LocalUserUnixProfileExists(string userName)
        {
            bool isExisted;
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName", "User name cannot be null or empty");
            }
            if (m_dataZone == null)
            {
                isExisted = false;
            }
            else
            {
                if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    ISearchFilter filter = LocalUserUnixProfile.GetSearchFilter(userName, this.Schema);
                    IList profiles = LocalUserUnixProfile.Get(m_cims, this, filter);
                    isExisted = (profiles.Count > 0);
                }
                else
                {
                    throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
                }
            }
            return isExisted;
        }

        /// <summary>
        /// <para>Gets the local unix user profile specified by uid.</para>
        ///  <para>When more than one user profiles use same uid, only one of them will be returned.</para>
        /// </summary>
        /// <param name="gid">A 32-bit integer containing the uid of the unix user.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalUser GetLocalUserUnixProfileByUid(Int32 uid)
        {
            return GetLocalUserUnixProfileByUid((Int64)(UInt32)uid);
        }

        /// <summary>
        /// <para>Gets the local unix user profile specified by uid.</para>
        /// <para>When more than one user profiles use same uid, only one of them will be returned.</para>
        /// </summary>
        /// <param name="gid">A 64-bit integer containing the uid of the unix user.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalUser GetLocalUserUnixProfileByUid(Int64 uid)
        {
            IList profiles = new ArrayList();
            if (uid < 0)
            {
                throw new ArgumentException("UID cannot be negative.");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = LocalUserUnixProfile.GetSearchFilter(uid, this.Schema);
                profiles = LocalUserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }
            //For higher performance: return the first one only.
            if (profiles.Count > 0)
            {
                return (IHierarchicalUser)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// <para>Gets the local unix user profile specified by name.</para>
        /// </summary>
        /// <param name="userName">The name of local user profile.</param>
        /// <returns>The local unix user profile specified or null if not found</returns>
        public IHierarchicalUser GetLocalUserUnixProfile(string userName)
        {
            IList profiles = new ArrayList();
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = LocalUserUnixProfile.GetSearchFilter(userName, this.Schema);
                profiles = LocalUserUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }

            if (profiles.Count > 1)
            {
                throw new ApplicationException(string.Format("Duplicated user {0} found in computer zone {1}", userName, this.Name));
            }
            if (profiles.Count > 0)
            {
                return (IHierarchicalUser)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// <para>Gets the local unix user profile specified by the unique user id. 
        /// If profile doesn't exist, it will search base profile instead.</para>
        /// </summary>
        /// <param name="dn">user DN</param>
        /// <returns>The local unix user profile</returns>
        public IHierarchicalUser GetLocalUserUnixProfileByDN(string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("dn");
            }

            IHierarchicalUser hierarchicalUser = null;
            string zoneADsPath = ((IHierarchicalZoneComputer)this).ComputerZoneADsPath;
            if (string.IsNullOrEmpty(zoneADsPath))
            {
                // profile doesn't existed yet.
                return null;
            }
            Connection conn = new Connection(DirectoryServices.GetServer(zoneADsPath), m_cims.UserName, m_cims.Password);
            string profileADsPath = string.IsNullOrEmpty(dn) ? String.Empty : DirectoryServices.GetLdapPathFromDN(conn, dn);

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                DirectoryEntry profileEntry = DirectoryServices.GetDirectoryEntry(profileADsPath, m_cims.UserName, m_cims.Password);
                if (profileEntry != null)
                {
                    if (LocalUserUnixProfile.IsLocalUserUnixProfile(profileEntry))
                    {
                        hierarchicalUser = new LocalUserUnixProfile(this.Cims, this, profileEntry);
                    }
                    else
                    {
                        Trace.Warning("{0} is not presents a DALRIVIK local user unix profile object", profileADsPath);
                        hierarchicalUser = null;
                    }
                }
                else
                {
                    Trace.Warning("{0} is not presents a DALRIVIK local user unix profile object because it is not exits", profileADsPath);
                    hierarchicalUser = null;
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }
            return hierarchicalUser;
        }

        /// <summary>
        /// <para>Gets all of the direct group unix profiles in this computer  required UNIX for Local Users.</para>
        /// </summary>
        /// <returns>An enumerable collection of local group UNIX profiles</returns>
        public IComputerGroupUnixProfiles GetLocalGroupUnixProfiles()
        {
            return new ComputerLocalGroupUnixProfiles(m_cims, this);
        }

        /// <summary>
        /// <para>Gets whether the local group unix profile required UNIX for Local users exists in computer.</para>
        /// </summary>
        /// <returns>True if the local group profile specified exists, or false otherwise</returns>
        public bool LocalGroupUnixProfileExists(string groupName)
        {
            bool isExisted;
            IList profiles = new ArrayList();
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ArgumentNullException("groupName");
            }

            if (m_dataZone == null)
            {
                isExisted = false;
            }
            else
            {
                if (this.Schema == ZoneSchema.Dynamic_Schema_5_0 || this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    ISearchFilter filter = LocalGroupUnixProfile.GetSearchFilter(groupName, this.Schema);
                    profiles = LocalGroupUnixProfile.Get(m_cims, this, filter);
                    isExisted = (profiles.Count > 0);
                }
                else
                {
                    throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
                }
            }
            return isExisted;
        }

        /// <summary>
        /// <para>Gets the local unix group profile specified by gid.</para>
        /// <para>When more than one group profiles use same gid, only one of them will be returned.</para>
        /// </summary>
        /// <param name="gid">A 32-bit integer containing the gid of the local unix group.</param>
        /// <returns>The local unix user profile specified or null if not found</returns>
        public IHierarchicalGroup GetLocalGroupUnixProfileByGid(Int32 gid)
        {
            return GetLocalGroupUnixProfileByGid((Int64)(UInt32)gid);
        }

        /// <summary>
        /// <para>Gets the local unix group profile specified by gid.</para>
        /// <para>When more than one group profiles use same gid, only one of them will be returned.</para>
        /// </summary>
        /// <param name="gid">A 64-bit integer containing the gid of the local unix group.</param>
        /// <returns>The local unix user profile specified or null if not found</returns>
        public IHierarchicalGroup GetLocalGroupUnixProfileByGid(Int64 gid)
        {
            IList profiles = new ArrayList();
            if (gid < 0)
            {
                throw new ArgumentException("GID cannot be negative.");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = LocalGroupUnixProfile.GetSearchFilter(gid, this.Schema);
                profiles = LocalGroupUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }

            //For higher performance: return the first one only.
            if (profiles.Count > 0)
            {
                return (IHierarchicalGroup)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// <para>Gets the local unix group profile specified by name.</para>
        /// </summary>
        /// <param name="groupName">The name of local group.</param>
        /// <returns>The unix user profile specified or null if not found</returns>
        public IHierarchicalGroup GetLocalGroupUnixProfile(string groupName)
        {
            IList profiles = new ArrayList();
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ArgumentNullException("groupName");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = LocalGroupUnixProfile.GetSearchFilter(groupName, this.Schema);
                profiles = LocalGroupUnixProfile.Get(m_cims, this, filter);
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }

            if (profiles.Count > 1)
            {
                throw new ApplicationException(string.Format("Duplicated local group {0} found in computer zone {1}", groupName, this.Name));
            }

            if (profiles.Count > 0)
            {
                return (IHierarchicalGroup)profiles[0];
            }
            return null;
        }

        /// <summary>
        /// <para>Gets the local unix group profile specified by the unique group id. 
        /// If profile doesn't exist, it will search base profile instead.</para>
        /// </summary>
        /// <param name="dn">group DN</param>
        /// <returns>The local unix group profile</returns>
        public IHierarchicalGroup GetLocalGroupUnixProfileByDN(string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("dn");
            }

            IHierarchicalGroup hierarchicalGroup = null;
            string zoneADsPath = ((IHierarchicalZoneComputer)this).ComputerZoneADsPath;
            if (string.IsNullOrEmpty(zoneADsPath))
            {
                // profile doesn't existed yet.
                return null;
            }
            Connection conn = new Connection(DirectoryServices.GetServer(zoneADsPath), m_cims.UserName, m_cims.Password);
            string profileADsPath = string.IsNullOrEmpty(dn) ? String.Empty : DirectoryServices.GetLdapPathFromDN(conn, dn);

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                DirectoryEntry profileEntry = DirectoryServices.GetDirectoryEntry(profileADsPath, m_cims.UserName, m_cims.Password);
                if (profileEntry != null)
                {
                    if (LocalGroupUnixProfile.IsLocalGroupUnixProfile(profileEntry))
                    {
                        hierarchicalGroup = new LocalGroupUnixProfile(this.Cims, this, profileEntry);
                    }
                    else
                    {
                        Trace.Warning("{0} is not presents a DALRIVIK group unix profile object", profileADsPath);
                        hierarchicalGroup = null;
                    }
                }
                else
                {
                    Trace.Warning("{0} is not presents a DALRIVIK group unix profile object because it is not exists", profileADsPath);
                    hierarchicalGroup = null;
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport computer zone schema: " + this.Schema.ToString());
            }
            return hierarchicalGroup;
        }

        internal Dictionary<string, IHierarchicalGroup> GetLocalGroupUnixProfiles(params string[] groupNames)
        {
            if (groupNames == null)
            {
                throw new ArgumentNullException("groupNames", "Names cannot be null");
            }
            Dictionary<string, IHierarchicalGroup> profiles = new Dictionary<string, IHierarchicalGroup>();
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = SearchFilter.Or(groupNames.Select(name => LocalGroupUnixProfile.GetSearchFilter(name, this.Schema)).ToArray());
                using (var container = this.GetLocalGroupsContainer())
                if (container != null)
                {
                    using (var seacher = new DirectorySearcherEx(container))
                    {
                        seacher.PropertiesToLoad.Clear();
                        seacher.PropertiesToLoad.AddRange(LocalGroupUnixProfile.REQUIRED_ATTRIBUTES);
                        seacher.SearchScope = SearchScope.OneLevel;
                        seacher.SearchFilter = filter;
                        using (var results = seacher.FindAll())
                        foreach (SearchResult result in results)
                        {
                            LocalGroupUnixProfile profile = new LocalGroupUnixProfile(this.m_cims, this, result);
                            profiles[profile.Name] = profile;
                        }
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }
            return profiles;
        }

        /// <summary>
        /// Collects the login names of the local group profiles that have this gid. Local groups
        /// are keyed by name because they have no SID.
        /// </summary>
        internal IList<string> GetNamesByGid(long gid)
        {
            List<string> names = new List<string>();
            if (gid < 0)
            {
                throw new ArgumentException("GID cannot be negative.");
            }

            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = LocalGroupUnixProfile.GetSearchFilter(gid, this.Schema);
                using (var container = this.GetLocalGroupsContainer())
                if (container != null)
                {
                    using (var seacher = new DirectorySearcherEx(container))
                    {
                        seacher.PropertiesToLoad.Clear();
                        // we need only the data attribute
                        seacher.PropertiesToLoad.Add(ADOBJECT_ATTRIBUTE_DATA);
                        seacher.SearchScope = SearchScope.OneLevel;
                        seacher.SearchFilter = filter;
                        using (var results = seacher.FindAll())
                        foreach (SearchResult result in results)
                        {
                            CimsData data = new CimsData(result.Properties[ADOBJECT_ATTRIBUTE_DATA]);
                            string loginName = data["login"].Value as string;
                            if (!string.IsNullOrEmpty(loginName))
                            {
                                names.Add(loginName);
                            }
                        }
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }
            return names;
        }

        /// <summary>
        /// <para>Gets the effective local group profile with the specified gid for the computer and its ancestors in this hierarchical zone.</para>
        /// </summary>
        /// <returns>The local group UNIX profile</returns>
        public IHierarchicalGroup GetEffectiveLocalGroupProfile(long gid)
        {
            IHierarchicalGroup result = null;
            var origin = this.Zone;
            Queue<IHierarchicalZone> containersQueue = new Queue<IHierarchicalZone>();
            HashSet<string> hasReturnedContainers = new HashSet<string>();
            HashSet<string> groupSources = new HashSet<string>();
            Dictionary<string, IHierarchicalGroup> allGroupProfiles = null;

            Action<IList<string>> updateGroupSources = (list) =>
            {
                foreach (var sid in list)
                {
                    if (!groupSources.Contains(sid))
                    {
                        groupSources.Add(sid);
                    }
                }
            };
            Action<Dictionary<string, IHierarchicalGroup>> updateGroupProfiles = (profiles) =>
            {
                foreach (var item in profiles)
                {
                    string sid = item.Key;
                    if (groupSources.Contains(sid))
                    {
                        if (allGroupProfiles.ContainsKey(sid))
                        {
                            ((LocalGroupUnixProfile)allGroupProfiles[sid]).InheritFromProfile(item.Value);
                        }
                        else
                        {
                            allGroupProfiles[sid] = item.Value;
                        }
                    }
                }
            };

            //1. search computer zone
            updateGroupSources(GetNamesByGid(gid));

            //2. search all ancestor HierarchicalZone
            while (origin != null && !hasReturnedContainers.Contains(origin.ID))
            {
                // SFU zones are skipped entirely when looking for local groups. They are not
                // enqueued and not searched.
                if (!origin.IsSFU)
                {
                    containersQueue.Enqueue(origin);
                    updateGroupSources(((Zone)origin).GetNamesByGid(gid));
                }
                hasReturnedContainers.Add(origin.ID);
                origin = origin.Parent;
            }


            if (groupSources.Count > 0)
            {
                allGroupProfiles = new Dictionary<string, IHierarchicalGroup>(groupSources.Count);
                ///Get computer zone
                updateGroupProfiles(this.GetLocalGroupUnixProfiles(groupSources.ToArray()));
                hasReturnedContainers.Clear();
                // This guard covers the case where only the computer matched and no zone was
                // enqueued.
                if (containersQueue.Count > 0)
                {
                    var current = containersQueue.Dequeue();
                    while (current != null && !hasReturnedContainers.Contains(current.ID))
                    {
                        if (!current.IsSFU)
                        {
                            updateGroupProfiles(((Zone)current).GetLocalGroupUnixProfiles(groupSources.ToArray()));
                        }
                        hasReturnedContainers.Add(current.ID);
                        current = containersQueue.Count == 0 ? current.Parent : containersQueue.Dequeue();
                    }
                }

                result = allGroupProfiles.Values.FirstOrDefault(profile => (profile.IsEffectiveGidDefined && profile.EffectiveGid == gid));
            }
            return result;
        }

        /// <summary>
        /// <para>Gets all group profiles for the computer and its ancestors in this hierarchical zone.</para>
        /// </summary>
        /// <returns>An enumerable collection of group UNIX profiles</returns>
        public IEnumerable<IHierarchicalGroup> GetEffectiveLocalGroupUnixProfiles()
        {
            // Same pattern as GetEffectiveGroupUnixProfiles, but for local groups and keyed by
            // login name.
            Dictionary<string, IHierarchicalGroup> profiles = new Dictionary<string, IHierarchicalGroup>();
            HashSet<string> hasReturned = new HashSet<string>();
            //0. search computer zone
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                ISearchFilter filter = LocalGroupUnixProfile.GetSearchFilter(this.Schema);
                SearchResultCollection results = null;
                DirectoryEntry groupsContainer = null;
                DirectorySearcherEx searcher = null;
                try
                {
                    groupsContainer = this.GetLocalGroupsContainer();
                    if (groupsContainer != null)
                    {
                        searcher = new DirectorySearcherEx(groupsContainer);
                        searcher.PropertiesToLoad.Clear();
                        searcher.PropertiesToLoad.AddRange(LocalGroupUnixProfile.REQUIRED_ATTRIBUTES);
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = filter;
                        results = searcher.FindAll();
                        foreach (SearchResult result in results)
                        {
                            LocalGroupUnixProfile profile = new LocalGroupUnixProfile(this.Zone.Cims, this, result);
                            CimsData data = new CimsData(result.Properties[ADOBJECT_ATTRIBUTE_DATA]);
                            string loginName = data["login"].Value as string;
                            if (!string.IsNullOrEmpty(loginName))
                            {
                                profiles[loginName] = profile;
                                if (profiles[loginName].IsEffectiveNameDefined && profiles[loginName].IsEffectiveGidDefined)
                                {
                                    hasReturned.Add(loginName);
                                    yield return profiles[loginName];
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (results != null)
                    {
                        results.Dispose();
                        results = null;
                    }
                    if (groupsContainer != null)
                    {
                        groupsContainer.Dispose();
                        groupsContainer = null;
                    }
                    if (searcher != null)
                    {
                        searcher.Dispose();
                        searcher = null;
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupport zone schema: " + this.Schema.ToString());
            }
            //1. search all ancestor HierarchicalZone
            foreach (var item in ((Zone)this.Zone).GetEffectiveLocalGroupUnixProfiles(profiles, hasReturned))
            {
                yield return item;
            }
        }

        #region Private/Static

        /// <summary>
        /// Removes a trailing ":zone", ignoring case, by keeping the text before the first ':'. For
        /// example "host.example.com:zone" gives "host.example.com". Names without the suffix are
        /// returned unchanged, and null stays null.
        /// </summary>
        internal static string GetDnsNameFromComputerZoneName(string zoneName)
        {
            string dnsName = zoneName;
            if (!string.IsNullOrEmpty(dnsName) && dnsName.EndsWith(HierarchicalZoneComputer.COMPUTER_ZONE_SUFFIX, StringComparison.InvariantCultureIgnoreCase))
            {
                // remove :zone in CN
                string[] parts = dnsName.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                dnsName = parts.Length < 1 ? null : parts[0];
            }
            return dnsName;
        }

        /// <summary>
        /// The profile (SCP) is looked for next to the computer zone, in the same container, under
        /// the zone's DNS name. If none exists, a zone-only instance is built.
        /// </summary>
        internal static HierarchicalZoneComputer GetComputerByComputerZone(Cims cims, DirectoryEntry zoneEntry)
        {
            HierarchicalZoneComputer computer = null;
            // ComputerName.domain.com:zone
            string dnsName = GetDnsNameFromComputerZoneName(DirectoryEntryEx.GetProperties(zoneEntry, "name").Value as string);
            if (!string.IsNullOrEmpty(dnsName))
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(zoneEntry.Parent))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.SearchFilter = SearchFilter.And(
                        HierarchicalComputers.GetScpSearchFilter(),
                        SearchFilter.EqualityMatch("name", dnsName));
                    SearchResult result = searcher.FindOne();
                    computer = result == null ? CreateInstanceWithZone(zoneEntry, cims) : new HierarchicalZoneComputer(result, cims);
                }
            }
            return computer;
        }

        /// <summary>
        /// Returns null for an empty path, for an entry that cannot be bound, or when no SCP with
        /// the matching name sits beside the computer zone.
        /// </summary>
        internal static SearchResult GetScpByComputerZonePath(Cims cims, string computerZonePath)
        {
            if (string.IsNullOrEmpty(computerZonePath))
            {
                return null;
            }
            SearchResult result = null;
            using (DirectoryEntry zoneEntry = DirectoryServices.GetDirectoryEntry(computerZonePath, cims.UserName, cims.Password))
            {
                if (zoneEntry != null)
                {
                    // ComputerName.domain.com:zone
                    string dnsName = GetDnsNameFromComputerZoneName(DirectoryEntryEx.GetProperties(zoneEntry, "name").Value as string);
                    if (!string.IsNullOrEmpty(dnsName))
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zoneEntry.Parent))
                        {
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter = SearchFilter.And(
                                HierarchicalComputers.GetScpSearchFilter(),
                                SearchFilter.EqualityMatch("name", dnsName));
                            searcher.PropertiesToLoad.AddRange(new string[] { HierarchicalZoneComputer.ADOBJECT_ATTRIBUTE_DATA, HierarchicalZoneComputer.ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, HierarchicalZoneComputer.ADOBJECT_ATTRIBUTE_NAME });

                            result = searcher.FindOne();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The older schema has no parentLink, so the AD computer is found by the DNS host name
        /// embedded in the computer zone CN. Only the first match is used.
        /// </summary>
        internal static SearchResult GetAdComputerByZonePath(Cims cims, string computerZonePath)
        {
            if (string.IsNullOrEmpty(computerZonePath))
            {
                return null;
            }

            string profileDn = DirectoryServices.GetDNFromLdapPath(computerZonePath);
            string domain = DirectoryServices.GetDomainNameFromDN(profileDn);
            // ComputerName.domain.com:zone
            string dnsName = GetDnsNameFromComputerZoneName(DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(profileDn)));

            string server = cims.GetDcOnDomain(domain);

            SearchResult result = null;
            foreach (SearchResult item in DirectoryServices.GetComputersByDnsHostName(server, cims.UserName, cims.Password, DirectorySearcherEx.TargetType.DC, dnsName, false, null))
            {
                result = item;
                //for better performance, return the first one only.
                break;
            }
            return result;
        }

        internal static bool IsComputerZone(DirectoryEntry zoneEntry)
        {
            string schema = DirectoryEntryEx.GetProperties(zoneEntry, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value as string;
            // A container counts as a computer zone only if its displayName equals the current
            // computer zone version, ignoring case.
            return CURRENT_COMPUTER_ZONE_VERSION_STRING.Equals(schema, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// <para>Creates a new computer zone in computers container of specified zone.</para>
        /// <para>Please note Dynamic_Schema_2_0 isn't supported in this function</para>
        /// </summary>
        internal static DirectoryEntry InternalCreateComputerZone(Zalmevik.SolraFen.API.Azman.Store store, DirectoryEntry container, string dnsName, string parentLink, ZoneSchema schema, bool force)
        {
            // ComputerName.domain.com:zone
            string cn = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", dnsName.ToLower(), COMPUTER_ZONE_SUFFIX);
            cn = DirectoryServices.GetCNFromName(cn);
            DirectoryEntry zone = container.Children.Add(cn, COMPUTER_ZONE_CLASS_NAME);
            try
            {
                // The object is committed empty first, so that permissions can be set on it before
                // any data is written.
                DirectoryEntryEx.CommitChanges(zone);
            }
            catch (COMException ex)
            {
                // With force set, an object that already exists for this specific error code is
                // bound and returned instead of created. Its data, child containers and scope are
                // then left as they are.
                if (force && ex.ErrorCode == unchecked((int)0x80071392))
                {
                    return DirectoryServices.GetDirectoryEntry(zone.Path, store.Cims.UserName, store.Cims.Password);
                }
                throw;
            }
            try
            {
                // Failing to grant the creator's permissions is only logged. The computer zone
                // still works for callers that have the rights.
                SetDefaultPermissionForOwner(zone, store.Cims);
            }
            catch (ApplicationException genericException)
            {
                Trace.Warning(string.Format("Failed to grant default permission to newly created computer zone {0}.", zone.Path), genericException);
            }

            // The stored schema name is not the enum name of the schema requested. DALRIVIK_RFC_2307_3
            // is stored as "DALRIVIK_RFC_2307" and Dynamic_Schema_5_0 as "Dynamic_Schema_2_0". Any
            // other schema stores an empty name, which Schema reads back as Unknown.
            string schemaName = (schema == ZoneSchema.DALRIVIK_RFC_2307_3) ? Zalmevik.SolraFen.API.ZoneSchema.DALRIVIK_RFC_2307.ToString() :
                (schema == ZoneSchema.Dynamic_Schema_5_0) ? Zalmevik.SolraFen.API.ZoneSchema.Dynamic_Schema_2_0.ToString() : string.Empty;
            const string COMPUTER_ZONE_CLASS_VERSION = "$CimsComputerZoneVersion1";
            DirectoryEntryEx.GetProperties(zone, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value = COMPUTER_ZONE_CLASS_VERSION;
            const string TARGET_HOME_PATTERN = "/home/${user}";
            const string TARGET_GID_PATTERN = "-1";
            List<string> data = new List<string>();
            // These entries seed the defaults that profiles inherit: the user name, group name and
            // GECOS patterns, the home directory, the shell and its allowed list, gid -1, and the
            // default role. Each is stored as "key:value" in description.
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_SCHEMA, schemaName));
            const string TARGET_SHELL = "/bin/bash";
            const string TARGET_USER_NAME_PATTERN = "${u:sAMAccountName}";
            const string TARGET_GROUP_NAME_PATTERN = "${g:cn}";
            const string DEFAULT_USER_ROLE = "login";
            string[] SHELLS = new string[] { TARGET_SHELL, "/bin/csh", "/bin/ksh", "/bin/sh", "/bin/tcsh" };
            const string TARGET_GECOS_PATTERN = "${u:cn}";
            // The shells are joined with ':' inside a single "key:value" entry, so a reader must
            // split only at the first ':'.
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_AVAILABLE_SHELLS, string.Join(":", SHELLS)));
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_DEFAULT_USER_NAME, TARGET_USER_NAME_PATTERN));
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_DEFAULT_SHELL, TARGET_SHELL));
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_DEFAULT_HOME_DIRECTORY, TARGET_HOME_PATTERN));
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_DEFAULT_GECOS, TARGET_GECOS_PATTERN));
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_DEFAULT_GID, TARGET_GID_PATTERN));
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_DEFAULT_ROLE, DEFAULT_USER_ROLE));
            data.Add(string.Format("{0}:{1}", ATTRIBUTE_DEFAULT_GROUP_NAME, TARGET_GROUP_NAME_PATTERN));
            // An empty parentLink is left out. The zone then falls back to being resolved by DNS
            // name.
            if (!string.IsNullOrEmpty(parentLink))
            {
                data.Add(string.Format("{0}:{1}", HierarchicalZoneComputer.ATTRIBUTE_PARENTLINK, parentLink));
            }
            DirectoryEntryEx.GetProperties(zone, "description").Value = data.ToArray();
            DirectoryEntryEx.CommitChanges(zone);

            // The four child containers are created on every new computer zone. The Get…Container
            // methods also create them if they go missing.
            using (DirectoryEntry users = zone.Children.Add("CN=Users", COMPUTER_ZONE_CLASS_NAME))
            {
                DirectoryEntryEx.CommitChanges(users);
            }
            using (DirectoryEntry groups = zone.Children.Add("CN=Groups", COMPUTER_ZONE_CLASS_NAME))
            {
                DirectoryEntryEx.CommitChanges(groups);
            }
            using (DirectoryEntry users = zone.Children.Add("CN=LocalUsers", COMPUTER_ZONE_CLASS_NAME))
            {
                DirectoryEntryEx.CommitChanges(users);
            }
            using (DirectoryEntry groups = zone.Children.Add("CN=LocalGroups", COMPUTER_ZONE_CLASS_NAME))
            {
                DirectoryEntryEx.CommitChanges(groups);
            }
            try
            {
                // The scope is created only if it is absent, so creating a zone again over an
                // existing scope does not make a duplicate.
                if (store.GetScopeFilter()
                    .DisplayNameStartsWith(COMPUTER_SCOPE_VERSION_PREFIX)
                    .NameEquals(dnsName)
                    .FindOne() == null)
                {
                    store.CreateScope(dnsName, CURRENT_COMPUTER_SCOPE_VERSION).Commit(); //create computer scope
                }
            }
            catch (Zalmevik.SolraFen.API.Azman.ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Store> ex)
            {
                throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)), ex);
            }

            return zone;
        }

        /// <summary>
        /// Creates a new computer zone in a specified zone at the location of the profile associated AD computer object and with the same relative distinguished name.
        /// </summary>
        internal static DirectoryEntry InternalCreateComputerZone(Zalmevik.SolraFen.API.Azman.Store store, DirectoryEntry container, DirectoryEntry profileEntry, ZoneSchema schema)
        {
            // The computer zone is named after the profile's RDN and links to the same AD computer
            // as the profile.
            string dnsName = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(profileEntry.Path));
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(profileEntry, ADOBJECT_ATTRIBUTE_DATA));
            string parentLink = data[ATTRIBUTE_PARENTLINK].Value as string;

            return InternalCreateComputerZone(store, container, dnsName, parentLink, schema, false);
        }

        /// <summary>
        ///  Grants default permissions for the user that creates the computer zone.
        /// </summary>
        private static void SetDefaultPermissionForOwner(DirectoryEntry zoneEntry, Cims cims)
        {
            // Zones under the System container get no creator permissions, and the method returns
            // early.
            if (DirectoryServices.IsChildOfWellknownContainer(DirectoryServices.WellKnownGuidType.SystemsContainer, zoneEntry, cims.GetConnection()))
            {
                Trace.Warning("Computer zone '{0}' is under System container, no default permissions granted for the creator.", zoneEntry.Path);
                return;
            }

            // Grant GenericAll Permission to creator
            AclUIAdapter.SetPermission(cims.GetConnection(), zoneEntry.Path,
                Zalmevik.SolraFen.Interface.AccessMask.Generic_All,
                Zalmevik.SolraFen.Interface.AccessMode.Allow,
                Zalmevik.SolraFen.Interface.InheritFlags.ObjectInherit);
            // Grant CREATE_CHILD - Allows the creation of child Computer zone objects
            AclUIAdapter.SetPermission(cims.GetConnection(), zoneEntry.Path,
                Zalmevik.SolraFen.Interface.AccessMask.Object_Create,
                Zalmevik.SolraFen.Interface.AccessMode.Allow,
                Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids.CONTAINER_CLASS,
                Zalmevik.SolraFen.Interface.InheritFlags.ObjectInherit,
                Guid.Empty);
            AclUIAdapter.SetPermission(cims.GetConnection(), zoneEntry.Path,
                Zalmevik.SolraFen.Interface.AccessMask.Property_Write,
                Zalmevik.SolraFen.Interface.AccessMode.Allow,
                Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids.DESCRITPION,
                Zalmevik.SolraFen.Interface.InheritFlags.ContainerInherit,
                Guid.Empty);
            // Grant Write Permissions for creator. These properties are being set to the object on creation.
            AclUIAdapter.SetPermission(cims.GetConnection(), zoneEntry.Path,
                Zalmevik.SolraFen.Interface.AccessMask.Property_Write,
                Zalmevik.SolraFen.Interface.AccessMode.Allow,
                Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids.DISPLAY_NAME,
                Zalmevik.SolraFen.Interface.InheritFlags.ContainerInherit,
                Guid.Empty);
            AclUIAdapter.SetPermission(cims.GetConnection(), zoneEntry.Path,
                Zalmevik.SolraFen.Interface.AccessMask.Property_Write,
                Zalmevik.SolraFen.Interface.AccessMode.Allow,
                Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids.NAME,
                Zalmevik.SolraFen.Interface.InheritFlags.ContainerInherit,
                Guid.Empty);
            AclUIAdapter.SetPermission(cims.GetConnection(), zoneEntry.Path,
                Zalmevik.SolraFen.Interface.AccessMask.Property_Write,
                Zalmevik.SolraFen.Interface.AccessMode.Allow,
                Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids.CN,
                Zalmevik.SolraFen.Interface.InheritFlags.ContainerInherit,
                Guid.Empty);

            // Grant Permissions for Service Connection Point
            // Grant Create_Child and Delete_Child - Allows the creation of SCP with a zoneMode of one of Express, Workstation, or Zoned.
            AclUIAdapter.SetPermission(cims.GetConnection(), zoneEntry.Path,
                Zalmevik.SolraFen.Interface.AccessMask.Object_Create | Zalmevik.SolraFen.Interface.AccessMask.Object_Delete,
                Zalmevik.SolraFen.Interface.AccessMode.Allow,
                Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT,
                Zalmevik.SolraFen.Interface.InheritFlags.ObjectInherit,
                Guid.Empty);
            // Grant ReadProp & ListChildren:
            // - Allows the list of scope container under SCP. Under all mode, either ReadProp or ListChildren may apply.
            // - Allows agent to execute checkscope (e.g. Suggest database) during join/checking process in inherit from zone mode, in which SCP has not been created and GenericRead is not applicable.
            AclUIAdapter.SetPermission(cims.GetConnection(), zoneEntry.Path,
                Zalmevik.SolraFen.Interface.AccessMask.Object_List | Zalmevik.SolraFen.Interface.AccessMask.Property_Read,
                Zalmevik.SolraFen.Interface.AccessMode.Allow,
                Zalmevik.SolraFen.Interface.InheritFlags.ContainerInherit);
        }

        #endregion


        #region ### Set profile information ###

        /// <summary>
        /// This needs a profile (m_dataObject), because the DNS name and parentLink are taken from
        /// it. Without one this throws NullReferenceException. The zone is created only when none
        /// is loaded or found.
        /// </summary>
        public void CreateComputerZone()
        {
            if (m_dataZone == null || GetComputerZone() == null)
            {
                // The RFC 2307 layout is preferred when this Cims can create it. Otherwise the
                // dynamic 5.0 schema is used.
                ZoneSchema schema = (m_cims.IsCreatableZoneSchema(ZoneSchema.DALRIVIK_RFC_2307_3)) ? ZoneSchema.DALRIVIK_RFC_2307_3 : ZoneSchema.Dynamic_Schema_5_0;
                var zone = (Zone)this.Zone;
                // ComputerName.domain.com:zone
                string dnsName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(m_dataObject.ADsPath));
                string parentLink = m_dataObject.Data[ATTRIBUTE_PARENTLINK].Value as string;
                // Passing true to GetDzStore creates the store if needed. force is false, so an
                // existing computer zone with the same name makes creation throw.
                using (DirectoryEntry zoneEntry = InternalCreateComputerZone(zone.GetDzStore(true), zone.GetComputersContainer(), dnsName, parentLink, schema, false))
                {
                    if (zoneEntry != null)
                    {
                        m_dataZone = new CimsData(DirectoryEntryEx.GetProperties(zoneEntry, "description"));
                        m_zoneObjectPath = zoneEntry.Path;
                    }
                }
            }
        }

        /// <summary>
        /// <para>Gets Zalmevik Suite DnsHostName.</para>
        /// </summary>
        private string GetDnsName()
        {
            string dnsName = null;
            if (!string.IsNullOrEmpty(((IHierarchicalZoneComputer)this).ComputerZoneADsPath))
            {
                // ComputerName.domain.com:zone
                dnsName = HierarchicalZoneComputer.GetDnsNameFromComputerZoneName(DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(DirectoryServices.GetDNFromLdapPath(((IHierarchicalZoneComputer)this).ComputerZoneADsPath))));
            }
            else if (!String.IsNullOrEmpty(this.ProfileADsPath))
            {
                // Compatibility code to support DALRIVIK 2.x schema.
                dnsName = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(DirectoryServices.GetDNFromLdapPath(this.ProfileADsPath)));
            }
            else if (!String.IsNullOrEmpty(this.ADsPath))
            {
                dnsName = DirectoryEntryEx.GetProperties(GetDirectoryEntry(), "dNSHostName").Value as string;
            }
            return dnsName;
        }

        private void CreateScope()
        {
            // The scope is named after the same DNS name the scope lookups use. With no name
            // available, nothing is created.
            string dnsName = GetDnsName();
            if (!string.IsNullOrEmpty(dnsName))
            {
                try
                {
                    Zalmevik.SolraFen.API.Azman.Store store = ((Zone)this.Zone).GetDzStore(true);
                    if (store.GetScopeFilter()
                        .DisplayNameStartsWith(COMPUTER_SCOPE_VERSION_PREFIX)
                        .NameEquals(dnsName)
                        .FindOne() == null)
                    {
                        store.CreateScope(dnsName, CURRENT_COMPUTER_SCOPE_VERSION).Commit(); //create computer scope
                    }
                }
                catch (Zalmevik.SolraFen.API.Azman.ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Store> ex)
                {
                    throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)), ex);
                }
            }
        }

        /// <summary>
        /// The caller owns the returned entry and must dispose it. The result is null when there is
        /// no path and the search finds no computer zone.
        /// </summary>
        internal DirectoryEntry GetComputerZoneEntry()
        {
            DirectoryEntry zoneEntry = null;
            if (!string.IsNullOrEmpty(m_zoneObjectPath))
            {
                zoneEntry = DirectoryServices.GetDirectoryEntry(m_zoneObjectPath, m_cims.UserName, m_cims.Password);
            }
            else
            {
                SearchResult zoneResult = GetComputerZone();
                zoneEntry = (zoneResult == null) ? null : zoneResult.GetDirectoryEntry();
            }
            return zoneEntry;
        }

        /// <summary>
        /// A known path is confirmed with a base-scope search, which also loads the zone
        /// attributes. Without a path, the computer zone is looked for beside the profile, under
        /// the profile's RDN plus ":zone".
        /// </summary>
        private SearchResult GetComputerZone()
        {
            SearchResult result = null;
            if (!string.IsNullOrEmpty(m_zoneObjectPath))
            {
                DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(m_zoneObjectPath, m_cims.UserName, m_cims.Password);
                if (entry != null)
                {
                    const string ATTRIBUTE_ALLOWED_ATTRIBUTES = "distinguishedName";
                    DirectorySearcherEx searcher = new DirectorySearcherEx(entry)
                    {
                        SearchScope = SearchScope.Base,
                        AttributeScopeQuery = ATTRIBUTE_ALLOWED_ATTRIBUTES,
                    };
                    searcher.PropertiesToLoad.AddRange(Zalmevik.SolraFen.API.Zone.REQUIRED_ATTRIBUTES);
                    result = searcher.FindOne();
                }
            }
            else if (m_dataObject != null)
            {
                // Prefer lookup by SCP since all zoned computers have associated SCP
                // and a computer zone might not contain associated Computer entry, e.g. zone for SolraFen.OAUTH
                DirectoryEntry profileEntry = m_dataObject.GetDirectoryEntry();
                if (profileEntry != null)
                {
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(profileEntry.Parent))
                    {
                        searcher.SearchFilter = GetComputerZoneSearchFilterFromScp(profileEntry);
                        searcher.PropertiesToLoad.AddRange(Zalmevik.SolraFen.API.Zone.REQUIRED_ATTRIBUTES);
                        result = searcher.FindOne();
                    }
                }
            }
            return result;
        }

        private static ISearchFilter GetComputerZoneSearchFilterFromScp(DirectoryEntry scp)
        {
            // For example, a profile named "host.example.com" matches the computer zone CN
            // "host.example.com:zone" at the current computer zone version.
            string cn = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(scp.Path)) + HierarchicalZoneComputer.COMPUTER_ZONE_SUFFIX;
            ISearchFilter filter = SearchFilter.And(
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_COMPUTER_ZONE_VERSION_STRING),
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_NAME, cn));
            return filter;
        }

        private static ISearchFilter GetComputerZoneSearchFilterFromComp(Cims cims, DirectoryEntry deComputer)
        {
            string cn = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(cims.GetComputerByAdComputer(deComputer).ProfileADsPath)) + HierarchicalZoneComputer.COMPUTER_ZONE_SUFFIX;
            ISearchFilter filter = SearchFilter.And(
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_COMPUTER_ZONE_VERSION_STRING),
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_NAME, cn));
            return filter;
        }

        /// <summary>
        /// Gets a DirectoryEntry object of the group container in this service zone.
        /// </summary>
        /// <value>A .NET directory entry object representing the group container in this service zone.</value>
        /// <remarks>Use this method to obtain an object that is required but only exposed here when using Adsi interface.</remarks>
        /// <exception cref="System.ApplicationException">Failed to get the directory entry.</exception>
        public DirectoryEntry GetGroupsContainer()
        {
            DirectoryEntry groupsContainer = null;
            try
            {
                // Binds the named child and creates it if it is missing, so callers always get a
                // container when a computer zone exists. The result is null only when there is no
                // computer zone. COM errors are wrapped as ApplicationException.
                DirectoryEntry zoneEntry = GetComputerZoneEntry();
                if (zoneEntry != null)
                {
                    if (groupsContainer == null)
                    {
                        groupsContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, "CN=Groups");
                    }
                    if (groupsContainer == null)
                    {
                        groupsContainer = zoneEntry.Children.Add("CN=Groups", COMPUTER_ZONE_CLASS_NAME);
                        DirectoryEntryEx.CommitChanges(groupsContainer);
                    }
                }
            }
            catch (COMException ex)
            {
                throw new ApplicationException("Failed to load or create group container", ex);
            }
            return groupsContainer;
        }

        /// <summary>
        /// Gets a DirectoryEntry object of the user container in this service zone.
        /// </summary>
        /// <value>A .NET directory entry object representing the user container in this service zone.</value>
        /// <remarks>Use this method to obtain an object that is required but only exposed here when using Adsi interface.</remarks>
        /// <exception cref="System.ApplicationException">Failed to get the directory entry.</exception>
        public DirectoryEntry GetUsersContainer()
        {
            DirectoryEntry usersContainer = null;
            try
            {
                DirectoryEntry zoneEntry = GetComputerZoneEntry();
                if (zoneEntry != null)
                {
                    if (usersContainer == null)
                    {
                        usersContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, "CN=Users");
                    }
                    if (usersContainer == null)
                    {
                        usersContainer = zoneEntry.Children.Add("CN=Users", COMPUTER_ZONE_CLASS_NAME);
                        DirectoryEntryEx.CommitChanges(usersContainer);
                    }
                }
            }
            catch (COMException ex)
            {
                throw new ApplicationException("Failed to load or create user container", ex);
            }
            return usersContainer;
        }

        /// <summary>
        /// Gets a DirectoryEntry object of the group container in this service zone.
        /// </summary>
        /// <value>A .NET directory entry object representing the group container in this service zone.</value>
        /// <remarks>Use this method to obtain an object that is required but only exposed here when using Adsi interface.</remarks>
        /// <exception cref="System.ApplicationException">Failed to get the directory entry.</exception>
        public DirectoryEntry GetLocalGroupsContainer()
        {
            DirectoryEntry groupsContainer = null;
            try
            {
                DirectoryEntry zoneEntry = GetComputerZoneEntry();
                if (zoneEntry != null)
                {
                    if (groupsContainer == null)
                    {
                        groupsContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, "CN=LocalGroups");
                    }
                    if (groupsContainer == null)
                    {
                        groupsContainer = zoneEntry.Children.Add("CN=LocalGroups", COMPUTER_ZONE_CLASS_NAME);
                        DirectoryEntryEx.CommitChanges(groupsContainer);
                    }
                }
            }
            catch (COMException ex)
            {
                throw new ApplicationException("Failed to load or create group container", ex);
            }
            return groupsContainer;
        }

        /// <summary>
        /// Gets a DirectoryEntry object of the user container in this service zone.
        /// </summary>
        /// <value>A .NET directory entry object representing the user container in this service zone.</value>
        /// <remarks>Use this method to obtain an object that is required but only exposed here when using Adsi interface.</remarks>
        /// <exception cref="System.ApplicationException">Failed to get the directory entry.</exception>
        public DirectoryEntry GetLocalUsersContainer()
        {
            DirectoryEntry usersContainer = null;
            try
            {
                DirectoryEntry zoneEntry = GetComputerZoneEntry();
                if (zoneEntry != null)
                {
                    if (usersContainer == null)
                    {
                        usersContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, "CN=LocalUsers");
                    }
                    if (usersContainer == null)
                    {
                        usersContainer = zoneEntry.Children.Add("CN=LocalUsers", COMPUTER_ZONE_CLASS_NAME);
                        DirectoryEntryEx.CommitChanges(usersContainer);
                    }
                }
            }
            catch (COMException ex)
            {
                throw new ApplicationException("Failed to load or create user container", ex);
            }
            return usersContainer;
        }

        /// <summary>
        /// Caches the users container until Refresh. Callers must not dispose the returned entry,
        /// because it is shared.
        /// </summary>
        internal DirectoryEntry InternalUsersContainer
        {
            get
            {
                if (m_usersContainer == null)
                {
                    m_usersContainer = GetUsersContainer();
                }
                return m_usersContainer;
            }
        }

        internal DirectoryEntry InternalLocalUsersContainer
        {
            get
            {
                if (m_localUsersContainer == null)
                {
                    m_localUsersContainer = GetLocalUsersContainer();
                }
                return m_localUsersContainer;
            }
        }

        #endregion
        #region UserUnixProfiles

        /// <summary>
        /// The caller owns the returned collection and must dispose it. The searcher is disposed
        /// here, but the results remain usable.
        /// </summary>
        internal SearchResultCollection GetUserScps()
        {
            SearchResultCollection results = null;
            using (DirectorySearcherEx seacher = new DirectorySearcherEx(this.InternalUsersContainer))
            {
                //searcher for user profile is in $CimsComputerVersion3
                //use the lower attributes of $CimsComputerVersion2. Actually, the searcher returns more thatn lower required attibutes.
                seacher.SearchScope = SearchScope.OneLevel;
                seacher.PropertiesToLoad.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);
                seacher.SearchFilter = UserUnixProfile.GetSearchFilter(this.Schema);
                results = seacher.FindAll();
            }
            return results;
        }

        /// <summary>
        /// <para>Gets all the user unix profiles in this computer zone. 
        /// The searcher returns minimum set of attributes, so the results might be different with user profile object.
        /// Please refer to "Quick vs Original" in the help for detail.</para>
        /// </summary>
        /// <value>A Zalmevik.SolraFen.QuickUserUnixProfile enumerating the user profiles.</value>
        /// <remarks>Not suitable for those who use microsoft driectoryentry to get profile attributes</remarks>
        public IEnumerable<QuickUserUnixProfile> QuickUserUnixProfiles
        {
            get
            {
                // For any other schema the searcher stays null, and the enumeration is empty
                // instead of throwing.
                DirectorySearcherEx searcher = null;
                if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    //searcher for user profile is in $CimsComputerVersion3
                    searcher = new DirectorySearcherEx(this.InternalUsersContainer);
                    searcher.SearchScope = SearchScope.OneLevel; ;
                    //use the lower attributes of $CimsComputerVersion2. Actually, the searcher returns more thatn lower required attibutes.
                    searcher.PropertiesToLoad.AddRange(UserUnixProfile.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = UserUnixProfile.GetSearchFilter(this.Schema);
                    searcher.PropertiesToLoad.Add("objectGUID");
                    searcher.PropertiesToLoad.Add(Zalmevik.SolraFen.API.DALRIVIK50.HierarchicalZoneComputer.ADOBJECT_ATTRIBUTE_DATA);
                    searcher.PropertiesToLoad.Add("managedBy");
                    // Results are not cached, so a large zone can be streamed without holding
                    // every entry in memory.
                    searcher.CacheResults = false;
                }
                if (searcher != null)
                {
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (object item in results)
                        {
                            // Entries that cannot be turned into a quick profile (null) are
                            // skipped silently.
                            QuickUserUnixProfile quickProfile = QuickUserUnixProfile.Create(item as SearchResult, false);
                            if (quickProfile != null)
                            {
                                yield return quickProfile;
                            }
                        }
                    }
                }
            }
        }

        #endregion
        #region GroupUnixProfiles
        /// <summary>
        /// <para>Gets all the group unix profiles in this computer zone. 
        /// The searcher returns minimum set of attributes, so the results might be different with group profile object.
        /// Please refer to "Quick vs Original" in the help for detail.</para>
        /// </summary>
        /// <value>A Zalmevik.SolraFen.QuickGroupUnixProfile enumerating the group profiles.</value>
        /// <remarks>Not suitable for those who use microsoft driectoryentry to get profile attributes</remarks>
        public IEnumerable<QuickGroupUnixProfile> QuickGroupUnixProfiles
        {
            get
            {
                DirectorySearcherEx searcher = null;
                if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    //searcher for user profile is in $CimsComputerVersion3
                    searcher = new DirectorySearcherEx(this.GetGroupsContainer());
                    searcher.SearchScope = SearchScope.OneLevel;
                    //use the lower attributes of $CimsComputerVersion2. Actually, the searcher returns more thatn lower required attibutes.
                    searcher.PropertiesToLoad.AddRange(GroupUnixProfile.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = GroupUnixProfile.GetSearchFilter(this.Schema);
                    searcher.PropertiesToLoad.Add("objectGUID");
                    searcher.PropertiesToLoad.Add(Zalmevik.SolraFen.API.DALRIVIK50.HierarchicalZoneComputer.ADOBJECT_ATTRIBUTE_DATA);
                    searcher.PropertiesToLoad.Add("managedBy");
                    searcher.CacheResults = false;
                }
                if (searcher != null)
                {
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (object item in results)
                        {
                            QuickGroupUnixProfile quickProfile = QuickGroupUnixProfile.Create(item as SearchResult, false);
                            if (quickProfile != null)
                            {
                                yield return quickProfile;
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region Import related

        /// <summary>
        /// Create an instance of Zalmevik.SolraFen.IUserInfo class in the Import Pending area.
        /// </summary>
        /// <param name="source">Source of the object, generally it is a file name of the source of orginal data.</param>
        /// <param name="timestamp">Timestamp for the source data.</param>
        /// <returns>Zalmevik.SolraFen.IUserInfo class</returns>
        /// <remarks>For Generic AD Mapper</remarks>
        public Zalmevik.SolraFen.API.Import.IUserInfo CreateImportPendingUser(string source, DateTime timestamp)
        {
            Zalmevik.SolraFen.API.Import.IUserInfo pendingUser;
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                pendingUser = Import.UserInfo.Create(this.m_cims, this, source, timestamp);
            }
            else
            {
                pendingUser = null;
            }
            return pendingUser;
        }

        /// <summary>
        /// Gets an instance of SolraFen.IUserInfos class in the Import Pending area.
        /// </summary>
        /// <returns>SolraFen.IUserInfos class</returns>
        /// <remarks>For Generic AD Mapper</remarks>
        public Zalmevik.SolraFen.API.Import.IUserInfos GetImportPendingUsers()
        {
            Zalmevik.SolraFen.API.Import.IUserInfos pendingUsers;
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                pendingUsers = new Import.UserInfos(this.m_cims, this);
            }
            else
            {
                pendingUsers = null;
            }
            return pendingUsers;
        }

        /// <summary>
        /// Gets an instance of SolraFen.IUserInfo class in the Import Pending area.
        /// </summary>
        /// <param name="pendingID">pendding ID for the instance.</param>
        /// <returns>SolraFen.UserInfo class</returns>
        /// <remarks>For exact match finding only. For Generic AD Mapper</remarks>
        public Zalmevik.SolraFen.API.Import.IUserInfo GetImportPendingUser(string id)
        {
            return this.GetImportPendingUsers().Find(id);
        }

        public string GetPendingUserID(string unixName)
        {
            string id = null;
            DirectorySearcherEx searcher = new DirectorySearcherEx(this.InternalUsersContainer);
            searcher.PropertiesToLoad.Add("objectGuid");
            searcher.SearchScope = SearchScope.OneLevel;
            ISearchFilter filter = null;
            // The RFC 2307 schema matches the uid attribute. The dynamic schema matches
            // "login:<name>" in keywords. For any other schema the filter stays null.
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                filter = SearchFilter.EqualityMatch("uid", unixName);
            }
            if (this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, string.Format("{0}:{1}", "login", unixName));
            }
            searcher.SearchFilter = filter;
            SearchResult pending = searcher.FindOne();
            ResultPropertyValueCollection ids;
            if (pending == null)
            {
                // A missing pending user throws. An object with no objectGuid returns null.
                throw new ApplicationException("The pending user doesnot exist.");
            }
            ids = DirectoryEntryEx.GetProperties(pending, "objectGuid");
            if (ids.Count > 0)
            {
                Guid g = new Guid(ids[0] as byte[]);
                id = g.ToString();
            }
            return id;
        }

        /// <summary>
        /// Gets an instance of SolraFen.IUserInfo class in the Import Pending area.
        /// </summary>
        /// <param name="id">ID for the instance.</param>
        /// <param name="storePendingAD">store the user in Active Directory or a XML file.</param>
        /// <param name="storePendingFilePath">XML file path</param>
        /// <returns>SolraFen.UserInfo class</returns>
        /// <remarks>For exact match finding only. For Generic AD Mapper</remarks>
        public Zalmevik.SolraFen.API.Import.IUserInfo GetImportPendingUser(string id, bool storePendingAD, string storePendingFilePath)
        {
            // The cast requires the pending collection to support XML storage. For unsupported
            // schemas GetImportPendingUsers returns null, and this throws.
            Zalmevik.SolraFen.API.Import.IUserInfosImportXml pendingUsers = (Zalmevik.SolraFen.API.Import.IUserInfosImportXml)this.GetImportPendingUsers();
            pendingUsers.IsStoreXml = !storePendingAD;
            pendingUsers.StoreXmlFilePath = storePendingFilePath;
            return pendingUsers.Find(id);
        }

        /// <summary>
        /// Create an instance of Zalmevik.SolraFen.IGroupInfo class in the Import Pending area.
        /// </summary>
        /// <param name="source">Source of the object, generally it is a file name of the source of orginal data.</param>
        /// <param name="timestamp">Timestamp for the source data.</param>
        /// <returns>Zalmevik.SolraFen.IGroupInfo class</returns>
        /// <remarks>For Generic AD Mapper</remarks>
        public Zalmevik.SolraFen.API.Import.IGroupInfo CreateImportPendingGroup(string source, DateTime timestamp)
        {
            Zalmevik.SolraFen.API.Import.IGroupInfo pendingGroup;
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                pendingGroup = Import.GroupInfo.Create(this.m_cims, this, source, timestamp);
            }
            else
            {
                pendingGroup = null;
            }
            return pendingGroup;
        }

        /// <summary>
        /// Gets an instance of SolraFen.IGroupInfos class in the Import Pending area.
        /// </summary>
        /// <returns>SolraFen.IGroupInfos class</returns>
        /// <remarks>For Generic AD Mapper</remarks>
        public Zalmevik.SolraFen.API.Import.IGroupInfos GetImportPendingGroups()
        {
            Zalmevik.SolraFen.API.Import.IGroupInfos pendingGroups;
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                pendingGroups = new Import.GroupInfos(this.m_cims, this);
            }
            else
            {
                pendingGroups = null;
            }
            return pendingGroups;
        }

        /// <summary>
        /// Gets an instance of SolraFen.IGroupInfo class in the Import Pending area.
        /// </summary>
        /// <param name="pendingID">pendding ID for the instance.</param>
        /// <returns>SolraFen.IGroupInfo class</returns>
        /// <remarks>For exact match finding only. For Generic AD Mapper</remarks>
        public Zalmevik.SolraFen.API.Import.IGroupInfo GetImportPendingGroup(string id)
        {
            return this.GetImportPendingGroups().Find(id);
        }

        public string GetPendingGroupID(string unixName)
        {
            string id = null;
            DirectorySearcherEx searcher = new DirectorySearcherEx(this.GetGroupsContainer());
            searcher.PropertiesToLoad.Add("objectGuid");
            searcher.SearchScope = SearchScope.OneLevel;
            ISearchFilter filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, string.Format("{0}:{1}", "login", unixName));
            searcher.SearchFilter = filter;
            SearchResult pending = searcher.FindOne();
            ResultPropertyValueCollection ids;
            if (pending == null)
            {
                throw new ApplicationException("The pending group doesnot exist.");
            }
            ids = DirectoryEntryEx.GetProperties(pending, "objectGuid");
            if (ids.Count > 0)
            {
                Guid g = new Guid(ids[0] as byte[]);
                id = g.ToString();
            }
            return id;
        }

        /// <summary>
        /// Gets an instance of SolraFen.IGroupInfo class in the Import Pending area.
        /// </summary>
        /// <param name="id">ID for the instance.</param>
        /// <param name="storePendingAD">store the user in Active Directory or a XML file.</param>
        /// <param name="storePendingFilePath">XML file path</param>
        /// <returns>SolraFen.UserInfo class</returns>
        /// <remarks>For exact match finding only. For Generic AD Mapper</remarks>
        public Zalmevik.SolraFen.API.Import.IGroupInfo GetImportPendingGroup(string id, bool storePendingAD, string storePendingFilePath)
        {
            Zalmevik.SolraFen.API.Import.IGroupInfosImportXml pendingGroups = (Zalmevik.SolraFen.API.Import.IGroupInfosImportXml)this.GetImportPendingGroups();
            pendingGroups.IsStoreXml = !storePendingAD;
            pendingGroups.StoreXmlFilePath = storePendingFilePath;
            return pendingGroups.Find(id);
        }
        #endregion

        #region impl IHierarchicalZoneComputer

        /// <summary>
        /// Checks, through allowedChildClassesEffective, whether the caller may create a container
        /// in the zone's computers container, and then whether it may create a scope. It checks a
        /// scope under the application, or an application under the store, or else whether it may
        /// create the store itself.
        /// </summary>
        private bool IsCreateComputerZoneAllowed()
        {
            bool isCreatableComputerZone = false;
            DirectoryEntry computers = this.Zone.GetComputersContainer();
            if (computers != null)
            {
                DirectoryEntryEx.RefreshCache(computers, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                isCreatableComputerZone = DirectoryEntryEx.GetProperties(computers, ALLOWED_CHILD_CLASSES_EFF).Contains(COMPUTER_ZONE_CLASS_NAME);
            }
            if (isCreatableComputerZone)
            {
                Zone zone = (Zone)this.Zone;
                Zalmevik.SolraFen.API.Azman.Store store = null;
                try
                {
                    store = zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    // proceed with null store
                }
                if (store != null)
                {
                    SearchResult sa = store.GetApplicationEntry();
                    if (sa != null)
                    {
                        DirectoryEntry appEntry = sa.GetDirectoryEntry();
                        DirectoryEntryEx.RefreshCache(appEntry, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                        isCreatableComputerZone = DirectoryEntryEx.GetProperties(appEntry, ALLOWED_CHILD_CLASSES_EFF).Contains("msDS-AzScope");
                    }
                    else
                    {
                        // XP/2k3 doesn't have application under store
                        DirectoryEntry storeEntry = store.GetStoreEntry();
                        DirectoryEntryEx.RefreshCache(storeEntry, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                        isCreatableComputerZone = DirectoryEntryEx.GetProperties(storeEntry, ALLOWED_CHILD_CLASSES_EFF).Contains("msDS-AzApplication");
                    }
                }
                else
                {
                    isCreatableComputerZone = zone.IsCreateDzStoreAllowed();
                }
            }
            return isCreatableComputerZone;
        }

        public bool IsCreateUesrProfileAllowed()
        {
            bool createdProfile = false;
            // GetUsersContainer creates the container if it is missing. A null result therefore
            // means there is no computer zone, and the check falls back to whether one could be
            // created.
            DirectoryEntry users = GetUsersContainer();
            if (users != null)
            {
                string objClass = "serviceConnectionPoint";
                DirectoryEntryEx.RefreshCache(users, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                createdProfile = DirectoryEntryEx.GetProperties(users, ALLOWED_CHILD_CLASSES_EFF).Contains(objClass);
            }
            else
            {
                createdProfile = IsCreateComputerZoneAllowed();
            }
            return createdProfile;
        }

        public bool IsCreateLocalUserProfileAllowed()
        {
            bool createdProfile = false;
            DirectoryEntry users = GetLocalUsersContainer();
            if (users != null)
            {
                string objClass = "serviceConnectionPoint";
                DirectoryEntryEx.RefreshCache(users, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                createdProfile = DirectoryEntryEx.GetProperties(users, ALLOWED_CHILD_CLASSES_EFF).Contains(objClass);
            }
            else
            {
                createdProfile = IsCreateComputerZoneAllowed();
            }
            return createdProfile;
        }

        public bool IsCreateGroupProfileAllowed()
        {
            bool createdProfile = false;
            DirectoryEntry groups = GetGroupsContainer();
            if (groups != null)
            {
                string objClass = "serviceConnectionPoint";
                DirectoryEntryEx.RefreshCache(groups, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                createdProfile = DirectoryEntryEx.GetProperties(groups, ALLOWED_CHILD_CLASSES_EFF).Contains(objClass);
            }
            else
            {
                createdProfile = IsCreateComputerZoneAllowed();
            }
            return createdProfile;
        }

        public bool IsCreateLocalGroupProfileAllowed()
        {
            bool createdProfile = false;
            DirectoryEntry groups = GetLocalGroupsContainer();
            if (groups != null)
            {
                string objClass = "serviceConnectionPoint";
                DirectoryEntryEx.RefreshCache(groups, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                createdProfile = DirectoryEntryEx.GetProperties(groups, ALLOWED_CHILD_CLASSES_EFF).Contains(objClass);
            }
            else
            {
                createdProfile = IsCreateComputerZoneAllowed();
            }
            return createdProfile;
        }


        public bool IsCreateRoleAssignmentAllowed()
        {
            bool createdProfile = false;
            // With no scope or roles container, the check falls back to the computer zone and
            // scope creation rights.
            DirectoryEntry roles = GetDzRolesContainer();
            if (roles != null)
            {
                DirectoryEntryEx.RefreshCache(roles, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                createdProfile = DirectoryEntryEx.GetProperties(roles, ALLOWED_CHILD_CLASSES_EFF).Contains("msDS-AzRole");
            }
            else
            {
                createdProfile = IsCreateComputerZoneAllowed();
            }
            return createdProfile;
        }

        public ComputerType Type
        {
            get
            {
                return ComputerType.Unix;
            }
        }

        public IWindowsUsers GetEffectiveWindowsUsers()
        {
            throw new InvalidOperationException("Cannot return effective Windows users from a Unix computer.");
        }
        #endregion
        #region Delegation
        /// <summary>
        /// Set delegation rights on an individual computer for a user or group
        /// </summary>
        /// <param name="tasks">The delegation task you want to set, you can specify one or multiple tasks in an enumerable format. </param>
        /// <param name="trustees">The trustees you want to set, if multiple trustees the enumerableformat could be used.</param>
        /// <exception cref="System.ApplicationException">
        /// <para>Task are not one of Manage role assignments, Add users, Remove Users, Modify users,  Add groups,  Remove groups, Modify groups, Join/Remove domain, or correct in any case</para>
        /// </exception>    
        public void DelegateTask(IEnumerable<ComputerDelegationTasks> tasks, IEnumerable<SecurityIdentifier> trustees)
        {
            // The tasks are validated before any change is made. A single unknown task rejects the
            // whole call.
            var validTasks = InitTasks();
            string invalidTasks = string.Empty;
            bool isInputValid = ValidateTasks(tasks, validTasks, out invalidTasks);

            Dictionary<string, ITask> selectedTaskMap = new Dictionary<string, ITask>();

            if (isInputValid)
            {
                //init selected tasks into collection
                if (tasks.Contains(ComputerDelegationTasks.ALL))
                {
                    foreach (ComputerDelegationTasks task in validTasks)
                    {
                        selectedTaskMap.Add(task.ToString(), GetDelegationTask(task));
                    }
                }
                else
                {
                    foreach (ComputerDelegationTasks task in tasks)
                    {
                        // A task listed twice makes Add throw ArgumentException on the duplicate
                        // key.
                        selectedTaskMap.Add(task.ToString(), GetDelegationTask(task));
                    }
                }

                //set delegation rights
                List<string> succeededUserList = new List<string>();

                foreach (var selectedTask in selectedTaskMap)
                {
                    try
                    {
                        // For each task, the trustees are committed one by one, and every success
                        // is audited as it happens. On the first failure, the trustees not yet
                        // done are audited as failed and the call aborts. Tasks already committed
                        // stay granted.
                        foreach (var trustee in trustees)
                        {
                            selectedTask.Value.Commit(trustee.ToString());
                            succeededUserList.Add(trustee.ToString());
                            ReportToEventsViewer(true, selectedTask.Key, trustee.ToString(), null);
                        }
                    }
                    catch(Util.AD.Delegation.LoadTaskException exp)
                    {
                        string message = string.Format("Failed to load delegation rights {0}. LoadTaskException: {1}.", selectedTask.Key, exp.Message);
                        string errorMsg = exp.Message;
                        // Line breaks are removed so that the audit record holds the message on
                        // one line.
                        if (errorMsg.Contains("\r\n"))
                        {
                            errorMsg = errorMsg.Replace("\r\n", string.Empty);
                        }
                        foreach (var userSid in trustees.Cast<object>().Where(userSid => !succeededUserList.Contains(userSid.ToString())))
                        {
                            ReportToEventsViewer(false, selectedTask.Key, userSid.ToString(), errorMsg);
                        }
                        // The success list is cleared before the throw, but the exception ends the
                        // whole call anyway.
                        succeededUserList.Clear();
                        Trace.Warning(message, exp);
                        throw new ApplicationException(message);
                    }
                    catch (ApplicationException exp)
                    {
                        string message = string.Format("Failed to load delegation rights {0}. ApplicationException: {1}.", selectedTask.Key, exp.Message);
                        string errorMsg = exp.Message;
                        if (errorMsg.Contains("\r\n"))
                        {
                            errorMsg = errorMsg.Replace("\r\n", string.Empty);
                        }

                        foreach (var userSid in trustees.Cast<object>().Where(userSid => !succeededUserList.Contains(userSid.ToString())))
                        {
                            ReportToEventsViewer(false, selectedTask.Key, userSid.ToString(), errorMsg);
                        }
                        succeededUserList.Clear();

                        Trace.Warning(message, exp);
                        throw new ApplicationException(message);
                    }
                }
            }
            else
            {
                throw new ApplicationException(string.Format("Cannot delegate invalid task{0}.", invalidTasks));
            }
        }

        private void ReportToEventsViewer(bool isSucceeded, string task, string userSid, string warningMsg)
        {
            string orgName = DirectoryServices.GetCanonicalNameFromLdapPath(this.ADsPath);
            string userName = DirectoryServices.GetAccountNameFromSid(userSid, this.Zone.Cims.Server);
            if (isSucceeded)
            {
                new DcAuditTrail.ComputerDelegation().Success(userName, task, orgName, this.Name);
            }
            else
            {
                new DcAuditTrail.ComputerDelegation().Failiure(userName, task, orgName, this.Name, warningMsg);
            }
        }

        /// <summary>
        /// Get specified delegation task for a hierarchical zone computer.
        /// </summary>
        /// <param name="task">A specified delegation task</param> 
        /// <returns>The delegation task for specified task in the specified hierarchical zone computer.</returns>
        public ITask GetDelegationTask(ComputerDelegationTasks task)
        {
            ITask result = null;
            switch (task)
            {
                case ComputerDelegationTasks.AddUsers:
                    {
                        result = ComputerDelegation.GetAddUsersToComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.AddGroups:
                    {
                        result = ComputerDelegation.GetAddGroupsToComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.ManageRoleAssignments:
                    {
                        result = ComputerDelegation.GetManageRoleAssignmentsInComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.ModifyGroups:
                    {
                        result = ComputerDelegation.GetModifyGroupsInComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.ModifyUsers:
                    {
                        result = ComputerDelegation.GetModifyUsersInComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.RemoveComputerZone:
                    {
                        result = ComputerDelegation.GetRemoveComputerZoneTask(this);
                        break;
                    }
                case ComputerDelegationTasks.RemoveGroups:
                    {
                        result = ComputerDelegation.GetRemoveGroupsFromComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.RemoveUsers:
                    {
                        result = ComputerDelegation.GetRemoveUsersFromComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.AddLocalUsers:
                    {
                        result = ComputerDelegation.GetAddLocalUsersToComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.AddLocalGroups:
                    {
                        result = ComputerDelegation.GetAddLocalGroupsToComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.ModifyLocalUsers:
                    {
                        result = ComputerDelegation.GetModifyLocalUsersInComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.ModifyLocalGroups:
                    {
                        result = ComputerDelegation.GetModifyLocalGroupsInComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.RemoveLocalUsers:
                    {
                        result = ComputerDelegation.GetRemoveLocalUsersFromComputerTask(this);
                        break;
                    }
                case ComputerDelegationTasks.RemoveLocalGroups:
                    {
                        result = ComputerDelegation.GetRemoveLocalGroupsFromComputerTask(this);
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// The tasks accepted for a computer. ALL is accepted by ValidateTasks as well, but it is
        /// not in this list.
        /// </summary>
        private List<ComputerDelegationTasks> InitTasks()
        {
            return new List<ComputerDelegationTasks> { 
                ComputerDelegationTasks.AddGroups, 
                ComputerDelegationTasks.AddUsers,
                ComputerDelegationTasks.ManageRoleAssignments,
                ComputerDelegationTasks.ModifyGroups,
                ComputerDelegationTasks.ModifyUsers,
                ComputerDelegationTasks.RemoveComputerZone,
                ComputerDelegationTasks.RemoveGroups,
                ComputerDelegationTasks.RemoveUsers,
                ComputerDelegationTasks.AddLocalGroups,
                ComputerDelegationTasks.AddLocalUsers,
                ComputerDelegationTasks.ModifyLocalGroups,
                ComputerDelegationTasks.ModifyLocalUsers,
                ComputerDelegationTasks.RemoveLocalGroups,
                ComputerDelegationTasks.RemoveLocalUsers
            };
        }

        private bool ValidateTasks(IEnumerable<ComputerDelegationTasks> userSpecifiedTasks, List<ComputerDelegationTasks> sysSpecifiedTasks, out string invalidTasks)
        {
            bool result = true;
            invalidTasks = string.Empty;
            // Every invalid task is appended to the message, so the exception lists all of them.
            // For example " 'X' 'Y'".
            foreach (ComputerDelegationTasks task in userSpecifiedTasks)
            {
                //"all" is a valid computer delegation task as well as all tasks in sysSpecifiedTasks.
                if (!sysSpecifiedTasks.Contains(task) && task != ComputerDelegationTasks.ALL)
                {
                    invalidTasks += " '" + task.ToString() + "'";
                    result = false;
                }
            }
            return result;
        }

        private IEnumerable<SecurityIdentifier> GetTrusteesOnDelegationTask(ComputerDelegationTasks task, ComputerGetDelegation computerGetDelegation)
        {
            IEnumerable<SecurityIdentifier> result = null;
            switch (task)
            {
                case ComputerDelegationTasks.AddUsers:
                    {
                        result = computerGetDelegation.GetTrusteeOnAddUsersToComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.AddGroups:
                    {
                        result = computerGetDelegation.GetTrusteeOnAddGroupsToComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.ManageRoleAssignments:
                    {
                        result = computerGetDelegation.GetTrusteeOnManageRoleAssignmentsInComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.ModifyGroups:
                    {
                        result = computerGetDelegation.GetTrusteeOnModifyGroupsInComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.ModifyUsers:
                    {
                        result = computerGetDelegation.GetTrusteeOnModifyUsersInComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.RemoveComputerZone:
                    {
                        result = computerGetDelegation.GetTrusteeOnRemoveComputerZoneTask();
                        break;
                    }
                case ComputerDelegationTasks.RemoveGroups:
                    {
                        result = computerGetDelegation.GetTrusteeOnRemoveGroupsFromComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.RemoveUsers:
                    {
                        result = computerGetDelegation.GetTrusteeOnRemoveUsersFromComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.AddLocalUsers:
                    {
                        result = computerGetDelegation.GetTrusteeOnAddLocalUsersToComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.AddLocalGroups:
                    {
                        result = computerGetDelegation.GetTrusteeOnAddLocalGroupsToComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.ModifyLocalUsers:
                    {
                        result = computerGetDelegation.GetTrusteeOnModifyLocalUsersInComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.ModifyLocalGroups:
                    {
                        result = computerGetDelegation.GetTrusteeOnModifyLocalGroupsInComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.RemoveLocalUsers:
                    {
                        result = computerGetDelegation.GetTrusteeOnRemoveLocalUsersFromComputerTask();
                        break;
                    }
                case ComputerDelegationTasks.RemoveLocalGroups:
                    {
                        result = computerGetDelegation.GetTrusteeOnRemoveLocalGroupsFromComputerTask();
                        break;
                    }
            }

            return result;
        }

        private IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteesOnDelegationTask(DirectoryEntry[] trustees, ComputerDelegationTasks task, ComputerGetDelegation computerGetDelegation)
        {
            IEnumerable<ComputerDelegationEffectiveTrustee> result = null;
            switch (task)
            {
                case ComputerDelegationTasks.AddUsers:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnAddUsersToComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.AddGroups:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnAddGroupsToComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.ManageRoleAssignments:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnManageRoleAssignmentsInComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.ModifyGroups:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnModifyGroupsInComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.ModifyUsers:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnModifyUsersInComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.RemoveComputerZone:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnRemoveComputerZoneTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.RemoveGroups:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnRemoveGroupsFromComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.RemoveUsers:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnRemoveUsersFromComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.AddLocalUsers:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnAddLocalUsersToComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.AddLocalGroups:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnAddLocalGroupsToComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.ModifyLocalUsers:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnModifyLocalUsersInComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.ModifyLocalGroups:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnModifyLocalGroupsInComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.RemoveLocalUsers:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnRemoveLocalUsersFromComputerTask(trustees);
                        break;
                    }
                case ComputerDelegationTasks.RemoveLocalGroups:
                    {
                        result = computerGetDelegation.GetEffectiveTrusteeOnRemoveLocalGroupsFromComputerTask(trustees);
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// Get delegation rights for a hierarchical zone computer.  
        /// </summary>
        /// <param name="tasks">Specified delegation task both/one of "manage role assignments", "add users", "remove users", "modify users", "add groups", "remove groups", and "modify groups"</param>
        /// <returns>Value Dictionary&lt;SecurityIdentifier, IEnumerable&lt;string&gt; &gt;,returned dictionary contains specified tasks names and its delegated account sid arraylist.</returns>
        /// <exception cref="System.ApplicationException">
        ///<para>Task are not one of manage role assignments, add users, remove users, modify users,  add groups,  remove groups, modify groups, join/remove domain, change local user password or correct in any case</para>
        /// </exception>
        public IEnumerable<ComputerDelegationTrustee> GetDelegation(IEnumerable<ComputerDelegationTasks> tasks)
        {
            List<ComputerDelegationTasks> validTasks = InitTasks();
            string invalidTasks = string.Empty;
            bool isInputValid = ValidateTasks(tasks, validTasks, out invalidTasks);

            if (isInputValid)
            {
                ComputerGetDelegation cgd = new ComputerGetDelegation(this);

                if (tasks.Contains(ComputerDelegationTasks.ALL))
                {
                    foreach (ComputerDelegationTasks task in validTasks)
                    {
                        foreach (SecurityIdentifier trustee in GetTrusteesOnDelegationTask(task, cgd))
                        {
                            yield return new ComputerDelegationTrustee() { Trustee = trustee, ComputerTask = task };
                        }
                    }
                }
                else
                {
                    foreach (ComputerDelegationTasks task in tasks)
                    {
                        foreach (SecurityIdentifier trustee in GetTrusteesOnDelegationTask(task, cgd))
                        {
                            yield return new ComputerDelegationTrustee() { Trustee = trustee, ComputerTask = task };
                        }
                    }
                }
            }
            else
            {
                throw new ApplicationException(string.Format("Cannot get invalid task{0}.", invalidTasks));
            }
        }

        /// <summary>
        /// Get effective delegation rights for a hierarchical zone computer. 
        /// </summary>
        /// <param name="trustees">The directory entry of trustees(both group and user) to get effective delegation task with required attributes</param> 
        /// <param name="tasks">Deletation tasks, both/one of "manage role assignments", "add users", "remove users", "modify users", "add groups", "remove groups", and "modify groups"</param>
        /// <returns>Value Dictionary &lt; string, IEnumerable&lt;string&gt; &gt;,returned dictionary contains specified tasks names and its effective trustee user/group sid arraylist.</returns>        
        /// <exception cref="System.ApplicationException">
        /// Task are not one of manage role assignments, add users, remove users, modify users,  add groups,  remove groups, modify groups, join/remove domain, change local user password or correct in any case.
        /// </exception>  
        /// <exception cref="System.ArgumentNullException">
        /// Trustees is null.
        /// </exception> 
        public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveDelegation(DirectoryEntry[] trustees, IEnumerable<ComputerDelegationTasks> tasks)
        {
            List<ComputerDelegationTasks> validTasks = InitTasks();
            string invalidTasks = string.Empty;
            bool isInputValid = ValidateTasks(tasks, validTasks, out invalidTasks);

            if (isInputValid)
            {
                ComputerGetDelegation cgd = new ComputerGetDelegation(this);

                if (tasks.Contains(ComputerDelegationTasks.ALL))
                {
                    foreach (ComputerDelegationTasks task in validTasks)
                    {
                        foreach (ComputerDelegationEffectiveTrustee delegation in GetEffectiveTrusteesOnDelegationTask(trustees, task, cgd))
                        {
                            yield return delegation;
                        }
                    }
                }
                else
                {
                    foreach (ComputerDelegationTasks task in tasks)
                    {
                        foreach (ComputerDelegationEffectiveTrustee delegation in GetEffectiveTrusteesOnDelegationTask(trustees, task, cgd))
                        {
                            yield return delegation;
                        }
                    }
                }
            }
            else
            {
                throw new ApplicationException(string.Format("Cannot get invalid task{0}.", invalidTasks));
            }
        }

        /// <summary>
        /// Check effective delegation rights using legacy approach. 
        /// </summary>
        /// <param name="trustee">The effective trustee to get specified effective delegation task</param> 
        /// <param name="task">Deletation tasks, both/one of "manage role assignments", "add users", "remove users", "modify users", "add groups", "remove groups", "modify groups",, "join/remove domain" and "change local user password"</param>
        /// <returns>True if hierarchical zone profile has active specified delegation tasks for trustee.</returns>        
        /// <exception cref="System.ApplicationException">
        ///Task are not one of manage role assignments, add users, remove users, modify users,  add groups,  remove groups, modify groups correct in any case.
        /// </exception> 
        /// <exception cref="System.ArgumentNullException">
        /// Trustee is null.
        /// </exception> 
        public bool CheckEffectiveDelegationLegacy(DirectoryEntry trustee, ComputerDelegationTasks task)
        {
            bool check = false;

            List<ComputerDelegationTasks> validTasks = InitTasks();
            string invalidTasks = string.Empty;
            bool isInputValid = ValidateTasks(new ComputerDelegationTasks[] { task }, validTasks, out invalidTasks);

            if (isInputValid)
            {
                ComputerGetDelegation cgd = new ComputerGetDelegation(this);

                // ALL is true only if the trustee holds every task in InitTasks. The && stops
                // further checks after the first false.
                if (task == ComputerDelegationTasks.ALL)
                {
                    if (validTasks != null && validTasks.Count > 0)
                    {
                        check = true;
                        foreach (ComputerDelegationTasks validtask in validTasks)
                        {
                            check = check && CheckEffectiveOnDelegationTask(trustee, validtask, cgd);
                        }
                    }
                }
                else
                {
                    check = CheckEffectiveOnDelegationTask(trustee, task, cgd);
                }
            }
            else
            {
                throw new ApplicationException(string.Format("Cannot get invalid task{0}.", invalidTasks));
            }
            return check;
        }

        /// <summary>
        /// A task that is not handled in the switch, for example ALL, returns false.
        /// </summary>
        private static bool CheckEffectiveOnDelegationTask(DirectoryEntry trustee, ComputerDelegationTasks task, ComputerGetDelegation compGetDelegation)
        {
            bool check = false;

            switch (task)
            {
                case ComputerDelegationTasks.AddUsers:
                    {
                        check = compGetDelegation.CheckEffectiveOnAddUsersTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.AddGroups:
                    {
                        check = compGetDelegation.CheckEffectiveOnAddGroupsTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.ManageRoleAssignments:
                    {
                        check = compGetDelegation.CheckEffectiveOnManageRoleAssignmentsTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.ModifyGroups:
                    {
                        check = compGetDelegation.CheckEffectiveOnModifyGroupsTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.ModifyUsers:
                    {
                        check = compGetDelegation.CheckEffectiveOnModifyUsersTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.RemoveComputerZone:
                    {
                        check = compGetDelegation.CheckEffectiveOnRemoveComputerZoneTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.RemoveGroups:
                    {
                        check = compGetDelegation.CheckEffectiveOnRemoveGroupsTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.RemoveUsers:
                    {
                        check = compGetDelegation.CheckEffectiveOnRemoveUsersTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.AddLocalUsers:
                    {
                        check = compGetDelegation.CheckEffectiveOnAddLocalUsersTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.AddLocalGroups:
                    {
                        check = compGetDelegation.CheckEffectiveOnAddLocalGroupsTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.ModifyLocalGroups:
                    {
                        check = compGetDelegation.CheckEffectiveOnModifyLocalGroupsTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.ModifyLocalUsers:
                    {
                        check = compGetDelegation.CheckEffectiveOnModifyLocalUsersTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.RemoveLocalGroups:
                    {
                        check = compGetDelegation.CheckEffectiveOnRemoveLocalGroupsTask(trustee);
                        break;
                    }
                case ComputerDelegationTasks.RemoveLocalUsers:
                    {
                        check = compGetDelegation.CheckEffectiveOnRemoveLocalUsersTask(trustee);
                        break;
                    }
            }

            return check;
        }

        #endregion
    }
}
