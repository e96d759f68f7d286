using System;
using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.API.Properties;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Foundianly manages the interaction between the computers' data organized in the AD and computer representation(AD computer object or scp object)
    /// and CIMS core interface. 
    /// </summary>
    [ProgId("Zalmevik.SolraFen.Computer")]
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class Computer : IComputer
    {
        #region Fields
        /// <summary>
        /// Profile version strings are this prefix followed by a number, and Version parses that
        /// number back.
        /// </summary>
        public const string CURRENT_VERSION_STRING = "$CimsComputerVersion2";
        internal const string VERSION_STRING_PREFIX = "$CimsComputerVersion";
        public static readonly string[] COMPUTER_CONTAINER_CATEGORYS = new string[] {"container", "domainDNS", "country", "organizationalUnit", "organization"};

        // The maxLength of pre-windows 2000 computer name is set to 15, see RFC 1001,1002
        public const int PRE_WINDOWS_2000_LENGTH = 15;

        #region Attributes and ScpAttribues
        internal const string ATTRIBUTE_UNIX_ENABLED = "unix_enabled";
        internal const string ATTRIBUTE_APPLICATION_ENABLED = "app_enabled";       
        internal const string ATTRIBUTE_AGENT_VERSION = "agentVersion";
        internal const string ATTRIBUTE_POSTAL_ADDRESS = "postalAddress";
        internal const string ATTRIBUTE_OPERATING_SYSTEM = "operatingSystem";
        internal const string ATTRIBUTE_TOMCAT_ENABLED = "tomcat_enabled";
        internal const string ATTRIBUTE_JBOSS_ENABLED = "jboss_enabled";
        internal const string ATTRIBUTE_WEBLOGIC_ENABLED = "weblogic_enabled";
        internal const string ATTRIBUTE_WEBSPHERE_ENABLED = "websphere_enabled";
        internal const string ATTRIBUTE_APACHE_ENABLED = "apache_enabled";
        internal const string ATTRIBUTE_DB2_ENABLED = "db2_enabled";
        internal const string ATTRIBUTE_NIS_SERVER = "nisserver";
        internal const string ATTRIBUTE_AGENTLESS_CLIENT = "agentless";
		/// <summary>
		/// The tattoo lives in the operatingSystemServicePack attribute of the AD computer object.
		/// PasteTatooInfo describes its layout.
		/// </summary>
		internal const string TATOO_AD_ATTRIBUTE = "operatingSystemServicePack";
		internal const string TATOO_PREFIX = "GalteVex";
		internal const char TATOO_PACKAGE_SPLIT = ' ';
		internal const char TATOO_STRING_SPLIT = ':';
		internal const string TATOO_ZONED_FLAG = "Z";
		internal const string TATOO_NULL_ZONE_FLAG = "N";
		internal const string TATOO_WORKSTATION_FLAG = "W";
		internal const string TATOO_EXPRESS_FLAG = "E";


		#endregion
		/// <summary>
		/// Returned by AgentVersion when neither the tattoo nor the profile gives a version.
		/// </summary>
		private const string UNKNOWN_AGENT_VERSION = "<Unknown>";
        #region Members
        // The object configuration of a computer light weighted.
        private Cims m_cims;
        private string m_adObjectPath;      // Path of the AD computer object
        private string m_canonicalName;
        private string m_name;
        private ComputerZoneMode m_zoneMode;

        // The 'heavy weighted' profile object of the computer, it stands for a objectcategory=zalmevikComputer object.
        private CimsDataObject m_dataObject;
        private Zone m_zone;

        private DirectoryEntry m_de;
        #endregion Members
        //must keep same as Zone.COMPUTER_CLASS_NAME
        internal const string COMPUTER_CLASS_NAME = "computer";

        /// <summary>
        /// DirectoryObject.PostalAddress value name for the preferred site.
        /// </summary>
        internal const string ATTRIBUTE_POSTAL_ADDRESS_VALUE_PREFERRED_SITE = "PreferredSite";

        /// <summary>
        /// The cache site which the computer located into.
        /// </summary>
        internal const string ATTRIBUTE_POSTAL_ADDRESS_VALUE_SUBNET_SITE = "SubnetSite";

        #endregion Fields

        #region Interface for internal

        internal Computer(string path, Cims cims)
        {
            Trace.Information("Computer ctor(string, string) Begin...");

            Trace.Information("Path: {0}, Server: {1}, Username: {2}", path, cims.Server, cims.UserName);

            if (path == null || path.Length <= 0)
            {
                throw new ArgumentException("Path to the computer object cannot be empty", "path");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            // GC paths are converted to LDAP form so that the DN and domain are taken from an LDAP
            // path.
            path = cims.GcToLdap(path);

            string dn = DirectoryServices.GetDNFromLdapPath(path);
            m_cims = cims;
            m_adObjectPath = path;

            string agentVersion;
            // The zone mode is read from the tattoo on the AD object before any profile search.
            // Express and Workstation computers skip the search entirely and are kept without a
            // profile.
            PasteTatooInfo(ADObject, out agentVersion, out m_zoneMode);

            if (m_zoneMode != ComputerZoneMode.Express && m_zoneMode != ComputerZoneMode.Workstation)
            {
                // Try to load profile object from DC.
                // Go Search for profile object by MemberOf.
                // Try to bind the the profile object on domain controller. If target computer is in another domain, the object might 
                // not be found on DC, it will be found in GC.
                string domainName = DirectoryServices.GetDomainNameFromDN(dn);
                string dc = m_cims.GetDcOnDomain(domainName);
                m_dataObject = null;
                bool isDifferentForest = false;
                try
                {
                    isDifferentForest =! DirectoryServices.IsOnDifferentForest(m_cims.Server, dc, m_cims.GetConnection());
                }
                catch(ApplicationException e)
                {
                    Trace.Information("Unable to perform different forest checking", e);
                }
                // When this flag is set, the profile is looked up on the DC of the computer's own
                // domain by its managedBy link to the computer's DN. If the forest check throws an
                // ApplicationException, the flag stays false and only the keyword search below
                // runs.
                if (isDifferentForest)
                {
                    DirectorySearcherEx searcher = new DirectorySearcherEx(dc, m_cims.UserName, m_cims.Password);
                    searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = SearchFilter.And(
                                            SearchFilter.EqualityMatch("displayName", CURRENT_VERSION_STRING),
                                            SearchFilter.EqualityMatch("managedBy", dn));

                    Trace.Information("Computer ctor searching dc \"{0}\" for profiles", cims.Server);

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        // Exactly one match binds the profile. Two or more mean the computer sits
                        // in several zones, which is an error. Zero leaves m_dataObject null so
                        // the next search is tried.
                        if (results.Count == 1)
                        {
                            SearchResult entry = results[0];
                            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, entry);
                        }
                        else if (results.Count > 1)
                        {
                            Trace.Error("Computer joined to multiple zones, ADsPath: {0}", path);

                            throw new MutliZonedComputerException(m_adObjectPath,
                                "Computer joined to multiple zones");
                        }
                    }
                }
                if (m_dataObject == null)
                {
                    DirectoryEntry entry = GetDirectoryEntry();

                    if (entry != null)
                    {
                        // Perform a search for m_adObject
                        Trace.Information("Computer ctor searching dc {0} for profiles", m_cims.Server);

                        DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password);
                        searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                        // The keyword has the form "parentLink:<identifier of the AD computer
                        // entry>", which links a profile back to its computer.
                        searcher.SearchFilter = SearchFilter.And(
                                                SearchFilter.EqualityMatch("displayName", CURRENT_VERSION_STRING),
                                                SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "parentLink", CimsDataObject.GetDirectoryObjectIdentifier(entry))));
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

                                throw new MutliZonedComputerException(m_adObjectPath,
                                    "The computer had joined to more than one zone.");
                            }
                        }

                        // A miss on the DC falls back to the GC with the same filter. If no GC is
                        // available, the profile stays null and the mode check below decides the
                        // outcome.
                        if (m_dataObject == null)
                        {
                            // Fails to bind DC. Try to bind GC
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

                                        throw new MutliZonedComputerException(m_adObjectPath,
                                            "The computer had joined to more than one zone.");
                                    }
                                }
                            }
                            catch (NoGcException)
                            {
                                Trace.Warning("No available GC server for '{0}'.", m_cims.Server);
                            }
                        }
                    }
                    else
                    {
                        Trace.Warning("AD computer does not exist {0}", m_adObjectPath);
                    }
                }
            }

            // With no profile found, only Express and Workstation computers may continue. Unknown,
            // Zoned and NullZone modes throw, because they are expected to be joined to a zone.
            if (m_dataObject == null)
            {
                // The computer is on another forest, then we can't get profile by an 
                // inclusive directory search, so get the profile from this computer's ADsPath.
                if (m_zoneMode == ComputerZoneMode.Unknown || m_zoneMode == ComputerZoneMode.Zoned || m_zoneMode == ComputerZoneMode.NullZone)
                {
                    throw new ProfileNotFoundException(m_adObjectPath,
                        Resources.ErrorNotJoinToZone);
                }
            }
            else
            {
                // Assume we have the CimsDataObject, the m_adObjectPath value may
                // null, we need the real computer AD object path
                m_adObjectPath = m_dataObject.AssociatedObjectPath;
                // A found profile overrides whatever mode the tattoo gave, so every computer with
                // a profile reports Zoned.
                m_zoneMode = ComputerZoneMode.Zoned;
            }

            // A null path here means the profile has no associated AD object. IsOrphan then
            // reports true and both names stay null.
            if (m_adObjectPath == null)
            {
                m_canonicalName = null;
                m_name = null;
            }
            else
            {
                // The names are derived from dn, the DN of the path passed in, even though
                // m_adObjectPath may now hold the profile's associated path.
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
                string firstDN = DirectoryServices.GetFirstDNAttribute(dn);
                m_name = DirectoryServices.GetNameFromCN(firstDN);
            }

            Trace.Information("Computer Completed");
        }

        /// <summary>
        /// The chained constructor binds ADObject from de.Path on its own. The caller's entry
        /// replaces that binding only afterwards, so later calls use the entry passed in.
        /// GetComputer relies on this object keeping compEntry, which is why it does not dispose
        /// it.
        /// </summary>
        internal Computer(DirectoryEntry de, Cims cims)
            : this(de.Path, cims)
        {
            m_de = de;
        }

        //Internal ctor for client 
        internal Computer(SearchResult result, Cims cims)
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

            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);

            m_zoneMode = ComputerZoneMode.Zoned;
            // Assume we have the CimsDataObject, the m_adObjectPath value may
            // null, we need the real computer AD object path
            m_adObjectPath = m_dataObject.AssociatedObjectPath;
            if (m_adObjectPath == null)
            {
                // For client this is a rare case, because, the client can not assume
                // the profile has the right computer AD object path stored in it.
                m_canonicalName = null;

                // Get the cn attibute of the object
                string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                m_name = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(dn));
            }
            else
            {
                // So we are in the else case
                string dn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
                string firstDN = DirectoryServices.GetFirstDNAttribute(dn);
                m_name = DirectoryServices.GetNameFromCN(firstDN);
            }
            Trace.Information("Computer ctor(SearchResult, Cims) Completed");
        }

        internal Computer(ComputerSearcherResult cmpSearcherResult, Cims cims)
        {
            Trace.Information("Computer ctor(ComputerSearcherResult, Cims) Begin...");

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

            m_zoneMode = ComputerZoneMode.Zoned;
            // Assume we have the CimsDataObject, the m_adObjectPath value may
            // null, we need the real computer AD object path
            m_adObjectPath = cmpSearcherResult.AdResult != null? cmpSearcherResult.AdResult.Path:
                (!string.IsNullOrEmpty(cmpSearcherResult.ManagedByPath)? cmpSearcherResult.ManagedByPath : null);
            if (m_adObjectPath == null)
            {
                // For client this is a rare case, because, the client can not assume
                // the profile has the right computer AD object path stored in it.
                m_canonicalName = null;

                // Get the cn attibute of the object
                string dn = DirectoryServices.GetDNFromLdapPath(cmpSearcherResult.ScpResult.Path);
                m_name = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(dn));
            }
            else
            {
                // So we are in the else case
                string dn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
                string firstDN = DirectoryServices.GetFirstDNAttribute(dn);
                m_name = DirectoryServices.GetNameFromCN(firstDN);
            }

            Trace.Information("Computer ctor(ComputerSearcherResult, Cims) Completed");
        }

        internal Computer(Cims cims, string profilePath)
        {
            Trace.Information("Computer ctor(Cims, string) Begin...");

            if (string.IsNullOrEmpty(profilePath))
            {
                throw new ArgumentNullException("profilePath", "profilePath cannot be null or empty");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            m_cims = cims;
            // Bind a profile on the given path, 
            // the cims should connect to a gc, and the given profile path is gc path, 
            // you can assume the path is in the same forest as the cims
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, profilePath);
            m_zoneMode = ComputerZoneMode.Zoned;
            // Assume we have the CimsDataObject, the m_adObjectPath value may
            // null, we need the real computer AD object path
            m_adObjectPath = m_dataObject.AssociatedObjectPath;

            if (m_adObjectPath == null)
            {
                // For client this is a rare case, because, the client can not assume
                // the profile has the right computer AD object path stored in it.
                m_canonicalName = null;
                m_name = null;
            }
            else
            {
                // So we are in the else case
                string dn = DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
                m_canonicalName = DirectoryServices.GetCanonicalNameFromDN(dn);
                string firstDN = DirectoryServices.GetFirstDNAttribute(dn);
                m_name = DirectoryServices.GetNameFromCN(firstDN);
            }
            Trace.Information("Computer ctor(Cims, string) Completed");
        }

        /// <summary>
        /// Get the data object. Do not support to get the data entry, because it's s written hard field, call
        ///  GetDirectoryEntry() to get the corresponding AD COMPUTER object.
        /// </summary>
        private CimsData Data
        {
            get
            {
                CimsData ret = null;
                // A computer without a profile has no data, and callers treat null as not zoned.
                if (m_dataObject != null)
                {
                    ret = m_dataObject.Data;
                }

                return ret;
            }
        }

        /// <summary>
        /// The AD computer object, bound on first use.
        /// </summary>
        private DirectoryEntry ADObject
        {
            get
            {
                // The AD object is bound lazily on first use from m_adObjectPath and the Cims
                // credentials, then reused.
                if (m_de == null)
                {
                    m_de = DirectoryServices.GetDirectoryEntry(m_adObjectPath, m_cims.UserName, m_cims.Password);
                }
                return m_de;
            }
        }

        /// <summary>
        /// Parses the tattoo value, e.g. "GalteVex 1.2 3.4:Z:text". Splitting on ':' gives
        /// "GalteVex 1.2 3.4" and "Z". Splitting the first part on ' ' gives agentVersion "1.2".
        /// Returns true as soon as one value starts with the prefix, even when its flag or version
        /// is missing.
        /// </summary>
        private static bool PasteTatooInfo(
			DirectoryEntry computer,
            out string agentVersion,
            out ComputerZoneMode zoneMode
            )
        {
            agentVersion = null;
            zoneMode = ComputerZoneMode.Unknown;

			bool found = false;
            if (computer != null)
            {
                ICollection col = DirectoryEntryEx.GetProperties(computer, TATOO_AD_ATTRIBUTE);
                if (col != null)
                {
                    foreach (Object o in col)
                    {
                        string scTatoo = o as string;
                        //Tatoo = GalteVex <client's version string> <server's version string>: Z|W |E| Desc
                        if (scTatoo != null && scTatoo.StartsWith(TATOO_PREFIX))
                        {
                            // Get rid of the description part, we don't care about it         
                            string[] temps = scTatoo.Split(TATOO_STRING_SPLIT);

                            string tPackageStr = temps.Length > 0 ? temps[0] : null;
                            string[] packageVersion = !string.IsNullOrEmpty(tPackageStr) ? tPackageStr.Split(TATOO_PACKAGE_SPLIT) : null;

							agentVersion = packageVersion != null && packageVersion.Length > 1 ? packageVersion[1] : null;

                            string tPackageFlag = temps.Length > 1 ? temps[1] : null;
							// The flag is the whole text between the first and second colon,
							// compared without case. Anything else, including a missing colon or
							// surrounding spaces, gives Unknown.
							zoneMode = string.Equals(tPackageFlag, TATOO_ZONED_FLAG, StringComparison.OrdinalIgnoreCase) ? ComputerZoneMode.Zoned :
                                string.Equals(tPackageFlag, TATOO_WORKSTATION_FLAG, StringComparison.OrdinalIgnoreCase) ? ComputerZoneMode.Workstation :
                                string.Equals(tPackageFlag, TATOO_EXPRESS_FLAG, StringComparison.OrdinalIgnoreCase) ? ComputerZoneMode.Express :
                                string.Equals(tPackageFlag, TATOO_NULL_ZONE_FLAG, StringComparison.OrdinalIgnoreCase) ? ComputerZoneMode.NullZone:
                                ComputerZoneMode.Unknown;

							found = true;

							// Only the first value carrying the prefix is used, and any later
							// tattoo values are ignored.
							break;
						}
                    }
                }
            }

            return found;
        }
        #endregion Interface for internal

        #region Interface for public
        #region IComputer properties
        /// <summary>
        /// Indicates whether the current user has authority to change the profile object of the specific computer.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                bool ret = false;

                if (m_dataObject != null)
                {
                    ret = m_dataObject.IsWritable;
                }
                return ret;
            }
        }

        /// <summary>
        /// Indicates whether the current user has authority to read the profile object of the specific computer.
        /// </summary>
        ///
        public bool IsReadable
        {
            get
            {
                bool ret = false;

                if (m_dataObject != null)
                {
                    ret = m_dataObject.IsReadable;
                }
                return ret;
            }
        }

        /// <summary>
        /// Indicates whether the computer object is a orphan object, which means the associated AD object may be 
        /// deleted.
        /// </summary>
        public bool IsOrphan
        {
            get
            {
                // True only when the profile carries no associated AD object path.
                return m_adObjectPath == null;
            }
        }

        /// <summary>
        /// The associated Cims of this Computer object.
        /// </summary>
        public Cims Cims
        {
            get
            {
                return m_cims;
            }
        }

        /// <summary>
        /// The computer name.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Gets the CanonicalName (Fully Qualified Domain Name) for the current account. Depending on the location
        /// of the computer, this name may be less than 256 characters in length.
        /// </summary>
        public string CanonicalName
        {
            get
            {
                return m_canonicalName;
            }
        }

        /// <summary>
        /// Gets or sets the zone in which the computer resides.
        /// </summary>
        public IZone Zone
        {
            get
            {
                if (m_zone == null && m_dataObject != null)
                {
                    DirectoryEntry de = m_dataObject.GetDirectoryEntry();

                    if (de != null)
                    {
                        // The zone is taken as the parent of the container that holds the profile.
                        // It is bound once and cached in m_zone.
                        DirectoryEntry zoneEntry = de.Parent.Parent;
                        DirectoryEntryEx.RefreshCache(zoneEntry, API.Zone.REQUIRED_ATTRIBUTES);

                        m_zone = new Zone(zoneEntry, m_cims);
                    }
                }
                return m_zone;
            }
            set
            {
                Zone valueZone = value as Zone;
                if (valueZone == null)
                {
                    throw new ApplicationException("Unsupported zone type");
                }
                // Zone IDs are compared without case, and moving a computer to its current zone
                // does nothing.
                if (m_zone != null && string.Equals(valueZone.ID, m_zone.ID, StringComparison.InvariantCultureIgnoreCase))
                {
                    // There is no change
                    return;
                }
                // For dalrivik6.0 hierarchical model, we need check computer name duplication in schema level.
                if (m_dataObject != null && 
                    DirectoryServices.IsDirectoryObjectNameInUse(valueZone.GetComputersContainer(), m_dataObject.Name))
                {
                    throw new ApplicationException(string.Format(
                        Resources.MoveComputerFailDuplicated, valueZone.FullName, Name));
                }
                if (m_dataObject == null)
                {
                    throw new InvalidOperationException("Cannot move the computer to a zone");
                }
                try
                {
                    m_dataObject.MoveTo(valueZone.GetComputersContainer());
                    // A computer moved into a hierarchical zone gets the version 3 schema string.
                    // This is the same marker that GetComputer uses to build a
                    // HierarchicalZoneComputer.
                    if (valueZone.IsHierarchical)
                    {
                        m_dataObject.SchemaVersion = "$CimsComputerVersion3";
                    }
                }
                catch (COMException e)
                {
                    Trace.Error("Failed to move computer", e);
                    // These COM error codes are turned into resource messages that name the target
                    // domain. Every other COM error is rethrown unchanged.
                    if (e.ErrorCode == -2147016689)
                    {
                        throw new ApplicationException(string.Format(Resources.MoveComputerFailWithMixedMode, 
                            DirectoryServices.GetDomainNameFromCanonicalName(valueZone.FullName)));
                    }
                    else if (e.ErrorCode == -2147016651 || e.ErrorCode == -2147016663)
                    {
                        throw new ApplicationException(string.Format(Resources.MoveComputerFailUnwilllingly,
                            DirectoryServices.GetDomainNameFromCanonicalName(valueZone.FullName)));
                    }
                    throw;
                }

                // m_zone is updated only after a successful move, so a failed move keeps the old
                // zone.
                m_zone = valueZone;
            }
        }

        /// <summary>
        /// Gets the ADSI interface of the AD object associated to the computer.
        /// </summary>
        public IADs AdsiInterface
        {
            get
            {
                return this.ADObject.NativeObject as IADs;
            }
        }

        #region CIMS property
        /// <summary>
        /// Determines whether the computer has tomcat enabled.
        /// </summary>
        public bool TomcatEnabled
        {
            get
            {
                bool ret = false;
                if (Data != null)
                {
                    // Getters return false when there is no profile, while setters throw. Values
                    // are stored as bool.ToString(), i.e. "True" or "False".
                    ret = CimsData.ParseBool(Data[ATTRIBUTE_TOMCAT_ENABLED].Value as string, "TomcatEnabled");
                }

                return ret;
            }
            set
            {
                if (Data == null)
                {
                    throw new InvalidOperationException("Cannot write a non-zoned computer");
                }
                Data[ATTRIBUTE_TOMCAT_ENABLED].Value = value.ToString();
            }
        }

        /// <summary>
        /// Determines whether the computer has JBoss enabled.
        /// </summary>
        public bool JBossEnabled
        {
            get
            {
                bool ret = false;
                if (Data != null)
                {
                    ret = CimsData.ParseBool(Data[ATTRIBUTE_JBOSS_ENABLED].Value as string, "JBossEnabled");
                }

                return ret;
            }
            set
            {
                if (Data == null)
                {
                    throw new InvalidOperationException("Cannot write a non-zoned computer");
                }
                Data[ATTRIBUTE_JBOSS_ENABLED].Value = value.ToString();
            }
        }

        /// <summary>
        /// Determines whether the computer has WebLogic enabled.
        /// </summary>
        public bool WebLogicEnabled
        {
            get
            {
                bool ret = false;
                if (Data != null)
                {
                    return CimsData.ParseBool(Data[ATTRIBUTE_WEBLOGIC_ENABLED].Value as string, "WebLogicEnabled");
                }

                return ret;
            }
            set
            {
                if (Data == null)
                {
                    throw new InvalidOperationException("Cannot write a non-zoned computer");
                }
                Data[ATTRIBUTE_WEBLOGIC_ENABLED].Value = value.ToString();
            }
        }

        /// <summary>
        /// Determines whether the computer has WebSphere enabled.
        /// </summary>
        public bool WebSphereEnabled
        {
            get
            {
                bool ret = false;
                if (Data != null)
                {
                    return CimsData.ParseBool(Data[ATTRIBUTE_WEBSPHERE_ENABLED].Value as string, "WebSphereEnabled");
                }

                return ret;
            }
            set
            {
                if (Data == null)
                {
                    throw new InvalidOperationException("Cannot write a non-zoned computer");
                }
                Data[ATTRIBUTE_WEBSPHERE_ENABLED].Value = value.ToString();
            }
        }

        /// <summary>
        /// Get the server version of the computer profile.
        /// </summary>
        public int SchemaVersion
        {
            get
            {
                // The 64-bit version is cast down to int.
                return (int)Version;
            }
        }

        /// <summary>
        /// Get the server version with 64 bit width of the computer profile.
        /// </summary>
        public long Version
        {
            get
            {
                long ret = 0;

                if (m_dataObject != null)
                {
                    // The number is the version string with its prefix removed. For example,
                    // "$CimsComputerVersion2" becomes "2" and parses to 2. A computer without a
                    // profile reports 0.
                    ret = CimsData.ParseInt(m_dataObject.SchemaVersion.Replace(VERSION_STRING_PREFIX, string.Empty), "Version");
                }

                return ret;
            }
        }

        /// <summary>
        /// Gets the ADSI path of the associated computer object.
        /// </summary>
        public string ADsPath
        {
            get
            {
                return m_adObjectPath;
            }
        }

        /// <summary>
        /// Gets ths ADSI path of scp object
        /// </summary>
        public string ProfileADsPath
        {
            get
            {
                string ret = null;

                if (m_dataObject != null)
                {
                    ret = m_dataObject.ADsPath;
                }

                return ret;
            }
        }

        /// <summary>
        /// Gets the AgentVersion properties of the computer profile.
        /// </summary>
        public string AgentVersion
        {
            get
            {
                string ret;
                ComputerZoneMode manageMode;
                // A tattoo wins even when it has no version part. In that case the profile
                // attribute is not consulted and the result becomes "<Unknown>". The profile is
                // read only when no tattoo value exists at all.
                if (!PasteTatooInfo(ADObject, out ret, out manageMode))
                {
                    ret = Data != null ? Data[ATTRIBUTE_AGENT_VERSION].Value as string : null;
                }
                if (ret == null) ret = UNKNOWN_AGENT_VERSION;

                return ret;
            }
        }

        /// <summary>
        /// Gets the zone mode of the computer.
        /// </summary>
        public ComputerZoneMode ZoneMode
        {
            get
            {
                return m_zoneMode;
            }
        }

        /// <summary>
        /// Gets the preferred server of the computer profile.
        /// </summary>
        public string PreferredServer
        {
            get
            {
                string preferredServer = null;
                // The server part of the profile path is preferred. A computer without a profile
                // uses the server of its own AD path instead.
                if (!string.IsNullOrEmpty(ProfileADsPath))
                {
                    preferredServer = DirectoryServices.GetServer(ProfileADsPath);
                }
                else
                {
                    // Use the ADsPath as preferred server now. 
                    preferredServer = DirectoryServices.GetServer(ADsPath);
                }

                return preferredServer;
            }
        }

        /// <summary>
        /// Gets or sets the license type of the computer.
        /// </summary>
        /// <remarks>
        /// The actual attribute value of the license type stored in the DirectoryObject.PostalAddress.
        /// </remarks>
        public LicenseType LicenseType
        {
            get
            {
                LicenseType ret = API.LicenseType.NotDefined;

                if (ADObject != null)
                {
                    PropertyValueCollection col = DirectoryEntryEx.GetProperties(ADObject, ATTRIBUTE_POSTAL_ADDRESS);
                    if (col != null)
                    {
                        CimsData data = new CimsData(col);
                        // postalAddress values are read as name/value data. "Server" and
                        // "Workstation" match without case, and every other value leaves
                        // NotDefined.
                        if (data.Contains("LicenseType"))
                        {
                            string sValue = data["LicenseType"].Value as string;
                            if (sValue.Equals("Server", StringComparison.OrdinalIgnoreCase))
                            {
                                ret = API.LicenseType.Server;
                            }
                            else if (sValue.Equals("Workstation", StringComparison.OrdinalIgnoreCase))
                            {
                                ret = API.LicenseType.Workstation;
                            }
                        }
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// The best site the computer will use.
        /// </summary>
        /// <remarks>
        /// The actual attribute value of the preferred site stored in the DirectoryObject.PostalAddress.
        /// </remarks>
        public string PreferredSite
        {
            get
            {
                string ret = null;

                if (ADObject != null)
                {
                    PropertyValueCollection col = DirectoryEntryEx.GetProperties(ADObject, ATTRIBUTE_POSTAL_ADDRESS);
                    if (col != null)
                    {
                        CimsData data = new CimsData(col);
                        if (data.Contains(ATTRIBUTE_POSTAL_ADDRESS_VALUE_PREFERRED_SITE))
                        {
                            ret = data[ATTRIBUTE_POSTAL_ADDRESS_VALUE_PREFERRED_SITE].Value as string;
                        }
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// The site that the computer located in.
        /// </summary>
        /// <remarks>
        /// The actual attribute value of the subnet site stored in the DirectoryObject.PostalAddress
        /// </remarks>
        public string SubnetSite
        {
            get
            {
                string ret = null;

                if (ADObject != null)
                {
                    PropertyValueCollection col = DirectoryEntryEx.GetProperties(ADObject, ATTRIBUTE_POSTAL_ADDRESS);
                    if (col != null)
                    {
                        CimsData data = new CimsData(col);
                        if (data.Contains(ATTRIBUTE_POSTAL_ADDRESS_VALUE_SUBNET_SITE))
                        {
                            ret = data[ATTRIBUTE_POSTAL_ADDRESS_VALUE_SUBNET_SITE].Value as string;
                        }
                    }
                }

                return ret;
            }
        }
        #endregion CIMS property
        #endregion IComputer properties

        #region IComputer methods
        /// <summary>
        /// Commits changes of the Computer object to AD.
        /// </summary>
        /// <remarks>
        /// When the commit is failed, the exception with the actual reason is thrown.
        /// </remarks>
        public void Commit()
        {
            Trace.Information("Start committing for computer '{0}'", m_adObjectPath);

            if (m_dataObject == null)
            {
                throw new InvalidOperationException("Cannot write a non-zoned computer");
            }
            try
            {
                m_dataObject.Commit();

                // Success and failure are both recorded in the audit trail under the zone's full
                // name. A failure rethrows the original exception.
                new DcAuditTrail.ComputerOperation().Success(DcAuditTrail.OpType.Update, Zone.FullName, Name);
            }
            catch (Exception e)
            {
                new DcAuditTrail.ComputerOperation().Failure(DcAuditTrail.OpType.Update, Zone.FullName, Name, e.Message);
                throw;
            }

            Trace.Information("End of committing for computer '{0}'", m_adObjectPath);
        }

        /// <summary>
        /// Forcely gets the latest changes of computer from AD.
        /// </summary>
        public void Refresh()
        {
            Trace.Information("Refreshing computer '{0}'", m_adObjectPath);

            if (m_dataObject == null)
            {
                throw new InvalidOperationException("Cannot refresh a non-zoned computer");
            }
            m_dataObject.Refresh();

            Trace.Information("Refreshing computer '{0}' done", m_adObjectPath);
        }

        /// <summary>
        /// Deletes the computer object directly from the AD.
        /// </summary>
        public void Delete()
        {
            Trace.Information("Start delete computer '{0}'", m_adObjectPath);

            if (m_dataObject == null)
            {
                throw new InvalidOperationException("Cannot delete a non-zoned computer");
            }
            try
            {
                m_dataObject.Delete();

                // The audit entry is written after the delete, while Zone is still cached or
                // resolvable from the profile.
                new DcAuditTrail.ComputerOperation().Success(DcAuditTrail.OpType.Delete, Zone.FullName, Name);
            }
            catch (Exception e)
            {
                new DcAuditTrail.ComputerOperation().Failure(DcAuditTrail.OpType.Delete, Zone.FullName, Name, e.Message);
                throw;
            }

            Trace.Information("End delete computer '{0}'", m_adObjectPath);
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            // Returns the cached entry, so callers share it with this object.
            return ADObject;
        }

        /// <summary>
        /// Gets the "Computer Key" indenty of a computer.
        /// It may be the ID of the scp of a zoned computer, or the GUID of express or workstation.
        /// </summary>
        public string Key
        {
            get
            {
                string key = string.Empty;

                if (m_dataObject != null)
                {
                    // A zoned computer has the key "scp:<profile GUID>@<profile domain>".
                    key = string.Format("scp:{0}@{1}",
                        new Guid(m_dataObject.ID).ToString(),
                        DirectoryServices.GetDomainNameFromDN(ProfileADsPath));
                }
                else if (ZoneMode == ComputerZoneMode.Express || ZoneMode == ComputerZoneMode.Workstation)
                {
					// The objectGUID's first value is the 16-byte GUID, giving the key
					// "auto:<GUID>@<computer domain>". A computer with no profile that is neither
					// Express nor Workstation gets an empty key.
					string id = new Guid((byte[])DirectoryEntryEx.GetProperties(GetDirectoryEntry(), "objectGUID")[0]).ToString();
					key = string.Format("auto:{0}@{1}", id, DirectoryServices.GetDomainNameFromDN(ADsPath));
				}

                return key;
            }
        }
        #endregion IComputer methods
        #endregion Interface for public

        #region Internal method

        /// <summary>
        /// Rebinds the computer on a DC of its own domain and works out which kind of computer
        /// object to build. The GC is searched first, and the DC is used only when no GC is
        /// available.
        /// </summary>
        internal static IComputer GetComputer(Cims cims, string path)
        {
            if (path == null || path.Length <= 0)
            {
                throw new ArgumentException("Path to the computer object cannot be empty", "path");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            // GC paths are converted to LDAP form before the DN and domain are extracted from
            // them.
            path = cims.GcToLdap(path);

            string dn = DirectoryServices.GetDNFromLdapPath(path);
            string domainName = DirectoryServices.GetDomainNameFromLdapPath(path);
            string ldapPath = DirectoryServices.GetLdapPathFromDN(cims.GetDcOnDomain(domainName), dn);

            IComputer computer = null;
            DirectoryEntry compEntry = null;
            // compEntry is disposed in finally unless a Computer took it over. Every branch that
            // hands the entry to a Computer clears this flag first.
            bool isDispose = true;
            try
            {
                compEntry = DirectoryServices.GetDirectoryEntry(ldapPath, cims.UserName, cims.Password);
                if (compEntry != null)
                {
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(cims.Server, cims.UserName, cims.Password))
                    {
                        try
                        {
                            searcher.Target = DirectorySearcherEx.TargetType.GC;
                            // A new Gc is created for every lookup, using the Cims server and
                            // credentials.
                            searcher.Gc = new Gc(cims.Server, cims.UserName, cims.Password);
                            computer = GetComputer(searcher, cims, compEntry, ref isDispose);
                        }
                        catch (NoGcException)
                        {
                            searcher.Target = DirectorySearcherEx.TargetType.DC;
                            searcher.Gc = null;
                            computer = GetComputer(searcher, cims, compEntry, ref isDispose);
                        }
                    }

                    // When no known profile was found, a plain Computer is built. Its constructor
                    // repeats the profile search and throws for zoned modes that have no profile.
                    if (computer == null)
                    {
                        isDispose = false;
                        computer = new Computer(compEntry, cims);
                    }
                }
            }
            finally
            {
                if (isDispose && compEntry != null)
                {
                    compEntry.Dispose();
                }
            }

            return computer;
        }

        private static IComputer GetComputer(DirectorySearcherEx searcher, Cims cims, DirectoryEntry compEntry, ref bool isDispose)
        {
            IComputer computer = null;
            ISearchFilter compFilter = Computers.GetSearchFilterByComputer(compEntry);
            ISearchFilter hierarFilter = HierarchicalComputers.GetSearchFilterByComputer(compEntry);
            ISearchFilter winCompFilter = WindowsComputers.GetSearchFilterByComputer(compEntry);

            // One search covers all three profile kinds. FindOne returns a single hit, and its
            // displayName decides which type is built.
            searcher.SearchFilter = SearchFilter.Or(compFilter, hierarFilter, winCompFilter);

            searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
            SearchResult result = searcher.FindOne();

            if (result != null)
            {
                string displayName = "displayName";
                string objectVersion = string.Empty;

                objectVersion = DirectoryEntryEx.GetProperties(result, displayName)[0].ToString();

                if (objectVersion.Equals(Computer.CURRENT_VERSION_STRING, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only Computer keeps compEntry. The hierarchical and Windows types are built
                    // from the search result, so the entry remains disposable for them.
                    isDispose = false;
                    computer = new Computer(compEntry, cims);
                }
                else if (objectVersion.Equals("$CimsComputerVersion3", 
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    computer = new HierarchicalZoneComputer(result, cims);
                }
                else if (objectVersion.Equals("$CimsWindowsComputerVersion1", StringComparison.InvariantCultureIgnoreCase))
                {
                    computer = new WindowsComputer(result, cims);
                }
            }
            
            // For computers that only have a computer zone object
            if (computer == null)
            {
                // The computer zone object is found by its cn, built as "<dNSHostName>:zone". For
                // example, a host name of h1 gives the cn "h1:zone".
                string hostName = (string)DirectoryEntryEx.GetProperties(compEntry, "dNSHostName").Value;

                // The attribute list from the profile search is cleared so that only the computer
                // zone attributes are requested.
                searcher.PropertiesToLoad.Clear();
                searcher.PropertiesToLoad.AddRange(HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES);

                searcher.SearchFilter = SearchFilter.And(
                    HierarchicalComputers.GetComputerZoneSearchFilter(),
                    SearchFilter.EqualityMatch("cn", string.Format("{0}:zone", hostName)));

                SearchResult compZoneResult = searcher.FindOne();
                if (compZoneResult != null)
                {
                    const string displayName = "displayName";
                    string objectVersion = DirectoryEntryEx.GetProperties(compZoneResult, displayName)[0].ToString();
                    // A computer zone object of any other version yields null.
                    if (objectVersion.Equals("$CimsComputerZoneVersion1", StringComparison.InvariantCultureIgnoreCase))
                    {
                        computer = cims.GetComputerByComputerZone(compZoneResult.Path);
                    }
                }
            }

            return computer;
        }
        #endregion Internal method
    }
}
