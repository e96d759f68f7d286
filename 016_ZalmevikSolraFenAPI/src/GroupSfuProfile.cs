/*
 * Wraps a directory group object that carries POSIX data in one of two attribute sets: the 3.0 set
 * (msSFU30Name, msSFU30GidNumber) or the 4.0 set (cn, gidNumber). Both sets sit alongside a shared
 * NIS domain attribute. The static Get methods search the global catalog for a group in a zone's
 * NIS domain and build a profile from the hit. The constructors cache the NIS domain, Unix name
 * and GID, and the setters change only those cached fields. Validate checks them, and Commit
 * writes them back, renames 4.0 objects, records an audit entry and may advance the zone's next
 * GID. Delete only sets a flag; the following Commit clears the NIS domain attribute instead.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Reflection;
using System.Security.Principal;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.DirectoryServices;
using SearchFilter = Zalmevik.SolraFen.Util.AD.SearchFilter;
using Zalmevik.SolraFen;
using Zalmevik.SolraFen.API.Import;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Represents the group SFU profile(posixGroup)
    /// </summary>
    [ProgId("Zalmevik.SolraFen.GroupSfuProfile")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GroupSfuProfile : IGroupUnixProfile
    {
        #region Constants
        /// <summary>
        /// Construct the required attributes
        /// </summary>
        internal static readonly string[] REQUIRED_ATTRIBUTES = new string[] {
            ATTRIBUTE_DOMAIN, 
            ATTRIBUTE_OBJECTGUID, "name", // mandatory attribute for group
            ATTRIBUTE_30_NAME, ATTRIBUTE_30_GID, // attributes for SFU 3.0
            ATTRIBUTE_40_NAME, ATTRIBUTE_40_GID, // posixGroup attribute for SFU 4.0
            "objectGUID", ATTRIBUTE_OBJECTSID, "objectClass", "distinguishedName", "groupType", "member"
        };
        #endregion

        #region Attributes
        /// <summary>
        /// The 4.0 name attribute is the object's cn, so changing a 4.0 Unix name means renaming
        /// the directory object, which Commit does; the 3.0 name is an ordinary attribute.
        /// </summary>
        internal const string ATTRIBUTE_OBJECTGUID = "objectGUID";
        internal const string ATTRIBUTE_OBJECTSID = "objectSid";
        internal const string ATTRIBUTE_NAME = "name";
        /// <summary>
        /// msSFU30NisDomain is shared by both versions: a non-empty value makes the group part of
        /// that NIS domain, and clearing it is how Delete removes the profile.
        /// </summary>
        internal const string ATTRIBUTE_DOMAIN = "msSFU30NisDomain";

        internal const string ATTRIBUTE_30_NAME = "msSFU30Name";
        internal const string ATTRIBUTE_30_GID = "msSFU30GidNumber";

        internal const string ATTRIBUTE_40_NAME = "cn";
        internal const string ATTRIBUTE_40_GID = "gidNumber";
        #endregion

        #region Variables
        /// <summary>
        /// Supplies the credentials used for every bind, plus path conversion, DC lookup and zone
        /// resolution.
        /// </summary>
        private Cims m_cims;
        /// <summary>
        /// Null after construction from a SearchResult until something needs the full entry;
        /// InternalDirectoryEntry then binds it from m_path.
        /// </summary>
        private DirectoryEntry m_de;
        // Cached Zone object
        private Zone m_zone;
        // Id to the the object. using the DirectoryEntry path as the ID
        private String m_id;
        // Cached Group object
        private IGroup m_group;
        // The corresponding SFU Attributes mapping
        private SfuVersion m_version;
        // Flag for deleting
        private bool m_isMarkedDelete;
        // Cached NIS Domain
        private string m_nisDomain;
        // Cached Unix name
        private string m_name;
        // Cached GID number
        private long? m_gid;
        // LDAP path of the object
        private string m_path;
        #endregion

        #region Constructors
        /// <summary>
        /// Get SFU profile by SearchResult
        /// </summary>
        /// <param name="cims"></param>
        /// <param name="result"></param>
        internal GroupSfuProfile(Cims cims, SearchResult result)
        {
            // Both arguments are checked before any field is set, so a null never gets past
            // construction.
            if (result == null)
                throw new ArgumentNullException("result", "SearchResult to the SFU group object cannot be null");
            if (cims == null)
                throw new ArgumentNullException("cims", "The managing Cims object cannot be null");

            m_cims = cims;
            m_de = null;
            // The search hit carries a global catalog path; it is converted to an LDAP path so
            // that a later lazy bind goes through LDAP.
            m_path = cims.GcToLdap(result.Path);
            m_isMarkedDelete = false;

            // Cache all required attributes here
            var values = result.GetProperties(ATTRIBUTE_OBJECTGUID);

            // The ID is the objectGUID in braced form, e.g. "{…}"; if the GUID was not among the
            // loaded properties, the search path is used instead.
            if (values != null && values.Count > 0) {
                Guid guid = new Guid((byte[])values[0]);
                m_id = guid.ToString("B");
            }
            else
            {
                m_id = result.Path;
            }

            // The Group wrapper is built from the same search result, so reading Group later needs
            // no bind.
            m_group = new Group(cims, result);
            // Only the loaded properties are checked here; if neither GID attribute is present,
            // the entry is bound at once so that Version can fall back to the schema checks.
            m_version = GetSfuVersion(result);
            // The SearchResult is from GC searching and only the partial attributes are cached on it
            // Getting SfuVersion may need to query the whole DirectoryEntry
            if (m_version == SfuVersion.Unknown)
                m_de = InternalDirectoryEntry;

            // A missing NIS domain is cached as null, which later makes Validate skip all checks.
            values = result.GetProperties(ATTRIBUTE_DOMAIN);
            m_nisDomain = (values != null && values.Count > 0) ? values[0] as string : null;

            // Version is read rather than m_version so that an Unknown result still gets the
            // schema check; if it stays Unknown, name and GID stay null and GroupId reports -1.
            if (Version == SfuVersion.SFU_30)
            {
                values = result.GetProperties(ATTRIBUTE_30_NAME);
                m_name = (values != null && values.Count > 0) ? values[0] as string : null;
                // GetUIntFromProperty returns a nullable value, and a null result means no GID.
                m_gid = DirectoryServices.GetUIntFromProperty(result, ATTRIBUTE_30_GID);
            }
            else if (Version == SfuVersion.SFU_40)
            {
                values = result.GetProperties(ATTRIBUTE_40_NAME);
                m_name = (values != null && values.Count > 0) ? values[0] as string : null;
                m_gid = DirectoryServices.GetUIntFromProperty(result, ATTRIBUTE_40_GID);
            }
        }

        /// <summary>
        /// Construct the class by the DirectoryEntry
        /// Exceptions should be handled by the caller
        /// </summary>
        /// <param name="cims"></param>
        /// <param name="de"></param>
        internal GroupSfuProfile(Cims cims, DirectoryEntry de)
        {
            // m_path stays null on this path, so InternalDirectoryEntry never rebinds,
            // PreferredServer and ADsPath rely on this entry, and m_version starts at its default,
            // Unknown.
            if (de == null)
                throw new ArgumentNullException("de", "DirectoryEntry to the SFU group object cannot be null");
            if (cims == null)
                throw new ArgumentNullException("cims", "The managing Cims object cannot be null");

            m_cims = cims;
            m_de = de;
            // For entries passed in directly, the ID is the entry path rather than the GUID.
            m_id = de.Path;
            m_isMarkedDelete = false;

            // Cache NIS Domain
            m_nisDomain = (m_de.GetProperties(ATTRIBUTE_DOMAIN).Value as string);

            if (Version == SfuVersion.SFU_30)
            {
                m_name = (m_de.GetProperties(ATTRIBUTE_30_NAME).Value as string);
                m_gid = DirectoryServices.GetUIntFromProperty(m_de, ATTRIBUTE_30_GID);
            }
            else if (Version == SfuVersion.SFU_40)
            {
                m_name = (m_de.GetProperties(ATTRIBUTE_40_NAME).Value as string);
                m_gid = DirectoryServices.GetUIntFromProperty(m_de, ATTRIBUTE_40_GID);
            }
        }

        /// <summary>
        /// The DirectoryEntry of the SFU object is retrieved and given nisDomain is updated
        /// </summary>
        /// <param name="cims"></param>
        /// <param name="de"></param>
        /// <param name="nisDomain"></param>
        internal GroupSfuProfile(Cims cims, DirectoryEntry de, string nisDomain)
            : this(cims, de)
        {
            // The base constructor has already read the stored domain; the value given here
            // replaces it in the cache only. Commit then writes it because it differs from the
            // stored value, and records Create if the stored value was empty.
            if (nisDomain == null || nisDomain.Length <= 0)
                throw new ArgumentNullException("nisDomain", "The NIS domain name cannot be empty");
            m_nisDomain = nisDomain;
            m_isMarkedDelete = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The lazy bind uses the Cims credentials and then loads REQUIRED_ATTRIBUTES into the
        /// property cache, so later GetProperties reads are served from that cache. It returns null
        /// when there is neither an entry nor a path, or when the bind yields nothing. The setter
        /// swaps the entry without refreshing it.
        /// </summary>
        protected DirectoryEntry InternalDirectoryEntry
        {
            get
            {
                if (m_de == null && m_path != null)
                {
                    m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password);
                    if (m_de != null)
                    {
                        DirectoryEntryEx.RefreshCache(m_de, REQUIRED_ATTRIBUTES);
                    }
                }
                return m_de;
            }
            set
            {
                m_de = value;
            }
        }

        /// <summary>
        /// The associated NIS domain
        /// </summary>
        internal string NisDomain
        {
            get
            {
                return m_nisDomain;
            }
        }

        /// <summary>
        /// The SFU version for this object
        /// </summary>
        internal SfuVersion Version
        {
            // Detection runs only while the version is Unknown. gidNumber wins over
            // msSFU30GidNumber when both are present. Without either attribute, the object's
            // schema class decides: a posixGroup auxiliary class means 4.0, and a class that may
            // contain msSFU30GidNumber means 3.0. An undecided result is retried on the next read.
            get
            {
                if (m_version == SfuVersion.Unknown)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (de.GetProperties(ATTRIBUTE_40_GID).Count > 0)
                        m_version = SfuVersion.SFU_40;
                    else if (de.GetProperties(ATTRIBUTE_30_GID).Count > 0)
                        m_version = SfuVersion.SFU_30;
                    else if (de.SchemaEntry != null)
                    {
                        if (de.SchemaEntry.GetProperties("auxiliaryClass").Contains("posixGroup"))
                            m_version = SfuVersion.SFU_40;
                        else if (de.SchemaEntry.GetProperties("mayContain").Contains(ATTRIBUTE_30_GID))
                            m_version = SfuVersion.SFU_30;
                    }
                }
                return m_version;
            }
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Get the SFU version from a resultset or directory entry
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        internal static SfuVersion GetSfuVersion(DirectoryEntry entry)
        {
            // Same attribute-presence test as Version, but with no schema fallback and no caching.
            SfuVersion version = SfuVersion.Unknown;
            if (entry.GetProperties(ATTRIBUTE_40_GID).Count > 0)
                version = SfuVersion.SFU_40;
            else if (entry.GetProperties(ATTRIBUTE_30_GID).Count > 0)
                version = SfuVersion.SFU_30;
            return version;
        }

        /// <summary>
        /// A search result can only report properties that were loaded with it, so a result loaded
        /// without the GID attributes gives Unknown.
        /// </summary>
        internal static SfuVersion GetSfuVersion(SearchResult result)
        {
            SfuVersion version = SfuVersion.Unknown;
            if (result.GetProperties(ATTRIBUTE_40_GID).Count > 0)
                version = SfuVersion.SFU_40;
            else if (result.GetProperties(ATTRIBUTE_30_GID).Count > 0)
                version = SfuVersion.SFU_30;
            return version;
        }

        /// <summary>
        /// Returns the shared static array itself, so callers must not modify its elements.
        /// </summary>
        internal static string[] RequiredAttributes
        {
            get
            {
                return REQUIRED_ATTRIBUTES;
            }
        }

        /// <summary>
        /// Finds the group in the zone's NIS domain whose 3.0 or 4.0 GID equals gid and whose
        /// matching name attribute is present. For example, gid 500 matches msSFU30GidNumber=500
        /// with msSFU30Name present, or gidNumber=500 with cn present. It returns null when nothing
        /// matches, and FindOne takes only the first of several matches.
        /// </summary>
        internal static IGroupUnixProfile Get(IZone zone, long gid)
        {
            GroupSfuProfile sfuProfile = null;
            // The search is sent to a DC of the zone's directory domain.
            string sfuDomain = zone.Cims.GetDcOnDomain(zone.SFUDomain);
            string nisDomain = zone.NISDomain;
            ISearchFilter sfu30Filter = SearchFilter.And(
                SearchFilter.EqualityMatch(ATTRIBUTE_30_GID, gid.ToString()),
                SearchFilter.Present(ATTRIBUTE_30_NAME));
            ISearchFilter sfu40Filter = SearchFilter.And(
                SearchFilter.EqualityMatch(ATTRIBUTE_40_GID, gid.ToString()),
                SearchFilter.Present(ATTRIBUTE_40_NAME));
            using (var ds = new DirectorySearcherEx(sfuDomain, zone.Cims.UserName, zone.Cims.Password))
            {
                ds.Target = DirectorySearcherEx.TargetType.GC;
                // Only the path of the hit is needed, because the full entry is bound separately
                // below.
                ds.PropertyNamesOnly = true;
                ds.SearchScope = SearchScope.Subtree;
                ds.SearchFilter = SearchFilter.And(
                    SearchFilter.EqualityMatch("objectCategory", "group"),
                    SearchFilter.EqualityMatch("objectClass", "group"),
                    SearchFilter.EqualityMatch(ATTRIBUTE_DOMAIN, zone.NISDomain),
                    SearchFilter.Or(sfu30Filter, sfu40Filter)
                );
                SearchResult result = ds.FindOne();
                if (result != null)
                {
                    // Built through the DirectoryEntry constructor, so the ID is the LDAP path and
                    // not the GUID, and the version is detected from the bound entry.
                    sfuProfile = new GroupSfuProfile(zone.Cims, DirectoryServices.GetDirectoryEntry(zone.Cims.GcToLdap(result.Path), zone.Cims.UserName, zone.Cims.Password));
                }
            }
            return sfuProfile;
        }

        /// <summary>
        /// Search SFU relative group object by given name
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        internal static IGroupUnixProfile Get(IZone zone, string name)
        {
            // Matches the name against either msSFU30Name or cn in the zone's NIS domain, and
            // returns null when there is no hit.
            GroupSfuProfile sfuProfile = null;
            string sfuDomain = zone.Cims.GetDcOnDomain(zone.SFUDomain);
            string nisDomain = zone.NISDomain;
            ISearchFilter sfu30Filter = SearchFilter.EqualityMatch(ATTRIBUTE_30_NAME, name);
            ISearchFilter sfu40Filter = SearchFilter.EqualityMatch(ATTRIBUTE_40_NAME, name);
            using (var ds = new DirectorySearcherEx(sfuDomain, zone.Cims.UserName, zone.Cims.Password))
            {
                ds.Target = DirectorySearcherEx.TargetType.GC;
                // The required attributes are loaded with the hit so that the SearchResult
                // constructor can read GUID, version, domain, name and GID without binding.
                ds.PropertiesToLoad.AddRange(RequiredAttributes);
                ds.SearchScope = SearchScope.Subtree;
                ds.SearchFilter = SearchFilter.And(
                    SearchFilter.EqualityMatch("objectCategory", "group"),
                    SearchFilter.EqualityMatch("objectClass", "group"),
                    SearchFilter.EqualityMatch(ATTRIBUTE_DOMAIN, zone.NISDomain),
                    SearchFilter.Or(sfu30Filter, sfu40Filter)
                );
                SearchResult result = ds.FindOne();
                if (result != null)
                {
                    // Built from the search result, so the ID is the GUID and the entry is bound
                    // only when first needed.
                    sfuProfile = new GroupSfuProfile(zone.Cims, result);
                }
            }
            return sfuProfile;
        }
        #endregion

        #region IGroupUnixProfile Members
        /// <summary>
        /// Unix name of the object
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
            // The new value is stored only for 3.0 profiles; for any other version the assignment
            // is discarded and the cached name stays as it was.
            set
            {
                if (Version == SfuVersion.SFU_30)
                {
                    m_name = value;
                }
            }
        }

        /// <summary>
        /// GID of a group
        /// </summary>
        public int GID
        {
            // Narrows GroupId to int, so an unset GID reads as -1.
            get
            {
                return (int)GroupId;
            }
            // The value passes through uint before widening to long, so -1 is stored as
            // 4294967295.
            set
            {
                GroupId = (uint)value;
            }
        }

        /// <summary>
        /// -1 marks a missing GID, which InternalValidate rejects.
        /// </summary>
        public long GroupId
        {
            get
            {
                if (InternalGid.HasValue) return InternalGid.Value;
                else return -1;
            }
            set
            {
                m_gid = value;
            }
        }

        /// <summary>
        /// Null here means no GID, and InternalCommit then clears the stored GID attribute.
        /// </summary>
        internal long? InternalGid
        {
            get { return m_gid; }
            set { m_gid = value; }
        }

        /// <summary>
        /// Always reports false, and the setter ignores any value.
        /// </summary>
        public bool IsMembershipRequired
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// This property and Members both throw for every access, with a message naming the profile
        /// type.
        /// </summary>
        public GroupProfileState ProfileState
        {
            get
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} group", Type));
            }
            set
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} group", Type));
            }
        }

        /// <summary>
        /// Unix members of a group
        /// </summary>
        public string[] Members
        {
            get
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} group", Type));
            }
            set
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} group", Type));
            }
        }

        public Cims Cims
        {
            get { return m_cims; }
        }

        /// <summary>
        /// Group type
        /// </summary>
        public GroupUnixProfileType Type
        {
            get
            {
                return GroupUnixProfileType.Sfu;
            }
        }

        /// <summary>
        /// Whether the SFU profile is readable, it only depends on the reading permission
        /// </summary>
        public bool IsReadable
        {
            // Refreshes allowedAttributes (the attributes the object's classes permit). The
            // profile counts as readable only if that list holds the NIS domain attribute plus the
            // GID and name attribute of the detected version; an Unknown version gives false.
            get
            {
                bool readable = true;
                DirectoryEntry de = InternalDirectoryEntry;
                DirectoryEntryEx.RefreshCache(de, new string[] { "allowedAttributes" });
                readable = readable && de.GetProperties("allowedAttributes").Contains(ATTRIBUTE_DOMAIN);
                if (Version == SfuVersion.SFU_30)
                {
                    readable = readable && de.GetProperties("allowedAttributes").Contains(ATTRIBUTE_30_GID);
                    readable = readable && de.GetProperties("allowedAttributes").Contains(ATTRIBUTE_30_NAME);
                }
                else if (Version == SfuVersion.SFU_40)
                {
                    readable = readable && de.GetProperties("allowedAttributes").Contains(ATTRIBUTE_40_GID);
                    readable = readable && de.GetProperties("allowedAttributes").Contains(ATTRIBUTE_40_NAME);
                }
                else
                    readable = false;

                return readable;
            }
        }

        /// <summary>
        /// Whether the SFU profile is writable(writing permission) and
        /// this object is not a read-only DirectoryEntry under RODC
        /// </summary>
        public bool IsWritable
        {
            // Gives false for entries on a read-only DC. Otherwise it refreshes
            // allowedAttributesEffective (the attributes the bound account may write) and requires
            // both POSIX attributes of the detected version. The NIS domain attribute is not
            // checked here, and an Unknown version gives false.
            get
            {
                bool writable = true;
                // We need to have a DirectoryEntry here
                DirectoryEntry de = InternalDirectoryEntry;
                writable = writable && !DirectoryServices.IsDirectoryEntryOnRodc(de, m_cims.UserName, m_cims.Password);
                if (writable)
                {
                    // Check whether we have enough permission to update POSIX attributes
                    DirectoryEntryEx.RefreshCache(de, new string[] { "allowedAttributesEffective" });
                    System.DirectoryServices.PropertyValueCollection values = de.GetProperties("allowedAttributesEffective");
                    if (Version == SfuVersion.SFU_30)
                    {
                        writable = writable && values.Contains(ATTRIBUTE_30_GID);
                        writable = writable && values.Contains(ATTRIBUTE_30_NAME);
                    }
                    else if (Version == SfuVersion.SFU_40)
                    {
                        writable = writable && values.Contains(ATTRIBUTE_40_GID);
                        writable = writable && values.Contains(ATTRIBUTE_40_NAME);
                    }
                    else
                        writable = false;
                }
                return writable;
            }
        }

        /// <summary>
        ///  ID of Object. 
        ///  The GUID if the object was found by searching, otherwise the DirectoryEntry path
        /// </summary>
        public String ID
        {
            get
            {
                return m_id;
            }
        }

        /// <summary>
        /// DirectoryEntry.Path if it is valid
        /// </summary>
        public string ADsPath
        {
            // Returns the stored path without binding while no entry is cached; otherwise it
            // returns the entry's path, or null if no entry can be had.
            get
            {
                // Will call LDAP if DirectoryEntry is not cached
                if (m_de == null && m_path != null)
                {
                    return m_path;
                }
                else
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    return (de == null ? null : de.Path);
                }
            }
        }

        /// <summary>
        /// SFU object is always enabled
        /// </summary>
        public bool UnixEnabled
        {
            get
            {
                return true;
            }
            set
            {
                // No nothing
            }
        }

        /// <summary>
        /// Zone of the object
        /// </summary>
        public IZone Zone
        {
            // Resolved once from the AD domain in ADsPath's distinguished name and the cached NIS
            // domain. The result is kept for the life of this object, and Refresh does not clear
            // it.
            get
            {
                if (m_zone == null)
                {
                    // Need to know the real zone the object belongs to
                    string adDomain = DirectoryServices.GetDomainNameFromDN(ADsPath);
                    m_zone = m_cims.GetSfuZone(adDomain, NisDomain);
                }
                return m_zone;
            }
        }

        /// <summary>
        /// Related Group object
        /// </summary>
        public IGroup Group
        {
            // Returns the corresponding group object
            get
            {
                // Built from the bound entry only when no Group was cached; Commit resets it after
                // a rename so the next read reflects the new name.
                if (m_group == null)
                {
                    m_group = new Group(m_cims, InternalDirectoryEntry);
                }
                return m_group;
            }
        }

        /// <summary>
        /// SFU Group object is never orphan
        /// </summary>
        public bool IsOrphan
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// SFU objects are never foreign
        /// </summary>
        public bool IsForeign
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always returns true
        /// </summary>
        public bool IsSFU
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// PreferredDC
        /// </summary>
        public string PreferredServer
        {
            // Takes the server from the bound entry's path, otherwise from the stored path; it
            // never binds, and returns null when neither path is set.
            get
            {
                string server = null;
                if(m_de != null && !String.IsNullOrEmpty(m_de.Path))
                {
                    server = DirectoryServices.GetServer(m_de.Path);
                }
                else if(!String.IsNullOrEmpty(m_path))
                {
                    server = DirectoryServices.GetServer(m_path);
                }
                return server;
            }
        }

        /// <summary>
        /// Mark the object deleted
        /// </summary>
        public void Delete()
        {
            // Nothing is sent to the directory here; Commit acts on the flag, and Refresh clears
            // it.
            m_isMarkedDelete = true;
        }

        /// <summary>
        /// Refresh the POSIX attributes 
        /// </summary>
        public void Refresh()
        {
            // Clears a pending delete, binds if needed, reloads the required attributes and
            // re-reads domain, name and GID. The detected version is not re-evaluated because it
            // is already cached.
            m_isMarkedDelete = false;
            DirectoryEntryEx.RefreshCache(InternalDirectoryEntry, RequiredAttributes);
            m_nisDomain = (m_de.GetProperties(ATTRIBUTE_DOMAIN).Value as string);
            if (Version == SfuVersion.SFU_30)
            {
                m_name = (m_de.GetProperties(ATTRIBUTE_30_NAME).Value as string);
                m_gid = DirectoryServices.GetUIntFromProperty(m_de, ATTRIBUTE_30_GID);
            }
            else if (Version == SfuVersion.SFU_40)
            {
                m_name = (m_de.GetProperties(ATTRIBUTE_40_NAME).Value as string);
                m_gid = DirectoryServices.GetUIntFromProperty(m_de, ATTRIBUTE_40_GID);
            }
        }

        /// <summary>
        /// Validate the change
        /// </summary>
        public void Validate()
        {
            // Ignore validation if the object is marked deleted or has no NIS domain
            if (!m_isMarkedDelete && !String.IsNullOrEmpty(NisDomain))
            {
                // Checks run only for live profiles that have a NIS domain; a profile with an
                // empty domain passes unchecked.
                InternalValidate();
            }
        }

        /// <summary>
        /// Validate the change
        /// </summary>
        protected virtual void InternalValidate()
        {
            // 1. check whether unix name is valid
            if (!Validation.IsValidUnixUserName(Name))
                throw new ApplicationException(String.Format("Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.", Name, Zone));
            // 2. check whether GID is valid
            if (GroupId < 0)
                throw new ApplicationException(String.Format("GID is not defined in zone '{0}'", Zone));
            // 3. check whether unixName is not duplicated in the same zone
            IGroupUnixProfile sfuProfile = null;
            // only check SFU group
            sfuProfile = Zone.GetGroupUnixProfileByName(Name);
            // Finding this same object by name is allowed: the GUIDs of the two entries are
            // compared, so only another group holding the name raises the error.
            if (sfuProfile != null
                && sfuProfile.GetDirectoryEntry().Guid != InternalDirectoryEntry.Guid)
            {
                throw new ApplicationException(String.Format("Duplicated unix name '{0}' in zone '{1}'", m_name, Zone.Name));
            }
            // 4. If the zone is sfu 4_0, make sure cn is equal to name attribute
            //    Or cn will not be come groupId in the future
            if (Version == SfuVersion.SFU_40)
            {
                // The cn is read from the entry and compared case-insensitively, so "Dev" against
                // "dev" needs no rename and gets no further checks.
                string currentCn = InternalDirectoryEntry.GetProperties(ATTRIBUTE_40_NAME).Value as string;
                if (String.Compare(currentCn, m_name, true) != 0)
                {
                    // The old cn is not the same as the name
                    // check here wether the group is allowed to rename
                    if (DirectoryServices.IsBuiltInGroup(InternalDirectoryEntry))
                    {
                        // This is a crtical group which has to have a same group
                        throw new ApplicationException(String.Format("Unable to add the system built-in group '{0}' to this SFU zone because the name is not allowed.", InternalDirectoryEntry.GetProperties(ATTRIBUTE_NAME).Value));
                    }
                    // Check wehter we can use the new cn
                    string cn = DirectoryServices.GetCNFromName(m_name);
                    // A sibling in the same parent container with the target cn would make the
                    // rename in Commit fail, so this is reported before any write.
                    if (DirectoryServices.GetDirectoryEntry(InternalDirectoryEntry.Parent, cn) != null)
                    {
                        // Duplicate group object name
                        throw new Util.AlreadyExistsException(string.Format(Properties.Resources.SfuZoneDuplicatedProfileName, m_name));
                    }
                }
            }
        }

        /// <summary>
        /// Commit the change
        /// </summary>
        public void Commit()
        {
            // Stays null until the operation kind is known, so a failure audit is written only
            // once the operation is classified; every exception is rethrown after that audit.
            DcAuditTrail.OpType? opType = null;
            try
            {
                DirectoryEntry de = InternalDirectoryEntry;
                if (m_isMarkedDelete)
                {
                    // The cache is refreshed so that Count reflects the stored NIS domain; the
                    // profile is removed by clearing that attribute, and the group object itself
                    // remains.
                    DirectoryEntryEx.RefreshCache(de, RequiredAttributes);
                    if (de.GetProperties(ATTRIBUTE_DOMAIN).Count > 0)
                    {
                        de.GetProperties(ATTRIBUTE_DOMAIN).Clear();
                    }
                    opType = DcAuditTrail.OpType.Delete;
                    DirectoryEntryEx.CommitChanges(de);
                    new DcAuditTrail.ZoneGroupOperation().Success(DcAuditTrail.OpType.Delete, Zone.FullName, Name);
                }
                else
                {
                    // Persists all c-m POSIX settings to AD
                    IZone zone = Zone;

                    // The stored domain decides the audit kind: empty means the group is newly
                    // added to a zone (Create), otherwise Update.
                    string oldDomain = (de.GetProperties(ATTRIBUTE_DOMAIN).Value as string);
                    opType = (string.IsNullOrEmpty(oldDomain) ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update);

                    if (!String.Equals(m_nisDomain, oldDomain))
                    {
                        de.GetProperties(ATTRIBUTE_DOMAIN).Value = m_nisDomain;
                    }

                    // Update SFU attributes
                    this.InternalCommit(de);

                    // m_de is the same entry as de here, because InternalDirectoryEntry cached it
                    // above.
                    DirectoryEntryEx.CommitChanges(m_de);
                    new DcAuditTrail.ZoneGroupOperation().Success(opType.Value, Zone.FullName, Name);

                    // For 4.0, InternalCommit never writes cn, so this still reads the object's
                    // current cn after the commit. A case-insensitive difference from the Unix
                    // name therefore means the object must be renamed to match.
                    string oldName = Version == SfuVersion.SFU_30 ? de.GetProperties(ATTRIBUTE_30_NAME).Value as string :
                                    Version == SfuVersion.SFU_40 ? de.GetProperties(ATTRIBUTE_40_NAME).Value as string : null;

                    if (String.Compare(oldName, m_name, true) != 0
                        && Version == SfuVersion.SFU_40)
                    {
                        // Name has changed
                        // For SFU 4.0, cn must be same as the unix name(SFU 3.0 only has unix name attribute)
                        string cn = DirectoryServices.GetCNFromName(m_name);
                        try
                        {
                            // Renaming is a separate directory operation from CommitChanges, so it
                            // runs after the attribute writes have been saved.
                            de.Rename(cn);
                            m_group = null;
                        }
                        catch (COMException e)
                        {
                            // The object already exists (0x80071392)
                            if (e.ErrorCode == unchecked((int)0x80071392))
                                throw new Util.AlreadyExistsException(
                                    string.Format(Properties.Resources.SfuZoneDuplicatedProfileName, m_name), e);
                            // Other COM errors keep their original type.
                            throw;
                        }
                    }
                    // If the object has been updated, update the next free gid
                    // If the zone is currently _writable, the GID is the same as the next GID
                    // then increase the next GID
                    if (zone.IsWritable && zone.NextGID == GroupId)
                    {
                        // Example: NextGID 1005 and this GroupId 1005 gives NextGID 1006, saved at
                        // once; a GID taken out of order leaves NextGID unchanged.
                        zone.NextGID = GroupId + 1;
                        zone.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                if (opType != null)
                    new DcAuditTrail.ZoneGroupOperation().Failure(opType.Value, Zone.FullName, Name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Stages only the values that differ from the stored ones. 3.0 name changes are set
        /// directly, while 4.0 names are handled by the rename in Commit. A GID that changed to a
        /// value is written, and one that changed to null is cleared; for example, stored 1000 with
        /// a cached null clears the attribute.
        /// </summary>
        protected virtual void InternalCommit(DirectoryEntry de)
        {
            string oldName = Version == SfuVersion.SFU_30 ? de.GetProperties(ATTRIBUTE_30_NAME).Value as string :
                             Version == SfuVersion.SFU_40 ? de.GetProperties(ATTRIBUTE_40_NAME).Value as string : null;

            // Both sides are narrowed to int? so that the comparisons below work on the same type.
            int? newGID = (int?)InternalGid;
            int? oldGID = (int?)DirectoryServices.GetUIntFromProperty(de, Version == SfuVersion.SFU_30 ? ATTRIBUTE_30_GID : ATTRIBUTE_40_GID);

            if (Version == SfuVersion.SFU_30)
            {
                if (!String.Equals(oldName, m_name))
                {
                    de.GetProperties(ATTRIBUTE_30_NAME).Value = m_name;
                }
                if (newGID != oldGID && newGID.HasValue)
                {
                    de.GetProperties(ATTRIBUTE_30_GID).Value = newGID.Value;
                }
                else if (newGID != oldGID && !newGID.HasValue)
                {
                    de.GetProperties(ATTRIBUTE_30_GID).Clear();
                }
            }
            else if (Version == SfuVersion.SFU_40)
            {
                if (newGID != oldGID && newGID.HasValue)
                {
                    de.GetProperties(ATTRIBUTE_40_GID).Value = newGID.Value;
                }
                else if (newGID != oldGID && !newGID.HasValue)
                {
                    de.GetProperties(ATTRIBUTE_40_GID).Clear();
                }
            }
        }

        /// <summary>
        /// Returns the corresponding Directory Entry
        /// </summary>
        /// <returns></returns>
        public System.DirectoryServices.DirectoryEntry GetDirectoryEntry()
        {
            // Binds lazily; InternalValidate uses this on another profile to compare GUIDs.
            return (InternalDirectoryEntry);
        }

        /// <summary>
        /// Without a cached Group, it merges RequiredAttributes with the caller's extra names (no
        /// duplicates), binds or refreshes the entry with that list and builds the Group from it.
        /// With a cached Group, it passes the names to that Group instead. The cast holds because
        /// this class only ever stores Group instances there.
        /// </summary>
        internal void BindGroup(string[] propertiesToLoad)
        {
            if (m_group == null)
            {
                List<string> attrs = new List<string>(RequiredAttributes);
                if (propertiesToLoad != null)
                {
                    foreach (string s in propertiesToLoad)
                    {
                        if (!attrs.Contains(s))
                            attrs.Add(s);
                    }
                }

                if (m_de == null)
                {
                    if (m_path != null)
                    {
                        m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password, attrs.ToArray());
                    }
                }
                else {
                    DirectoryEntryEx.RefreshCache(m_de, attrs.ToArray());
                }
                if (m_de != null)
                {
                    m_group = new Group(m_cims, m_de);
                }
            }
            else
            {
                ((Group)m_group).BindDirectoryEntry(propertiesToLoad);
            }
        }

        public IGroupInfo GetImportPendingGroup()
        {
            IGroupInfo pendingGroup = null;
            // The group's objectSid is turned into its string SID form, which the search below
            // uses to link the pending record to this group.
            string groupSid = DirectoryServices.GetStringSid(this.GetDirectoryEntry().GetProperties(ATTRIBUTE_OBJECTSID).Value as byte[]);
            // Searches directly under the zone's groups container, not its subtree, for a record
            // whose displayName is the fixed marker and whose keywords value is "parentLink:"
            // followed by that SID.
            DirectorySearcherEx ds = new DirectorySearcherEx(Zone.GetGroupsContainer());
            ds.SearchScope = SearchScope.OneLevel;
            ds.SearchFilter =
                SearchFilter.And(
                    SearchFilter.EqualityMatch("displayName", "$CimsPendingGroupVersion4"),
                    SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "parentLink", groupSid))
                );
            SearchResult result = ds.FindOne();

            if (result != null)
            {
                // An existing record is loaded from the search result; otherwise
                // GroupInfo.Retrieve builds one from this profile.
                pendingGroup = GroupInfo.Retrieve(Zone.Cims, (Zone)Zone, result);
            }
            else // can not find a existing cached pending group, create one
            {
                // now ignore proxy create
                pendingGroup = GroupInfo.Retrieve((Zone)Zone, this);
            }
            return pendingGroup;
        }
        #endregion

        /// <summary>
        /// Unknown is zero, so m_version starts as Unknown until detection succeeds.
        /// </summary>
        internal enum SfuVersion
        {
            Unknown = 0,
            SFU_30 = 1,
            SFU_40 = 2,
        }
    }
}
