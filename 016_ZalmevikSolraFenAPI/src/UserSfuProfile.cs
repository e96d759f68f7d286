using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Security.Principal;

using Microsoft.Win32;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using static Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache;


namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// User unix profile for SFU user.
    /// This class is to define all the properties of SFU unix profile and
    /// ways to manipulate on these properties.
    /// </summary>
    [
	ProgId("Zalmevik.SolraFen.UserSfuProfile"),
	ClassInterface(ClassInterfaceType.None),
	ComVisible(true)
    ]
    public class UserSfuProfile: IUserUnixProfile
    {
        #region Private data members

        Cims                        m_cims;
        DirectoryEntry              m_de;
        IZone                       m_zone;
        string                      m_id;
        IUser                       m_user;
        SfuVersion                  m_version;
        bool                        m_isMarkedDelete;

        string                      m_nisDomain;
        string                      m_name;
        long?                       m_uid;
        string                      m_shell;
        string                      m_homeDirectory;
        long?                       m_primaryGroupID;
        string                      m_path;

        #endregion

        #region Retrieve Data

        /// <summary>
        /// Attributes that must retrieve from SFU User object
        /// </summary>
        #region Attributes
        internal const string ATTRIBUTE_DOMAIN = "msSFU30NisDomain";
        internal const string ATTRIBUTE_OBJECTGUID = "objectGUID";

        /// <summary>
        /// Attributes for SFU 3.0
        /// </summary>
        internal const string ATTRIBUTE_30_UID = "msSFU30UidNumber";
        internal const string ATTRIBUTE_30_NAME = "msSFU30Name";
        internal const string ATTRIBUTE_30_SHELL = "msSFU30LoginShell";
        internal const string ATTRIBUTE_30_HOMEDIR = "msSFU30HomeDirectory";
        internal const string ATTRIBUTE_30_GID = "msSFU30GidNumber";
        internal const string ATTRIBUTE_30_GECOS = "msSFU30Gecos";

        /// <summary>
        /// Attributes for SFU 4.0
        /// </summary>
        internal const string ATTRIBUTE_40_UID = "uidNumber";
        internal const string ATTRIBUTE_40_NAME = "uid";
        internal const string ATTRIBUTE_40_SHELL = "loginShell";
        internal const string ATTRIBUTE_40_HOMEDIR = "unixHomeDirectory";
        internal const string ATTRIBUTE_40_GID = "gidNumber";
        internal const string ATTRIBUTE_40_GECOS = "gecos";

        /// <summary>
        /// All attributes to load from AD
        /// </summary>
        internal static readonly string[] REQUIRED_ATTRIBUTES =
            new string[] {ATTRIBUTE_DOMAIN,
                          ATTRIBUTE_OBJECTGUID,
                          ATTRIBUTE_30_UID,
                          ATTRIBUTE_30_NAME,
                          ATTRIBUTE_30_SHELL,
                          ATTRIBUTE_30_HOMEDIR,
                          ATTRIBUTE_30_GID,
                          ATTRIBUTE_30_GECOS,
                          ATTRIBUTE_40_UID,
                          ATTRIBUTE_40_NAME,
                          ATTRIBUTE_40_SHELL,
                          ATTRIBUTE_40_HOMEDIR,
                          ATTRIBUTE_40_GID,
                          ATTRIBUTE_40_GECOS,
                          "objectGUID",
                          "objectSid",
                          "objectClass",
                          "distinguishedName",
                          "sAMAccountName",
                          "userPrincipalName",
                          "displayName",
                          "description",
                          "userAccountControl"};

        /// <summary>
        /// Different version of SFU supported by Zalmevik SolraFen
        /// </summary>
        internal enum SfuVersion
        {
            Unknown = 0,
            SFU_30  = 1,
            SFU_40  = 2
        };

        /// <summary>
        /// All attributes to load from AD
        /// </summary>
        internal static string[] RequiredAttributes
        {
            get { return REQUIRED_ATTRIBUTES; }
        }
        #endregion


        /// <summary>
        /// Construct the UserSfuProfile object from SearchResult
        /// </summary>
        /// <param name="cims">managing Cims object</param>
        /// <param name="result">Search result that corresponding to an SFU user object</param>
        internal UserSfuProfile(Cims cims, SearchResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result", "SearchResult to the SFU user object cannot be null");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "The managing Cims object cannot be null");
            }

            m_cims = cims;
            m_de = null;
            // Search results may come from the global catalog, so the path is converted to LDAP
            // form so writes go to a domain controller.
            m_path = cims.GcToLdap(result.Path);

            m_isMarkedDelete = false;

            // The braced GUID is the preferred ID, and the raw path is used only when objectGUID
            // was not returned.
            ResultPropertyValueCollection col = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_OBJECTGUID);
            if( col != null && col.Count > 0 )
            {
                Guid gid = new Guid((byte[])col[0]);
                m_id = gid.ToString("B");
            }
            else
            {
                m_id = result.Path;
            }

            // bounds with User
            m_user = new User(cims, result);

            // Version is detected from the search result first; the entry is bound only when the
            // result cannot settle it.
            m_version = GetSfuVersion(result);
            if( m_version == SfuVersion.Unknown )
            {
                m_de = this.InternalDirectoryEntry;
            }

            col = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_DOMAIN);
            m_nisDomain = (col != null && col.Count > 0) ? col[0] as string: null;

            // Version is read through the property so an Unknown result retries against the bound
            // entry before the fields are filled.
            if (this.Version == SfuVersion.SFU_30)
            {
                col = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_30_NAME);
                m_name = (col != null && col.Count > 0)? col[0] as string: null;
                col = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_30_SHELL);
                m_shell = (col != null && col.Count > 0)? col[0] as string: null;
                col = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_30_HOMEDIR);
                m_homeDirectory = (col != null && col.Count > 0)? col[0] as string: null;
                m_uid = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetUIntFromProperty(result, ATTRIBUTE_30_UID);
                m_primaryGroupID = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetUIntFromProperty(result, ATTRIBUTE_30_GID);
            }
            else if (this.Version == SfuVersion.SFU_40)
            {
                col = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_40_NAME);
                m_name = (col != null && col.Count > 0) ? col[0] as string : null;
                col = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_40_SHELL);
                m_shell = (col != null && col.Count > 0) ? col[0] as string : null;
                col = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_40_HOMEDIR);
                m_homeDirectory = (col != null && col.Count > 0) ? col[0] as string : null;
                m_uid = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetUIntFromProperty(result, ATTRIBUTE_40_UID);
                m_primaryGroupID = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetUIntFromProperty(result, ATTRIBUTE_40_GID);
            }
            else
            {
                m_name = null;
                m_shell = null;
                m_homeDirectory = null;
                m_uid = null;
                m_primaryGroupID = null;
            }
        }

        /// <summary>
        /// Construct the UserSfuProfile object from DirectoryEntry
        /// </summary>
        /// <param name="cims">managing Cims object</param>
        /// <param name="de">DirectoryEntry corresponding to an SFU user object</param>
        internal UserSfuProfile(Cims cims, DirectoryEntry de)
        {
            if (de == null)
            {
                throw new ArgumentNullException("de", "DirectoryEntry to the SFU user object cannot be null");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "The managing Cims object cannot be null");
            }

            m_cims = cims;

            // Init DE
            m_de = de;
            // Profiles built from an entry use its path as ID, unlike the other constructors,
            // which prefer the GUID.
            m_id = de.Path;

            // initialize
            m_isMarkedDelete = false;
            m_nisDomain = DirectoryEntryEx.GetProperties(m_de, ATTRIBUTE_DOMAIN).Value as string;

            if (this.Version == SfuVersion.SFU_30)
            {
                m_name = DirectoryEntryEx.GetProperties(m_de, ATTRIBUTE_30_NAME).Value as string;
                m_uid = DirectoryServices.GetUIntFromProperty(m_de, ATTRIBUTE_30_UID);
                m_shell = DirectoryEntryEx.GetProperties(m_de, ATTRIBUTE_30_SHELL).Value as string;
                m_homeDirectory = DirectoryEntryEx.GetProperties(m_de, ATTRIBUTE_30_HOMEDIR).Value as string;
                m_primaryGroupID = DirectoryServices.GetUIntFromProperty(m_de, ATTRIBUTE_30_GID);
            }
            else if (this.Version == SfuVersion.SFU_40)
            {
                m_name = DirectoryEntryEx.GetProperties(m_de, ATTRIBUTE_40_NAME).Value as string;
                m_uid = DirectoryServices.GetUIntFromProperty(m_de, ATTRIBUTE_40_UID);
                m_shell = DirectoryEntryEx.GetProperties(m_de, ATTRIBUTE_40_SHELL).Value as string;
                m_homeDirectory = DirectoryEntryEx.GetProperties(m_de, ATTRIBUTE_40_HOMEDIR).Value as string;
                m_primaryGroupID = DirectoryServices.GetUIntFromProperty(m_de, ATTRIBUTE_40_GID);
            }
            else
            {
                m_name = null;
                m_uid = null;
                m_shell = null;
                m_homeDirectory = null;
                m_primaryGroupID = null;
            }
        }

        /// <summary>
        /// Construct the UserSfuProfile object from cache
        /// </summary>
        /// <param name="cims">managing Cims object</param>
        /// <param name="userCache">User cache</param>
        internal UserSfuProfile(
            Cims cims,
            DALRIVIK50.EffectiveCache.User userCache)
        {
            if (userCache == null)
            {
                throw new ArgumentNullException("userCache", "user cache object cannot be null");
            }

            if (cims == null)
            {
                throw new ArgumentNullException("cims", "The managing Cims object cannot be null");
            }

            m_cims = cims;

            // Init DE
            m_de = null;

            m_path = cims.GcToLdap(userCache.Dn);
            m_isMarkedDelete = false;

            // The cache may lack a GUID, in which case the LDAP path serves as ID.
            if (userCache.Id.HasValue)
            {
                m_id = userCache.Id.Value.ToString("B");
            }
            else
            {
                m_id = m_path;
            }

            // bounds with User
            m_user = new User(cims, userCache);

            //initialize from user cache
            m_version = userCache.SfuVersion;

            m_nisDomain = userCache.NisDomain;
            m_name = userCache.Name;
            m_uid = userCache.Uid;
            m_shell = userCache.Shell;
            m_homeDirectory = userCache.HomeDirectory;
            m_primaryGroupID = userCache.Gid;
        }

        /// <summary>
        /// Construct the UserSfuProfile object from DirectoryEntry
        /// It is used for creating SFU user object
        /// </summary>
        /// <param name="cims">managing Cims object</param>
        /// <param name="de">DirectoryEntry corresponding to an SFU user object</param>
        /// <param name="nisDomain">NIS domain name for SFU user object</param>
        internal UserSfuProfile(Cims cims, DirectoryEntry de, string nisDomain) : this(cims, de)
        {
            // An empty string is rejected as well as null, since a blank NIS domain would skip
            // validation.
            if( nisDomain == null || nisDomain.Length <= 0 )
            {
                throw new ArgumentNullException("nisDomain", "The NIS domain name cannot be empty");
            }

            m_nisDomain = nisDomain;
            m_isMarkedDelete = false;
        }

        /// <summary>
        /// Construct the UserSfuProfile object from DirectoryEntry
        /// It is used for creating SFU user object
        /// </summary>
        /// <param name="cims">managing Cims object</param>
        /// <param name="de">DirectoryEntry corresponding to an SFU user object</param>
        /// <param name="nisDomain">NIS domain name for SFU user object</param>
        internal UserSfuProfile(Cims cims, DirectoryEntry de, string nisDomain, IZone zone) : this(cims, de, nisDomain)
        {
            m_zone = zone;
        }

        /// <summary>
        /// Retrieve a SFU user
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        internal static UserSfuProfile Get(IZone zone, long uid)
        {
            UserSfuProfile sfu = null;

            // Lookup by UID searches one domain controller of the zone's SFU domain.
            string dn = zone.Cims.GetDcOnDomain(zone.SFUDomain);

            // The UID match is paired with a name presence test, so entries holding a UID but no
            // Unix name are not returned.
            ISearchFilter filterSFU30 = SearchFilter.And(
                                        SearchFilter.EqualityMatch(ATTRIBUTE_30_UID, uid.ToString()),
                                        SearchFilter.Present(ATTRIBUTE_30_NAME));
            ISearchFilter filterSFU40 = SearchFilter.And(
                SearchFilter.EqualityMatch(ATTRIBUTE_40_UID, uid.ToString()),
                SearchFilter.Present(ATTRIBUTE_40_NAME));

            using(DirectorySearcherEx searcher =
                        new DirectorySearcherEx(dn, zone.Cims.UserName, zone.Cims.Password))
            {
                //We are searching for the AD user using Attribute(s)..Hence set target type as AD user
                searcher.Target = Zalmevik.SolraFen.Util.AD.DirectorySearcherEx.TargetType.DC;
                // Retrieve the property(s) to see that a Unix object is enabled.
                searcher.PropertyNamesOnly = true;
                searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                searcher.SearchFilter = SearchFilter.And(
                                            SearchFilter.EqualityMatch("objectCategory", "user"),
                                            SearchFilter.EqualityMatch("objectClass", "user"),
                                            SearchFilter.EqualityMatch(ATTRIBUTE_DOMAIN, zone.NISDomain),
                                            SearchFilter.Or(filterSFU30, filterSFU40));

                // FindOne returns the first match only; with duplicate UIDs or names which one is
                // returned is not defined here.
                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    sfu = new UserSfuProfile(zone.Cims, result.GetDirectoryEntry());
                }
            }

            return sfu;
        }

        /// <summary>
        /// Retrieve the SFU user
        /// </summary>
        /// <param name="zone">Managing zone</param>
        /// <param name="name">Unix name for SFU user object</param>
        internal static UserSfuProfile Get(IZone zone, string name)
        {
            UserSfuProfile sfu = null;

            Domain zoneDomain = zone.Cims.Session.GetDomain(zone.SFUDomain);

            ISearchFilter filterSFU30 = SearchFilter.EqualityMatch(ATTRIBUTE_30_NAME, name);
            ISearchFilter filterSFU40 = SearchFilter.EqualityMatch(ATTRIBUTE_40_NAME, name);

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.Cims.Session, zoneDomain))
            {
                // The properties to load for the current "candidate" user entry
                searcher.PropertiesToLoad.AddRange(RequiredAttributes);
                searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                searcher.SearchFilter = SearchFilter.And(
                                            SearchFilter.EqualityMatch("objectCategory", "user"),
                                            SearchFilter.EqualityMatch("objectClass", "user"),
                                            SearchFilter.EqualityMatch(ATTRIBUTE_DOMAIN, zone.NISDomain),
                                            SearchFilter.Or(filterSFU30, filterSFU40));

                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    sfu = new UserSfuProfile(zone.Cims, result);
                }
            }

            return sfu;
        }

        #endregion

        #region SFU Properties

        /// <summary>
        /// Get the unix name for the unix user object
        /// Could be empty
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Get UID for the SFU user object
        /// Could be empty
        /// </summary>
        public int UID
        {
            // UserId is -1 when no UID is set, so this cast also gives -1; values above
            // int.MaxValue wrap negative.
            get { return (int)this.UserId; }
            // A negative int is cast to uint, so -1 is stored as 4294967295 rather than cleared.
            set { this.UserId = (uint)value;  }
        }

        /// <summary>
        /// Get SFU UID
        /// </summary>
        internal long? InternalUid
        {
            get { return m_uid; }
            set { m_uid = value; }
        }

        /// <summary>
        /// Get UID for the SFU user object
        /// </summary>
        public long UserId
        {
            get
            {
                if (!this.InternalUid.HasValue)
                {
                    // -1 stands for a missing UID; validation rejects it.
                    return -1;
                }

                return this.InternalUid.Value;
            }

            set
            {
                this.InternalUid = value;
            }
        }

        /// <summary>
        /// Get user shell for this SFU user object
        /// Could be empty
        /// </summary>
        public string Shell
        {
            get { return m_shell; }
            set { m_shell = value; }
        }

        /// <summary>
        /// Get home directory for the SFU user object
        /// Could be empty
        /// </summary>
        public string HomeDirectory
        {
            get { return m_homeDirectory; }
            set { m_homeDirectory = value; }
        }

        /// <summary>
        /// Get GID for the SFU user object
        /// </summary>
        public int GID
        {
            // Same -1 and wrap behaviour as UID.
            get { return (int)this.PrimaryGroup; }
            set { this.PrimaryGroup = (uint)value; }
        }

        /// <summary>
        /// Get SFU GID
        /// </summary>
        internal long? InternalGid
        {
            get { return m_primaryGroupID; }
            set { m_primaryGroupID = value; }
        }

        /// <summary>
        /// Get the primary group for the SFU user object
        /// -1 indicates in trouble
        /// </summary>
        public long PrimaryGroup
        {
            get
            { 
                if( !this.InternalGid.HasValue )
                {
                    return -1;
                }

                return this.InternalGid.Value;
            }

            set { 
                    this.InternalGid = value;
                }
        }

        /// <summary>
        /// Get the primary group for the unix user object
        /// </summary>
        public virtual IGroupUnixProfile GetPrimaryGroup()
        {
            return this.Zone.GetGroupUnixProfileByGid(this.PrimaryGroup);
        }

        /// <summary>
        /// Get the current profile state of the SFU user object
        /// </summary>
        public UserProfileState ProfileState
        {
            get
            {
                // SFU profiles have no profile state, so both accessors always throw.
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} user", this.Type));
            }

            set
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} user", this.Type));
            }
        }

        /// <summary>
        /// The type of the SFU Unix user object
        /// </summary>
        public UserUnixProfileType Type
        {
            get { return UserUnixProfileType.Sfu; }
        }

        /// <summary>
        /// Attributes required by Zalmevik SolraFen for reading a SFU user is readable in AD
        /// </summary>
        public bool IsReadable
        {
            get {
                bool isReadable = true;

                DirectoryEntry de = this.InternalDirectoryEntry;
                // allowedAttributes is a constructed attribute and is only present after an
                // explicit refresh.
                DirectoryEntryEx.RefreshCache(de, new string[] { "allowedAttributes" });

                isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_DOMAIN);

                if (this.Version == SfuVersion.SFU_30)
                {
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_30_GID);
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_30_HOMEDIR);
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_30_NAME);
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_30_SHELL);
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_30_UID);
                }
                else if (this.Version == SfuVersion.SFU_40)
                {
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_40_GID);
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_40_HOMEDIR);
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_40_NAME);
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_40_SHELL);
                    isReadable = isReadable && DirectoryEntryEx.GetProperties(de, "allowedAttributes").Contains(ATTRIBUTE_40_UID);
                }
                else
                {
                    // An unknown version reports not readable, since no attribute set applies.
                    isReadable = false;
                }

                return isReadable;
            }
        }

        /// <summary>
        /// Attributes required by Zalmevik SolraFen for writing a SFU user is writable in AD
        /// </summary>
        public bool IsWritable
        {
            get
            {
                bool isWritable = true;

                DirectoryEntry de = this.InternalDirectoryEntry;

                // No write access if on RODC.
                isWritable = isWritable && !DirectoryServices.IsDirectoryEntryOnRodc(de, m_cims.UserName, m_cims.Password);

                if (isWritable)
                {
                    // Assume we have write access if this is not on RODC
                    // Effective share the same permission as standard unix object
                    DirectoryEntryEx.RefreshCache(de, new string[] { "allowedAttributesEffective" });
                    PropertyValueCollection props = DirectoryEntryEx.GetProperties(de, "allowedAttributesEffective");

                    if (this.Version == SfuVersion.SFU_30)
                    {
                        isWritable = isWritable && props.Contains(ATTRIBUTE_30_GID);
                        isWritable = isWritable && props.Contains(ATTRIBUTE_30_HOMEDIR);
                        isWritable = isWritable && props.Contains(ATTRIBUTE_30_NAME);
                        isWritable = isWritable && props.Contains(ATTRIBUTE_30_SHELL);
                        isWritable = isWritable && props.Contains(ATTRIBUTE_30_UID);
                    }
                    else if (this.Version == SfuVersion.SFU_40)
                    {
                        isWritable = isWritable && props.Contains(ATTRIBUTE_40_GID);
                        isWritable = isWritable && props.Contains(ATTRIBUTE_40_HOMEDIR);
                        isWritable = isWritable && props.Contains(ATTRIBUTE_40_NAME);
                        isWritable = isWritable && props.Contains(ATTRIBUTE_40_SHELL);
                        isWritable = isWritable && props.Contains(ATTRIBUTE_40_UID);
                    }
                    else
                    {
                        isWritable = false;
                    }
                }

                return isWritable;
            }
        }

        /// <summary>
        /// Unique ID of the unix user object
        /// </summary>
        public string ID
        {
            get
            {
                return m_id;
            }
        }

        /// <summary>
        /// The managing Cims object
        /// </summary>
        public Cims Cims
        {
            get { return m_cims; }
        }

        /// <summary>
        /// The ADs path of the unix user object
        /// </summary>
        public string ADsPath
        {
            get {
                // A profile not yet bound answers from the stored path without binding to the
                // directory.
                if (m_de == null && m_path != null)
                {
                    return m_path;
                }
                else
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    return de != null ? de.Path : null;
                }
            }
        }

        /// <summary>
        /// Check if the unix user object is unix enabled
        /// </summary>
        public bool UnixEnabled
        {
            get { return true;  }
            set { }
        }

        /// <summary>
        /// Get the zone that the unix user object belongs to
        /// </summary>
        public IZone Zone
        {
            get {
                // The zone is derived once from the domain in the path and the NIS domain, then
                // cached.
                if (m_zone == null)
                {
                    string domainDns = DirectoryServices.GetDomainNameFromDN(this.ADsPath);
                    m_zone = m_cims.GetSfuZone(domainDns, this.NisDomain);
                }
                return m_zone;
            }
        }

        /// <summary>
        /// Get the user who is represented by SFU user object
        /// </summary>
        public IUser User
        {
            get
            {
                if (m_user == null)
                {
                    m_user = new User(m_cims, this.InternalDirectoryEntry);
                }
                return m_user;
            }
        }

        /// <summary>
        /// Returns true if unix user object is an orphan
        /// </summary>
        public bool IsOrphan
        {
            get { return false; }
        }

        /// <summary>
        /// Returns true if unix user has a primary group in different zone or domain
        /// </summary>
        public bool IsForeign
        {
            get { return false; }
        }

        /// <summary>
        /// Returns true if unix user object is a SFU object
        /// </summary>
        public bool IsSFU
        {
            get { return true; }
        }

        /// <summary>
        /// The server that the SFU user object is bound to
        /// </summary>
        public string PreferredServer
        {
            get
            {
                string server = null;

                if (m_de != null && !string.IsNullOrEmpty(m_de.Path))
                {
                    server = DirectoryServices.GetServer(m_de.Path);
                }
                else if (!string.IsNullOrEmpty(m_path))
                {
                    server = DirectoryServices.GetServer(m_path);
                }

                return server;
            }
        }

        #endregion

        #region Manipulate SFU user object


      
        /// <summary>
        /// Delete SFU user object from AD
        /// </summary>
        public void Delete()
        {
            // Mark that we are deleting, Commit will take care of the rest.
            m_isMarkedDelete = true;
        }

        /// <summary>
        /// Refresh the copy of local SFU user object with AD objects
        /// </summary>
        public void Refresh()
        {
            // Refresh also cancels a pending delete.
            m_isMarkedDelete = false;

            DirectoryEntry de = this.InternalDirectoryEntry;

            // Reloads every required attribute so values changed elsewhere replace local edits.
            DirectoryEntryEx.RefreshCache(de, RequiredAttributes);

            m_nisDomain = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_DOMAIN).Value as string;

            if (this.Version == SfuVersion.SFU_30)
            {
                m_name = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_NAME).Value as string;
                m_uid = DirectoryServices.GetUIntFromProperty(de, ATTRIBUTE_30_UID);
                m_shell = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_SHELL).Value as string;
                m_homeDirectory = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_HOMEDIR).Value as string;
                m_primaryGroupID = DirectoryServices.GetUIntFromProperty(de, ATTRIBUTE_30_GID);
            }
            else if (this.Version == SfuVersion.SFU_40)
            {
                m_name = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_NAME).Value as string;
                m_uid = DirectoryServices.GetUIntFromProperty(de, ATTRIBUTE_40_UID);
                m_shell = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_SHELL).Value as string;
                m_homeDirectory = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_HOMEDIR).Value as string;
                m_primaryGroupID = DirectoryServices.GetUIntFromProperty(de, ATTRIBUTE_40_GID);
            }
            else
            {
                m_name = null;
                m_uid = null;
                m_shell = null;
                m_homeDirectory = null;
                m_primaryGroupID = null;
            }
        }

        /// <summary>
        /// Validate the modification before the changes being committed to Active Directory.
        /// </summary>
        public void Validate()
        {
            // A profile marked for deletion skips validation, since its values are about to be
            // removed.
            if (!m_isMarkedDelete)
            {
                InternalValidate();
            }
        }

        protected virtual void InternalValidate()
        {
            // Check the unix properties
            if (!String.IsNullOrEmpty(this.NisDomain))
            {
                if (!Zalmevik.SolraFen.Util.Validation.IsValidUnixUserName(this.Name))
                {
                    throw new ApplicationException(
                        string.Format("Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.", this.Name, this.Zone));
                }

                // -1 from UserId means no UID was loaded or set, so any negative value is
                // rejected.
                if (this.UserId < 0)
                {
                    throw new ApplicationException(string.Format("UID is not defined in zone '{0}'", this.Zone));
                }

                if (this.PrimaryGroup < 0)
                {
                    throw new ApplicationException(string.Format("Primary group is not specified in zone '{0}'", this.Zone));
                }

                // The detailed checks only pick the message; every path inside this block throws.
                if (!Zalmevik.SolraFen.Util.Validation.IsValidUnixPath(this.Shell))
                {
                    if (string.IsNullOrEmpty(this.Shell))
                    {
                        throw new ApplicationException(string.Format("Shell is empty in zone '{0}'", this.Zone));
                    }
                    else if (!this.Shell.StartsWith("/"))
                    {
                        throw new ApplicationException(string.Format("Invalid shell in zone '{0}'.  Shell must start with /", this.Zone));
                    }
                    else if (this.Shell.Contains(" "))
                    {
                        throw new ApplicationException(string.Format("Invalid shell in zone '{0}'.  Shell cannot contain space", this.Zone));
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Invalid shell in zone '{0}': {1}", this.Zone, this.Shell));
                    }
                }

                if (!Zalmevik.SolraFen.Util.Validation.IsValidUnixPath(this.HomeDirectory))
                {
                    if (string.IsNullOrEmpty(this.HomeDirectory))
                    {
                        throw new ApplicationException(string.Format("Home directory is empty in zone '{0}'", this.Zone));
                    }
                    else if (!this.HomeDirectory.StartsWith("/"))
                    {
                        throw new ApplicationException(string.Format("Invalid home directory in zone '{0}'.  Home directory must start with a /", this.Zone));
                    }
                    else if (this.HomeDirectory.Contains(" "))
                    {
                        throw new ApplicationException(string.Format("Invalid home directory in zone '{0}'.  Home directory cannot contain space", this.Zone));
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Invalid home directory in zone '{0}': {1}", this.Zone, this.HomeDirectory));
                    }
                }
            }

            // If the zone requries maintaining the AD groups, check if the user is part of the primary user group they are assigned to
            if (this.Zone.MustMaintainADGroupMembership)
            {
                IGroupUnixProfile group = this.GetPrimaryGroup();
                if (group != null && group.Group != null && this.User != null)
                {
                    DirectoryEntry groupEntry = group.Group.GetDirectoryEntry();
                    DirectoryEntry userEntry = this.User.GetDirectoryEntry();

                    Zalmevik.SolraFen.Util.Validation.ValidateGroupMembership(groupEntry, userEntry);
                }
            }

            IUserUnixProfile another = null;
            // Finding the same name is allowed only when it is this same directory object,
            // compared by GUID.
            another = this.Zone.GetUserUnixProfileByName(this.Name);
            if (another != null)
            {
                // The profile we just found should NOT be this copy
                if (another.GetDirectoryEntry().Guid != this.InternalDirectoryEntry.Guid)
                {
                    throw new ApplicationException(string.Format("Duplicated unix name '{0}' in zone '{1}'", this.Name, this.Zone.Name));
                }
            }
        }

        /// <summary>
        /// Commit local changes to Active Directory
        /// </summary>
        public void Commit()
        {
            // opType stays null until the operation type is known, so a failure before that point
            // is rethrown without a failure audit entry.
            Nullable<DcAuditTrail.OpType> opType = null;

            try
            {
                DirectoryEntry de = this.InternalDirectoryEntry;

                if (m_isMarkedDelete)
                {
                    // Deletion clears only the NIS domain attribute; the UID, name, shell and home
                    // values are left on the user object.
                    DirectoryEntryEx.RefreshCache(de, RequiredAttributes);

                    if (DirectoryEntryEx.GetProperties(de, ATTRIBUTE_DOMAIN).Count > 0)
                    {
                        DirectoryEntryEx.GetProperties(de, ATTRIBUTE_DOMAIN).Clear();
                    }

                    opType = DcAuditTrail.OpType.Delete;

                    DirectoryEntryEx.CommitChanges(de);

                    // Audit the SFU unix profile deletion

                    new DcAuditTrail.ZoneUserOperation().Success(
                        DcAuditTrail.OpType.Delete, this.Zone.FullName, this.Name);
                }
                else
                {
                    IZone zone = this.Zone;

                    if( zone.MustMaintainADGroupMembership )
                    {
                        // SFU-AD Group Membership Syncing...
                        IGroupUnixProfile group = GetPrimaryGroup();
                        if (group != null && group.Group != null && this.User != null)
                        {
                            DirectoryEntry groupEntry = group.Group.GetDirectoryEntry();
                            DirectoryEntry userEntry = this.User.GetDirectoryEntry();
                            Zalmevik.SolraFen.Util.Trace.Information("Adding user '{0}' as member of group '{1}'",
                                userEntry == null ? "null" : userEntry.Path,
                                groupEntry == null ? "null" : groupEntry.Path);
                            try
                            {
                                // Group membership is added before the profile attributes are
                                // committed, so a membership failure never blocks the profile
                                // write.
                                Zalmevik.SolraFen.Util.AD.DirectoryServices.AddMember(groupEntry, userEntry, m_cims.GetConnection());
                            }
                            catch (ApplicationException e)
                            {
                                // A failure here is not fatal since the user is not ANDed with BUILTIN group
                                Zalmevik.SolraFen.Util.Trace.Warning("Failed to add user to group", e);
                            }
                        }
                    }

                    // Should we mark this object as being managed by Zalmevik
                    string nisDomain = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_DOMAIN).Value as string;
                    // A missing NIS domain on the stored entry means the profile is being created,
                    // and its presence means it is being modified; this must be read before the
                    // domain is written below.
                    opType = string.IsNullOrEmpty(nisDomain) ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update;

                    if( !String.Equals(m_nisDomain, nisDomain))
                    {
                        DirectoryEntryEx.GetProperties(de, ATTRIBUTE_DOMAIN).Value = m_nisDomain;
                    }

                    this.InternalCommit(de);

                    DirectoryEntryEx.CommitChanges(de);

                    // Audit unix profile change
                    new DcAuditTrail.ZoneUserOperation().Success(
                        opType.Value, this.Zone.FullName, this.Name);

                    // Only update next UID if the zone is not Read-Only. This is to avoid migrated version
                    // of Zalmevik SolraFen update the next UID in zone's seealso attribute.

                    if (zone.IsWritable)
                    {
                        // Update next UID

                        if (this.InternalUid.HasValue && zone.NextUID == this.UserId)
                        {
                            // Refresh the copy of zone
                            zone = null;
                            // The zone is reloaded before the update so the increment and commit
                            // apply to a fresh copy of the zone.
                            zone = this.Zone;

                            zone.NextUID = this.UserId + 1;
                            zone.Commit();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (opType != null)
                {
                    new DcAuditTrail.ZoneUserOperation().Failure(
                        opType.Value, this.Zone.FullName, this.Name, e.Message);
                }

                // The exception is rethrown after the failure audit, so callers still see the
                // original error.
                throw;
            }
        }

        /// <summary>
        /// Sub class overrides this method to customize the attributes and values to be committed
        /// to Active Directory
        /// </summary>
        /// <param name="de">the DirectoryEntry for commit</param>
        protected virtual void InternalCommit(DirectoryEntry de)
        {
            // Stored IDs are written as int, so a value above int.MaxValue wraps negative here;
            // for example 4294967295 becomes -1. The stored values below are cast the same way so
            // the comparison stays consistent.
            int? uid = this.InternalUid.HasValue ? (int?)(int)this.InternalUid.Value : null;
            int? gid = this.InternalGid.HasValue ? (int?)(int)this.InternalGid.Value : null;

            // Reads the current directory values so an attribute is only written or cleared when
            // it differs, which keeps unchanged attributes out of the commit.
            long? storedValue = DirectoryServices.GetUIntFromProperty(de, this.Version == SfuVersion.SFU_30 ? ATTRIBUTE_30_UID : ATTRIBUTE_40_UID);
            int? storedUid = storedValue.HasValue ? (int?)(int)storedValue.Value : null;
            storedValue = DirectoryServices.GetUIntFromProperty(de, this.Version == SfuVersion.SFU_30 ? ATTRIBUTE_30_GID : ATTRIBUTE_40_GID);
            int? storedGid = storedValue.HasValue ? (int?)(int)storedValue.Value : null;

            if (this.Version == SfuVersion.SFU_30)
            {
                // A null local UID clears the attribute, and a set UID overwrites it; when both
                // sides are equal nothing is touched.
                if (uid != storedUid && uid.HasValue)
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_UID).Value = uid.Value;
                }
                else if (uid != storedUid && !uid.HasValue)
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_UID).Clear();
                }

                if (gid != storedGid && gid.HasValue)
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_GID).Value = gid.Value;
                }
                else if (gid != storedGid && !gid.HasValue)
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_GID).Clear();
                }

                // An empty or null name clears the directory attribute instead of writing an empty
                // string.
                if (string.IsNullOrEmpty(this.m_name))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_NAME).Clear();
                }
                else if (!String.Equals(m_name, DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_NAME).Value as string))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_NAME).Value = m_name;
                }

                if (string.IsNullOrEmpty(this.m_shell))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_SHELL).Clear();
                }
                else if (!String.Equals(m_shell, DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_SHELL).Value as string))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_SHELL).Value = this.m_shell;
                }

                if (string.IsNullOrEmpty(this.m_homeDirectory))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_HOMEDIR).Clear();
                }
                else if (!String.Equals(m_homeDirectory, DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_HOMEDIR).Value as string))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_30_HOMEDIR).Value = this.m_homeDirectory;
                }
            }
            else if (this.Version == SfuVersion.SFU_40)
            {
                // Same rules as the SFU 3.0 branch, applied to the RFC-style attribute names used
                // by SFU 4.0.
                if (uid != storedUid && uid.HasValue)
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_UID).Value = uid.Value;
                }
                else if (uid != storedUid && !uid.HasValue)
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_UID).Clear();
                }

                if (gid != storedGid && gid.HasValue)
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_GID).Value = gid.Value;
                }
                else if (gid != storedGid && !gid.HasValue)
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_GID).Clear();
                }

                if (string.IsNullOrEmpty(this.m_name))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_NAME).Clear();
                }
                else if (!String.Equals(m_name, DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_NAME).Value as string))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_NAME).Value = this.m_name;
                }

                if (string.IsNullOrEmpty(this.m_shell))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_SHELL).Clear();
                }
                else if (!String.Equals(m_shell, DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_SHELL).Value as string))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_SHELL).Value = this.m_shell;
                }

                if (string.IsNullOrEmpty(this.m_homeDirectory))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_HOMEDIR).Clear();
                }
                else if (!String.Equals(m_homeDirectory, DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_HOMEDIR).Value as string))
                {
                    DirectoryEntryEx.GetProperties(de, ATTRIBUTE_40_HOMEDIR).Value = this.m_homeDirectory;
                }
            }
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return this.InternalDirectoryEntry;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Bind DirectoryEntry to User
        /// </summary>
        /// <param name="propertiesToLoad"></param>
        internal void BindUser(string[] propertiesToLoad)
        {
            if (m_user == null)
            {
                // The requested properties are merged into the required set without duplicates, so
                // the entry always keeps the SFU attributes besides whatever the caller asked for.
                List<string> propertyNameList = new List<string>(RequiredAttributes);
                if (propertiesToLoad != null)
                {
                    foreach (string property in propertiesToLoad)
                    {
                        if (!propertyNameList.Contains(property))
                        {
                            propertyNameList.Add(property);
                        }
                    }
                }
                // With no entry and no path there is nothing to bind, so m_user stays null in that
                // case.
                if(m_de == null)
                {
                    if( m_path != null )
                    {
                        m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password,
                            propertyNameList.ToArray());
                        if (m_de == null)
                        {
                            throw new ApplicationException("Failed to get DirectoryEntry of user profile: " + m_path);
                        }
                    }
                }
                else
                {
                    // Need to refresh the SFU DE to include the properties
                    DirectoryEntryEx.RefreshCache(m_de, propertyNameList.ToArray());
                }
                if(m_de != null)
                {
                    m_user = new User(m_cims, m_de);
                }
            }
            else
            {
                ((User)m_user).BindDirectoryEntry(propertiesToLoad);
            }
        }

        /// <summary>
        /// Internal DirectoryEntry that is used within the class. 
        /// If current SFU User object is constructed from DirectoryEntry, use it directly.
        /// If current SFU User object is constructed from SearchResult,
        /// grab the DirectoryEntry by using SearchResult.GetDirectoryEntry at the 
        /// first time call on this function
        /// </summary>
        protected DirectoryEntry InternalDirectoryEntry
        {
            get
            {
                // Only profiles built from a path (SearchResult or cache) bind lazily; a profile
                // built from a DirectoryEntry already has m_de set.
                if (m_de == null && this.m_path != null)
                {
                    // Get DirectoryEntry by DN with current credential...
                    m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password);

                    // To cache SFU unix profile attributes
                    if (m_de != null)
                    {
                        // Loads every profile attribute in one round trip so later property reads
                        // come from the cache.
                        DirectoryEntryEx.RefreshCache(m_de, REQUIRED_ATTRIBUTES);
                    }
                    else
                    {
                        // Failing to bind throws instead of returning null, so callers that reach
                        // this point always get an entry.
                        throw new ApplicationException("Failed to get DirectoryEntry of user profile: " + m_path);
                    }
                }

                return m_de;
            }
            set { m_de = value; }
        }

        /// <summary>
        /// NIS domain of the current SFU object
        /// </summary>
        internal string NisDomain
        {
            get { return this.m_nisDomain; }
        }

        /// <summary>
        /// Determine the unix user profile attributes SFU version
        /// </summary>
        internal SfuVersion Version
        {
            get
            {
                // Some time the version is unknown if we don't have enough rights. In such
                // case, always try to retrieve the version again

                if (this.m_version == SfuVersion.Unknown)
                {
                    m_version = GetSfuVersion(this.InternalDirectoryEntry);
                }

                return m_version;
            }
        }

        internal static SfuVersion GetSfuVersion(DirectoryEntry entry)
        {
            SfuVersion version = SfuVersion.Unknown;

            // The 4.0 UID is checked first, so an entry carrying both UID attributes is treated as
            // SFU 4.0.
            if (DirectoryEntryEx.GetProperties(entry, ATTRIBUTE_40_UID).Count > 0)
            {
                version = SfuVersion.SFU_40;
            }
            else if (DirectoryEntryEx.GetProperties(entry, ATTRIBUTE_30_UID).Count > 0)
            {
                version = SfuVersion.SFU_30;
            }
            else
            {
                // when user doesn't have rights to view all properties.
                // we have to examine objectclass
                if (entry.SchemaEntry != null)
                {
                    //Check the 'auxiliaryClass' property in schema entry
                    // if it is support SFU 4.0
                    if (DirectoryEntryEx.GetProperties(entry.SchemaEntry, "auxiliaryClass").Contains("posixAccount"))
                    {
                        version = SfuVersion.SFU_40;
                    }
                    else
                    {
                        if (DirectoryEntryEx.GetProperties(entry.SchemaEntry, "mayContain").Contains(ATTRIBUTE_30_UID))
                        {
                            version = SfuVersion.SFU_30;
                        }
                    }
                }
            }

            // Unknown is returned when neither the values nor the schema show SFU support; callers
            // then leave every Unix field null.
            return version;
        }


        /// <summary>
        /// A SearchResult has no schema entry, so only the loaded values are checked here; an
        /// Unknown result makes the SearchResult constructor bind a DirectoryEntry, so the Version
        /// property can retry with the schema check.
        /// </summary>
        internal static SfuVersion GetSfuVersion(SearchResult result)
        {
            SfuVersion version = SfuVersion.Unknown;

            if (DirectoryEntryEx.GetProperties(result, ATTRIBUTE_40_UID).Count > 0)
            {
                version = SfuVersion.SFU_40;
            }
            else if (DirectoryEntryEx.GetProperties(result, ATTRIBUTE_30_UID).Count > 0)
            {
                version = SfuVersion.SFU_30;
            }

            return version;
        }
        #endregion
    }
}
