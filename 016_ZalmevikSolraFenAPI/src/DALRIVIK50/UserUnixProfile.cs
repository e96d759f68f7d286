/*
 * Models one user's Unix profile in a hierarchical zone or in a computer-specific zone. The
 * profile is stored as a serviceConnectionPoint object one level under the users container of that
 * zone or computer. Its displayName marker picks the layout: under the RFC marker, name, uid, gid,
 * shell, home and gecos live in separate posix attributes; under the standard marker they are
 * packed as "key:value" entries in keywords. Constructors load the fields, setters mark the
 * profile dirty, Validate checks it, and Commit creates, updates or removes the object. Effective
 * values fill unset fields by walking parent zones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;
using DirectoryEntryEx = Zalmevik.SolraFen.Util.AD.DirectoryEntryEx;
using DirectorySearcherEx = Zalmevik.SolraFen.Util.AD.DirectorySearcherEx;
using SearchFilter = Zalmevik.SolraFen.Util.AD.SearchFilter;
using ISearchFilter = Zalmevik.SolraFen.Util.AD.ISearchFilter;
using Validation = Zalmevik.SolraFen.Util.Validation;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// ClassInterfaceType.None means COM clients reach this class only through the interfaces it
    /// implements, not through a generated class interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class UserUnixProfile : IHierarchicalUser, IUserUnixProfile
    {
        #region Constants

        /// <summary>
        /// The marker written to displayName for profiles that keep their data in keywords.
        /// GetSearchFilter and IsUserUnixProfile match it exactly, and GetNssProperty compares it
        /// case-insensitively to choose how to read the fields.
        /// </summary>
        internal const string CURRENT_STD_VERSION_STRING = "$CimsUserVersion4";
        /// <summary>
        /// The marker for profiles that keep their data in native posix attributes (uid, uidNumber,
        /// gidNumber and the rest). Commit writes it when the schema is DALRIVIK_RFC_2307_3.
        /// </summary>
        internal const string CURRENT_RFC_VERSION_STRING = "$CimsUserVersion5";

        internal const int CURRENT_STD_VERSION = 4;
        internal const int CURRENT_RFC_VERSION = 5;

        // class and attribute names
        internal const string ADOBJECT_SCHEMA_CLASS = "serviceConnectionPoint";
        /// <summary>
        /// Added to objectClass on creation when the schema is RFC and the forest of the users
        /// container does not support static RFC 2307 zones, so the posix attributes can be set on
        /// the serviceConnectionPoint.
        /// </summary>
        internal const string ADOBJECT_SCHMEA_CLASS_AUXILIARY = "posixAccount";
        /// <summary>
        /// Read by IsReadable after a cache refresh; the current credentials can read a profile
        /// only when this list names every attribute the schema needs.
        /// </summary>
        const string ADOBJECT_ATTRIBUTE_ALLOWED_READ = "allowedAttributes";
        /// <summary>
        /// Read by IsWritable for an existing profile, to check that every attribute that Commit
        /// may touch is writable with the current credentials.
        /// </summary>
        const string ADOBJECT_ATTRIBUTE_ALLOWED_WRITE = "allowedAttributesEffective";
        /// <summary>
        /// Read on the users container by IsWritable for a profile not yet created, to check that a
        /// serviceConnectionPoint child may be created there.
        /// </summary>
        const string ADOBJECT_ATTRIBUTE_ALLOWED_CREATE = "allowedChildClassesEffective";
        /// <summary>
        /// displayName holds one of the two version markers, not a readable name.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
        internal const string ADOBJECT_ATTRIBUTE_OBJECT_NAME = "Name";
        /// <summary>
        /// managedBy holds the distinguished name of the linked AD user; GetSearchFilter(IUser,
        /// ...) matches on it and GetUser falls back to it when the keywords link finds nothing.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_USER_OBJECT = "managedBy";
        /// <summary>
        /// keywords is multi-valued and is read and written through CimsData; each value is a
        /// "key:value" pair such as "login:jdoe" or "parentLink:&lt;identifier&gt;".
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_DATA = "keywords";

        internal const string ADOBJECT_ATTRIBUTE_OBJECTGUID = "objectGUID";
        /// <summary>
        /// Key inside keywords that links the profile to its AD user. The primary and secondary
        /// search filters put a SID after it, and new profiles store the user's SID from
        /// GetDirectoryObjectIdentifier.
        /// </summary>
        internal const string ATTRIBUTE_USER_OBJECT = "parentLink";
        /// <summary>
        /// Used to derive the owning zone and computer: the DN two levels up from the profile is
        /// the object that owns the users container.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_DN = "distinguishedName";
        
        // user profile properties
        internal const string ADOBJECT_ATTRIBUTE_USER_NAME = "uid";
        internal const string ADOBJECT_ATTRIBUTE_USER_UID = "uidNumber";
        internal const string ADOBJECT_ATTRIBUTE_USER_GID = "gidNumber";
        internal const string ADOBJECT_ATTRIBUTE_USER_SHELL = "loginShell";
        internal const string ADOBJECT_ATTRIBUTE_USER_GECOS = "gecos";
        internal const string ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY = "unixHomeDirectory";
        
        // $CimsUser properties
        internal const string ATTRIBUTE_LOGIN = "login";
        internal const string ATTRIBUTE_UID = "uid";
        internal const string ATTRIBUTE_SHELL = "shell";
        internal const string ATTRIBUTE_HOME = "home";
        internal const string ATTRIBUTE_GID = "gid";
        internal const string ATTRIBUTE_GECOS = "gecos";
        /// <summary>
        /// The presence of this key marks a secondary profile: constructors set m_is2nd from it and
        /// the primary search filter excludes any keywords value starting with it.
        /// </summary>
        internal const string ATTRIBUTE_ALT_GUID = "altGuid"; //secondary user's guid
        /// <summary>
        /// Written together with altGuid by Commit when GetAvailableUnixUserCn returns an index
        /// above zero.
        /// </summary>
        internal const string ATTRIBUTE_ALT_IDX = "altIndex"; //secondary user's index

        // auto private group
        internal const long GID_AUTO_PRIVATE = unchecked((long)0x80000000);
        internal const long GID_NOT_DEFINED = 0xffffffff;
        #endregion

        #region Delegate
        /// <summary>
        /// Signature of the small clear action that each Is...Defined setter hands to
        /// SetIsPropertyDefined.
        /// </summary>
        private delegate void PropertyClear();
        #endregion

        #region Member variables
        /// <summary>
        /// Every search and bind in this class loads these attributes, so later reads of the schema
        /// marker, data, GUID or DN come from the property cache without another round trip.
        /// </summary>
        internal static readonly string[] REQUIRED_ATTRIBUTES = new string[] {
                ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
	            ADOBJECT_ATTRIBUTE_USER_NAME,
                ADOBJECT_ATTRIBUTE_USER_UID,
                ADOBJECT_ATTRIBUTE_USER_GID,
                ADOBJECT_ATTRIBUTE_USER_SHELL,
                ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY,
                ADOBJECT_ATTRIBUTE_USER_GECOS,
                ADOBJECT_ATTRIBUTE_USER_OBJECT,
                ADOBJECT_ATTRIBUTE_DATA,
                ADOBJECT_ATTRIBUTE_OBJECTGUID,
                ADOBJECT_ATTRIBUTE_DN,
            };

        /// <summary>
        /// Session object that supplies credentials, connections and DC lookup for every directory
        /// call made here.
        /// </summary>
        Cims m_cims;
        /// <summary>
        /// Bound profile object. It is null for a profile not yet created, and null until first use
        /// when the profile was built from a search result or cache entry that only supplied
        /// m_path.
        /// </summary>
        DirectoryEntry m_de;
        /// <summary>
        /// Set by constructors or lazily by the Zone property; computer-bound profiles take the
        /// computer's zone.
        /// </summary>
        IHierarchicalZone m_zone;
        /// <summary>
        /// The computer whose users container holds this profile. It is resolved lazily by
        /// InternalComputer unless a computer constructor set it.
        /// </summary>
        IHierarchicalZoneComputer m_computer;
        /// <summary>
        /// The linked AD user. It may start null and is resolved by the User property, GetUser or
        /// BindUser.
        /// </summary>
        IUser m_user;
        /// <summary>
        /// Set by every setter and by SetIsPropertyDefined. It is cleared by Refresh and by a
        /// successful commit. Validate checks name, shell and home only while it is set, and Commit
        /// writes field changes only while it is set.
        /// </summary>
        bool m_isScpDirty;
        /// <summary>
        /// Set by Delete and cleared by Refresh; Commit removes the object when it is set.
        /// </summary>
        bool m_isMarkedDelete;
        /// <summary>
        /// Once true, InternalComputer does not search for the computer again, even if the earlier
        /// search found none.
        /// </summary>
        bool m_isComputerBound;

        //base data
        string m_id;
        /// <summary>
        /// The own values below hold only what this profile stores itself; null means not defined
        /// here, so the value may be inherited through the effective fields.
        /// </summary>
        string m_name;
        long? m_uid;
        string m_shell;
        string m_homeDirectory;
        long? m_gid;
        /// <summary>
        /// Null when no gid is stored, true when the stored gid is GID_AUTO_PRIVATE, false when a
        /// real gid is stored or PrimaryGroup was set.
        /// </summary>
        bool? m_autoprivate;
        string m_gecos;
        /// <summary>
        /// Taken from the "foreign" keywords entry, or recomputed on creation from whether the user
        /// and profile servers are in different forests.
        /// </summary>
        bool m_isForeign;

        //extra data
        bool m_isMitUser;
        /// <summary>
        /// Null until known; set from the altGuid key when loaded, from the CN index on creation,
        /// or lazily by IsSecondary.
        /// </summary>
        bool? m_is2nd;
        //AD
        string m_userDn;
        /// <summary>
        /// LDAP path kept until InternalDirectoryEntry binds the object; after a successful bind it
        /// is set to null, so a non-null m_path with a null m_de means "not bound yet".
        /// </summary>
        string m_path;
        /// <summary>
        /// Holds the parentLink value read from keywords, or the user's SID for a new profile;
        /// InternalDirectoryEntry clears it once the entry is bound, after which readers take it
        /// from the entry.
        /// </summary>
        string m_parentLink; //GUID

        /// <summary>
        /// Cached result of IsOrphan.
        /// </summary>
        bool? m_isOrphan;

        //auto inherit
        string m_effectiveName;
        long? m_effectiveUid;
        long? m_effectiveGid;
        bool? m_effectiveAutoprivate;
        string m_effectiveHome;
        string m_effectiveShell;
        string m_effectiveGecos;
        /// <summary>
        /// The zone that supplied each effective value during RetrieveEffective; they stay null
        /// when the value is this profile's own, came from InheritFromProfile, or was never found.
        /// </summary>
        IHierarchicalZone m_effNameZone;
        IHierarchicalZone m_effUidZone;
        IHierarchicalZone m_effGidZone;
        IHierarchicalZone m_effGecosZone;
        IHierarchicalZone m_effHomeZone;
        IHierarchicalZone m_effShellZone;

        /// <summary>
        /// Stored by ResolveEffectiveRoles and read by GetEffectiveUserRoleAssignments, where the
        /// computer takes precedence over the zone.
        /// </summary>
        IHierarchicalZone m_effectiveRightZone;
        IHierarchicalZoneComputer m_effectiveRightComputer;
        /// <summary>
        /// Cursor of the parent-zone walk: FindEffectiveValue computes the first zone once, then
        /// moves m_lookupZone up one parent per step, so repeated calls continue instead of
        /// restarting.
        /// </summary>
        bool m_hasGotFirstLookupZone;
        IHierarchicalZone m_lookupZone;
        #endregion


        #region Constructor/Destructor
        // Create from search result
        internal UserUnixProfile(Cims cims, Zone zone, IUser user, SearchResult scp)
        {
            // The zone may be null in this constructor; the 5.x zone assertion runs only when one
            // is given.
            if (zone != null)
            {
                zone.AssertNGZone("Create 5.x User Unix Profile instance.");
            }

            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_user = user;

            // Only the path is kept; the object is bound lazily by InternalDirectoryEntry the
            // first time it is needed.
            m_path = cims.GcToLdap(scp.Path);
            m_isScpDirty = false;
            m_isMarkedDelete = false;

            // CimsData wraps the keywords values so that entries can be read by key, e.g.
            // cimsData["foreign"].
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(scp, ADOBJECT_ATTRIBUTE_DATA));

            ResultPropertyValueCollection ids = DirectoryEntryEx.GetProperties(scp, ADOBJECT_ATTRIBUTE_OBJECTGUID);
            {
                // objectGUID comes back as a byte array; formatting with "B" gives the braced
                // form, e.g. "{00112233-4455-6677-8899-aabbccddeeff}", which is what ID returns.
                if (ids != null && ids.Count > 0)
                {
                    Guid g = new Guid((byte[])ids[0]);
                    m_id = g.ToString("B");
                }
            }

            // A missing or non-boolean "foreign" entry yields false; GetBoolFromString logs the
            // unparsable case.
            m_isForeign = GetBoolFromString(cimsData["foreign"].Value as string, false);
            // Fills the own fields from the native attributes or from keywords, depending on
            // displayName; throws InvalidOperationException when displayName has neither marker.
            GetNssProperty(scp,
                ref m_name,
                ref m_uid,
                ref m_gid,
                ref m_autoprivate,
                ref m_homeDirectory,
                ref m_shell,
                ref m_gecos);

            m_parentLink = cimsData[ATTRIBUTE_USER_OBJECT].Value as string;

            // Case-insensitive comparison of the parent link with a fixed SID string decides
            // whether Type reports MIT.
            m_isMitUser = String.Equals(m_parentLink, "S-1-5-21-11-11-11-11", StringComparison.InvariantCultureIgnoreCase);
            // A secondary profile is recognised by the presence of the altGuid key, not by its
            // value.
            m_is2nd = cimsData.Contains(ATTRIBUTE_ALT_GUID);

            // Effective values must start from the own values before any parent lookup, because
            // RetrieveEffective fills only those still null.
            InitializeEffective();
        }

        // Create from search result on computer
        internal UserUnixProfile(Cims cims, HierarchicalZoneComputer computer, IUser user, SearchResult scp)
        {
            // Same steps as the zone search-result constructor, except that there is no zone
            // assertion and the zone comes from the computer.
            m_cims = cims;
            m_de = null;
            m_computer = computer;
            m_zone = computer.Zone;
            m_user = user;

            m_path = cims.GcToLdap(scp.Path);
            m_isScpDirty = false;
            m_isMarkedDelete = false;
            // Marks the computer as known, so InternalComputer returns m_computer without
            // searching.
            m_isComputerBound = true;

            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(scp, ADOBJECT_ATTRIBUTE_DATA));

            ResultPropertyValueCollection ids = DirectoryEntryEx.GetProperties(scp, ADOBJECT_ATTRIBUTE_OBJECTGUID);
            {
                if (ids != null && ids.Count > 0)
                {
                    Guid g = new Guid((byte[])ids[0]);
                    m_id = g.ToString("B");
                }
            }

            m_isForeign = GetBoolFromString(cimsData["foreign"].Value as string, false);
            GetNssProperty(scp,
                ref m_name,
                ref m_uid,
                ref m_gid,
                ref m_autoprivate,
                ref m_homeDirectory,
                ref m_shell,
                ref m_gecos);

            m_parentLink = cimsData[ATTRIBUTE_USER_OBJECT].Value as string;

            m_isMitUser = String.Equals(m_parentLink, "S-1-5-21-11-11-11-11", StringComparison.InvariantCultureIgnoreCase);
            m_is2nd = cimsData.Contains(ATTRIBUTE_ALT_GUID);

            InitializeEffective();
        }

        // Create from effective cache object
        internal UserUnixProfile(Cims cims, Zone zone, IUser user, EffectiveCache.UserProfile profileCache)
        {
            // Builds the profile from an EffectiveCache entry instead of the directory, so no bind
            // happens here; fields come from the cache's typed values and keywords.
            if (zone != null)
            {
                zone.AssertNGZone("Create 5.x User Unix Profile instance.");
            }

            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_user = user;

            // The cached DN goes through GcToLdap like a search path and is bound lazily later.
            m_path = cims.GcToLdap(profileCache.Dn);
            m_isScpDirty = false;
            m_isMarkedDelete = false;

            CimsData cimsData = new CimsData(profileCache.Keywords);

            // The cache may lack the GUID, in which case ID falls back to the bound entry or
            // UserDn.
            if (profileCache.Id.HasValue)
            {
                Guid g = profileCache.Id.Value;
                m_id = g.ToString("B");
            }

            m_isForeign = GetBoolFromString(cimsData["foreign"].Value as string, false);
            // The cache overload of GetNssProperty reads DisplayName and the typed cache fields
            // instead of directory properties.
            GetNssProperty(profileCache,
                ref m_name,
                ref m_uid,
                ref m_gid,
                ref m_autoprivate,
                ref m_homeDirectory,
                ref m_shell,
                ref m_gecos);

            m_parentLink = cimsData[ATTRIBUTE_USER_OBJECT].Value as string;

            m_isMitUser = String.Equals(m_parentLink, "S-1-5-21-11-11-11-11", StringComparison.InvariantCultureIgnoreCase);
            m_is2nd = cimsData.Contains(ATTRIBUTE_ALT_GUID);

            InitializeEffective();
        }

        // Create from AD path
        internal UserUnixProfile(Cims cims, Zone zone, string path)
            : this(cims, zone, null, DirectoryServices.GetDirectoryEntry(
                                        path,
                                        cims.UserName,
                                        cims.Password,
                                        REQUIRED_ATTRIBUTES))
        {
        }

        // Create from AD path on computer
        internal UserUnixProfile(Cims cims, HierarchicalZoneComputer computer, string path)
            : this(cims, computer, null, DirectoryServices.GetDirectoryEntry(
                                        path,
                                        cims.UserName,
                                        cims.Password,
                                        REQUIRED_ATTRIBUTES))
        {
        }

        // Create from DirectoryEntry
        internal UserUnixProfile(Cims cims, Zone zone, IUser user, DirectoryEntry scp)
        {
            // Unlike the search-result constructors, this one calls the assertion on zone
            // directly, so the zone must not be null.
            zone.AssertNGZone("Create 5.x User Unix Profile instance.");

            m_cims = cims;
            // m_path stays null, so InternalDirectoryEntry returns this entry as it is and never
            // rebinds.
            m_de = scp;
            m_zone = zone;
            m_user = user;
            
            m_isScpDirty = false;
            m_isMarkedDelete = false;

            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));

            // No GUID is read here; the ID property takes it from the entry's Guid on first
            // access.
            m_id = null;
            m_isForeign = GetBoolFromString(cimsData["foreign"].Value as string, false);
            GetNssProperty(scp,
                ref m_name,
                ref m_uid,
                ref m_gid,
                ref m_autoprivate,
                ref m_homeDirectory,
                ref m_shell,
                ref m_gecos);

            m_parentLink = cimsData[ATTRIBUTE_USER_OBJECT].Value as string;

            m_isMitUser = String.Equals(m_parentLink, "S-1-5-21-11-11-11-11", StringComparison.InvariantCultureIgnoreCase);
            m_is2nd = cimsData.Contains(ATTRIBUTE_ALT_GUID);

            InitializeEffective();
        }

        // Create from DirectoryEntry on computer
        internal UserUnixProfile(Cims cims, HierarchicalZoneComputer computer, IUser user, DirectoryEntry scp)
        {
            // Computer-bound counterpart of the DirectoryEntry constructor, with no zone assertion
            // and the zone taken from the computer.
            m_cims = cims;
            m_de = scp;
            m_computer = computer;
            m_zone = computer.Zone;
            m_user = user;

            m_isScpDirty = false;
            m_isMarkedDelete = false;
            m_isComputerBound = true;

            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));

            m_id = null;
            m_isForeign = GetBoolFromString(cimsData["foreign"].Value as string, false);
            GetNssProperty(scp,
                ref m_name,
                ref m_uid,
                ref m_gid,
                ref m_autoprivate,
                ref m_homeDirectory,
                ref m_shell,
                ref m_gecos);

            m_parentLink = cimsData[ATTRIBUTE_USER_OBJECT].Value as string;

            m_isMitUser = String.Equals(m_parentLink, "S-1-5-21-11-11-11-11", StringComparison.InvariantCultureIgnoreCase);
            m_is2nd = cimsData.Contains(ATTRIBUTE_ALT_GUID);

            InitializeEffective();
        }

        // Create a new user profile for adduser
        internal UserUnixProfile(Cims cims, IHierarchicalZone zone, IUser user)
        {
            // Builds a profile that exists only in memory: with both m_de and m_path null, Commit
            // takes the creation branch.
            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_user = user;

            m_isScpDirty = false;
            m_isMarkedDelete = false;

            // Set default null value
            m_id = null;
            // Every own field starts undefined; IsEmptyProfile stays true, and Commit writes
            // nothing, until at least one value is set.
            m_name = null;
            m_uid = null;
            m_shell = null;
            m_homeDirectory = null;
            m_gid = null;
            m_gecos = null;
            m_isForeign = false;
            m_isMitUser = false;
            // The user must be the concrete User type; its SID becomes the parent link so that
            // IsOrphan, User and RetrieveEffective can work before the object exists.
            m_parentLink = ((User) user).Sid.ToString();

            InitializeEffective();
        }

        // Create a new user profile for adduser on computer
        internal UserUnixProfile(Cims cims, IHierarchicalZoneComputer computer, IUser user)
        {
            // Computer-bound counterpart of the new-profile constructor; Commit will create the
            // object in the computer's internal users container.
            m_cims = cims;
            m_de = null;
            m_computer = computer;
            m_zone = computer.Zone;
            m_user = user;

            m_isScpDirty = false;
            m_isMarkedDelete = false;
            m_isComputerBound = true;

            // Set default null value
            m_id = null;
            m_name = null;
            m_uid = null;
            m_shell = null;
            m_homeDirectory = null;
            m_gid = null;
            m_gecos = null;
            m_isForeign = false;
            m_isMitUser = false;
            m_parentLink = ((User)user).Sid.ToString();

            InitializeEffective();
        }
        #endregion

        #region Internal static Methods
        /// <summary>
        /// Returns an ArrayList of profiles found one level under the zone's users container that
        /// match the filter; the list is empty when the zone has no users container.
        /// </summary>
        internal static IList Get(Cims cims, IHierarchicalZone zone, ISearchFilter filter)
        {
            ArrayList list = new ArrayList();

            // The zone must be the concrete Zone type, because the DirectoryEntry constructor
            // takes a Zone.
            Zone z = (Zone)zone;

            // Get users container
            // for unix user object, it is one level under the users container under the 5.x zone
            DirectoryEntry entry = zone.GetUsersContainer();
            if (entry != null)
            {
                // Search for disabled profile
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(entry))
                {
                    // OneLevel limits the search to direct children of the users container, where
                    // profile objects live.
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = filter;

                    using (SearchResultCollection profiles = searcher.FindAll())
                    {
                        foreach (SearchResult profile in profiles)
                        {
                            // Each result is bound to a DirectoryEntry before construction, so the
                            // constructor reads from the entry's property cache; a result without
                            // a valid version marker makes the constructor throw.
                            list.Add(new UserUnixProfile(cims, z, null, (profile as SearchResult).GetDirectoryEntry()));
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Computer counterpart of Get: same search in the computer's internal users container,
        /// building computer-bound profiles.
        /// </summary>
        internal static IList Get(Cims cims, HierarchicalZoneComputer computer, ISearchFilter filter)
        {
            ArrayList list = new ArrayList();

            // Get local users container
            DirectoryEntry entry = computer.InternalUsersContainer;
            if (entry != null)
            {
                // Search for disabled profile
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(entry))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = filter;

                    using (SearchResultCollection profiles = searcher.FindAll())
                    {
                        foreach (SearchResult profile in profiles)
                        {
                            list.Add(new UserUnixProfile(cims, computer, null, profile.GetDirectoryEntry()));
                        }
                    }
                }
            }

            return list;
        }


        #endregion

        #region Internal Properties
        /// <summary>
        /// Lazily binds the profile object from m_path with the required attributes. After a
        /// successful bind it clears m_path and m_parentLink, so later code reads the link from the
        /// entry. When the bind returns null, m_path is kept and the next access tries again.
        /// </summary>
        DirectoryEntry InternalDirectoryEntry
        {
            get
            {
                if ((m_de == null) && (m_path != null))
                {
                    m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password, REQUIRED_ATTRIBUTES);

                    if (m_de != null)
                    {
                        // Clearing the path is what tells ADsPath and Commit that the profile is
                        // now bound.
                        m_path = null;
                        m_parentLink = null;
                    }
                }

                return m_de;
            }

            // Commit sets this to null after it removes the object, so later reads see an unbound
            // profile.
            set
            {
                m_de = value;
            }
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Computed once from the linked user's ADsPath; it stays null or empty for an orphan
        /// profile or when no user can be resolved. IsOrphan may itself run a directory search the
        /// first time.
        /// </summary>
        internal string UserDn
        {
            get
            {
                if (string.IsNullOrEmpty(m_userDn) && !IsOrphan && this.User!=null)
                {
                     m_userDn = DirectoryServices.GetDNFromLdapPath(this.User.ADsPath);
                }
            
                return m_userDn;
            }
        }

        /// <summary>
        /// True only when displayName holds one of the two version markers exactly; any other
        /// object under the users container is not treated as a user profile.
        /// </summary>
        internal static bool IsUserUnixProfile(DirectoryEntry entry)
        {
            // check schema version
            PropertyValueCollection properties = DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
            return ((properties != null) &&
                        (properties.Contains(CURRENT_STD_VERSION_STRING) ||
                         properties.Contains(CURRENT_RFC_VERSION_STRING)));
        }

        /// <summary>
        /// Binds the path with the given credentials, checks it, and disposes the entry before
        /// returning; an unbindable path gives false.
        /// </summary>
        internal static bool IsUserUnixProfile(string path, string userName, string password)
        {
            bool result = false;
            using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(
                                            path,
                                            userName,
                                            password))
            {
                result = ((entry != null) && IsUserUnixProfile(entry));
            }
            return result;
        }

        /// <summary>
        /// Filter for profiles of a schema: the RFC schema matches only the RFC marker, the
        /// standard schema only the standard marker, and any other value (Unknown included) matches
        /// either marker.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(ZoneSchema schema)
        {
            switch (schema)
            {
                case ZoneSchema.DALRIVIK_RFC_2307_3:
                    return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_RFC_VERSION_STRING);
                case ZoneSchema.Dynamic_Schema_5_0:
                    return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_STD_VERSION_STRING);
                default:
                    return SearchFilter.Or(
                               SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_STD_VERSION_STRING),
                               SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_RFC_VERSION_STRING));
            }
        }

        /// <summary>
        /// Finds profiles linked to a user, either through managedBy equal to the user's DN or
        /// through the keywords entry "parentLink:&lt;identifier&gt;", limited by the schema marker
        /// filter.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(IUser user, ZoneSchema schema)
        {
            string userDn = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
            string parentLink = String.Format("{0}:{1}",
                                                ATTRIBUTE_USER_OBJECT,
                                                CimsDataObject.GetDirectoryObjectIdentifier(user.GetDirectoryEntry()));
            ISearchFilter condition = SearchFilter.Or(
                                            SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_OBJECT, userDn),
                                            SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, parentLink));

            return SearchFilter.And(
                        GetSearchFilter(schema),
                        condition);
        }

        /// <summary>
        /// Uid lookup differs by layout: for uid 1001 the RFC schema matches uidNumber=1001, the
        /// standard schema matches keywords "uid:1001", and other schemas accept either.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(long uid, ZoneSchema schema)
        {
            string uidValue = String.Format("{0}:{1}", ATTRIBUTE_UID, uid.ToString());
            ISearchFilter condition;

            switch (schema)
            {
                case ZoneSchema.DALRIVIK_RFC_2307_3:
                    condition = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_UID, uid.ToString());
                    break;
                case ZoneSchema.Dynamic_Schema_5_0:
                    condition = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, uidValue);
                    break;
                default:
                    condition = SearchFilter.Or(
                                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_UID, uid.ToString()),
                                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, uidValue));
                    break;
            }

            return SearchFilter.And(
                        GetSearchFilter(schema),
                        condition);
        }

        /// <summary>
        /// Name lookup uses the same three-way choice, matching the uid attribute for RFC and
        /// keywords "login:&lt;name&gt;" for the standard layout.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(string name, ZoneSchema schema)
        {
            string loginValue = String.Format("{0}:{1}", ATTRIBUTE_LOGIN, name);
            ISearchFilter condition;

            switch (schema)
            {
                case ZoneSchema.DALRIVIK_RFC_2307_3:
                    condition = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_NAME, name);
                    break;
                case ZoneSchema.Dynamic_Schema_5_0:
                    condition = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, loginValue);
                    break;
                default:
                    condition = SearchFilter.Or(
                                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_NAME, name),
                                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, loginValue));
                    break;
            }

            return SearchFilter.And(
                        GetSearchFilter(schema),
                        condition);
        }

        /// <summary>
        /// Gid lookup builds both forms first and then picks one or their OR by schema; for gid 500
        /// these are gidNumber=500 and keywords "gid:500".
        /// </summary>
        internal static ISearchFilter GetSearchFilterByGid(long gid, ZoneSchema schema)
        {
            string gidValue = String.Format("{0}:{1}", ATTRIBUTE_GID, gid.ToString());
            ISearchFilter condition = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_GID, gid.ToString());
            ISearchFilter condition1 = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, gidValue);
            ISearchFilter condition2;

            switch (schema)
            {
                case ZoneSchema.DALRIVIK_RFC_2307_3:
                    condition2 = condition;
                    break;
                case ZoneSchema.Dynamic_Schema_5_0:
                    condition2 = condition1;
                    break;
                default:
                    condition2 = SearchFilter.Or(condition, condition1);
                    break;
            }

            return SearchFilter.And(
                        GetSearchFilter(schema),
                        condition2);
        }

        /// <summary>
        /// Returns the first primary (not secondary) profile with the given SID in the zone's users
        /// container, or null when the SID is null or empty or nothing matches.
        /// </summary>
        internal static SearchResult FindPrimaryUser(IHierarchicalZone zone, string sid)
        {
            SearchResult result = null;
            if (!string.IsNullOrEmpty(sid))
            {
                DirectoryEntry container = zone.GetUsersContainer();
                result = FindPrimaryUser(sid, zone.Schema, container);
            }

            return result;
        }

        /// <summary>
        /// Computer counterpart of the zone overload above, searching the computer's users
        /// container with the computer's schema.
        /// </summary>
        internal static SearchResult FindPrimaryUser(HierarchicalZoneComputer mz, string sid)
        {
            SearchResult result = null;
            if (!string.IsNullOrEmpty(sid))
            {
                DirectoryEntry container = mz.GetUsersContainer();
                result = FindPrimaryUser(sid, mz.Schema, container);
            }

            return result;
        }

        /// <summary>
        /// FindOne returns null when nothing matches; only the first result is used even if several
        /// primaries exist.
        /// </summary>
        static SearchResult FindPrimaryUser(string sid, ZoneSchema schema, DirectoryEntry container)
        {
            SearchResult result;
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(container))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                searcher.SearchFilter = GetPrimarySearchFilter(sid, schema);

                result = searcher.FindOne();
            }
            return result;
        }

        /// <summary>
        /// Returns every secondary profile for the SID, or null when the SID is empty. The searcher
        /// is disposed here, but the returned SearchResultCollection is left open and belongs to
        /// the caller.
        /// </summary>
        internal static SearchResultCollection FindSecondaryUsers(IZone zone, string sid)
        {
            SearchResultCollection results = null;

            if (!string.IsNullOrEmpty(sid))
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()))
                {

                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = GetSecondarySearchFilter(sid, zone.Schema);

                    results = searcher.FindAll();
                }
            }

            return results;
        }

        /// <summary>
        /// Matches the schema marker, no keywords value starting with "altGuid", and the keywords
        /// value "parentLink:&lt;sid&gt;". The outer AND repeats the schema filter, which does not
        /// change what matches.
        /// </summary>
        internal static ISearchFilter GetPrimarySearchFilter(string sid, ZoneSchema schema)
        {
            string parentLink = string.Format("{0}:{1}",
                                              ATTRIBUTE_USER_OBJECT, sid);

            ISearchFilter condition = SearchFilter.And(
                                            GetSearchFilter(schema),
                                            SearchFilter.Not(
                                                SearchFilter.StartsWith(ADOBJECT_ATTRIBUTE_DATA, ATTRIBUTE_ALT_GUID)),
                                            SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, parentLink));

            return SearchFilter.And(
                        GetSearchFilter(schema),
                        condition);
        }

        /// <summary>
        /// Mirror of the primary filter: the only difference is that a keywords value starting with
        /// "altGuid" is required instead of excluded.
        /// </summary>
        internal static ISearchFilter GetSecondarySearchFilter(string sid, ZoneSchema schema)
        {
            string parentLink = string.Format("{0}:{1}",
                                               ATTRIBUTE_USER_OBJECT, sid);

            ISearchFilter condition = SearchFilter.And(
                                            GetSearchFilter(schema),
                                            SearchFilter.StartsWith(ADOBJECT_ATTRIBUTE_DATA, ATTRIBUTE_ALT_GUID),
                                            SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, parentLink));

            return SearchFilter.And(
                        GetSearchFilter(schema),
                        condition);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Multi-valued directory properties may hold non-string items; the first string found is
        /// returned, and the default when the collection is null, empty or has no string.
        /// </summary>
        string GetStringFromProperty(ICollection property, string defaultValue)
        {
            // Find the first string item
            string value = defaultValue;
            if (property != null && property.Count > 0)
            {
                foreach (object item in property)
                {
                    if (item is string)
                    {
                        value = item as string;
                        break;
                    }
                }
            }

            return value;
        }
        // Convert a string to boolean
        bool GetBoolFromString(string stringValue, bool defaultValue)
        {
            bool value = defaultValue;
            if (stringValue != null && stringValue.Length > 0)
            {
                try
                {
                    value = Convert.ToBoolean(stringValue);
                }
                catch (FormatException e)
                {
                    Util.Trace.Warning(String.Format("Failed parsing string '{0}' to boolean value", stringValue), e);
                    value = defaultValue;
                }
            }

            return value;
        }

        /// <summary>
        /// Resolves the AD user for a profile object. It first uses the SID from keywords, through
        /// the effective cache when a cache session exists or through a directory search by
        /// identifier otherwise. It then falls back to the managedBy DN. It returns null when
        /// neither works.
        /// </summary>
        IUser GetUser(DirectoryEntry profile, string[] propertiesToLoad)
        {
            IUser user = null;

            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(profile, ADOBJECT_ATTRIBUTE_DATA));
            string sid = data[ATTRIBUTE_USER_OBJECT].Value as string;
            if (sid != null)
            {
                EffectiveCache cache = CacheSession.Cache;
                if (cache != null)
                {
                    // With a cache present, only the cache is consulted; a SID missing from the
                    // cache leaves user null and moves on to the managedBy fallback.
                    EffectiveCache.User userCache = cache.GetObjectBySid(sid) as EffectiveCache.User;
                    if (userCache != null)
                    {
                        user = new User(m_cims, userCache);
                    }
                }
                else
                {
                    SearchResult entry = CimsDataObject.GetSearchResultFromIdentifier(sid, m_cims, propertiesToLoad);
                    if (entry != null)
                    {
                        user = new User(m_cims, entry);
                    }
                }
            }

            if (user == null)
            {
                // Fail back to parent link
                PropertyValueCollection parentLinks = DirectoryEntryEx.GetProperties(profile,
                                                                                        ADOBJECT_ATTRIBUTE_USER_OBJECT);

                if (parentLinks != null && parentLinks.Count > 0)
                {
                    // PropertyValueCollection.Value gives a single object for one value and an
                    // array for several, so the cast yields null and skips the fallback unless
                    // managedBy holds exactly one string.
                    string userDn = parentLinks.Value as string;
                    if (userDn != null)
                    {
                        // The DN is turned into an LDAP path on the session's connection, then
                        // bound with the session's credentials and the requested attributes.
                        string ldap = DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), userDn);
                        DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(ldap,
                                                                                    m_cims.UserName,
                                                                                    m_cims.Password,
                                                                                    propertiesToLoad);
                        if (entry != null)
                        {
                            user = new User(m_cims, entry);
                        }
                    }
                }
            }

            return user;
        }

        //The $CimUser:uid may not be there.
        //Return null for the uid instead of throwing when it is not a valid number.
        Nullable<Int64> GetUidFromCimsDataObject(CimsData data, string attr)
        {
            Nullable<Int64> result = null;
            object value = data[attr].Value;
            if (value != null)
            {
                string stringValue = value as string;
                if (!Validation.IsValidNumber(stringValue))
                {
                    Util.Trace.Warning("ID is not defined for user '{0}' in zone '{1}' [Data='{2}']", Name, Zone, stringValue);
                }
                else
                {
                    result = Int64.Parse(stringValue);
                }
            }
            return result;
        }
        #endregion


        /// <summary>
        /// Copies the own values into the effective fields and resets the lookup cursor, so the
        /// next FindEffectiveValue starts again from the first lookup zone. The per-value source
        /// zone fields are left as they are.
        /// </summary>
        void InitializeEffective()
        {
            m_hasGotFirstLookupZone = false;
            m_effectiveName = m_name;
            m_effectiveUid = m_uid;
            m_effectiveAutoprivate = m_autoprivate;
            m_effectiveGid = m_gid;
            m_effectiveHome = m_homeDirectory;
            m_effectiveShell = m_shell;
            m_effectiveGecos = m_gecos;
        }

        /// <summary>
        /// Cache variant of the layout-dependent loader. It decides the schema from the cached
        /// DisplayName, fills the ref targets, and throws InvalidOperationException for an unknown
        /// marker. gid and autoprivate are assigned only when a gid value exists, so otherwise they
        /// keep whatever they held.
        /// </summary>
        void GetNssProperty(EffectiveCache.UserProfile profileCache,
                            ref string name,
                            ref Nullable<Int64> uid,
                            ref Nullable<Int64> gid,
                            ref Nullable<bool> autoprivate,
                            ref string homeDir,
                            ref string shell,
                            ref string gecos)
        {
            CimsData data = new CimsData(profileCache.Keywords);
            string value = profileCache.DisplayName;
            ZoneSchema schema;

            if (string.Compare(value, CURRENT_RFC_VERSION_STRING, true) == 0)
            {
                schema = ZoneSchema.DALRIVIK_RFC_2307_3;
            }
            else if (string.Compare(value, CURRENT_STD_VERSION_STRING, true) == 0)
            {
                schema = ZoneSchema.Dynamic_Schema_5_0;
            }
            else
            {
                schema = ZoneSchema.Unknown;
            }

            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = profileCache.Name;
                uid = profileCache.Uid;
                shell = profileCache.Shell;
                homeDir = profileCache.HomeDirectory;
                gecos = profileCache.Gecos;

                // Gid decoding: a stored 2147483648 (GID_AUTO_PRIVATE) sets autoprivate true and
                // leaves gid untouched; a stored 500 sets autoprivate false and gid 500.
                Nullable<Int64> native_gid = profileCache.Gid;
                if (native_gid != null)
                {
                    autoprivate = (native_gid == GID_AUTO_PRIVATE);
                    if (!(bool)autoprivate)
                    {
                        gid = native_gid;
                    }
                }
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                // In the standard layout, values missing from keywords come back as null, and uid
                // and gid go through GetUidFromCimsDataObject so that non-numeric text also
                // becomes null.
                name = data[ATTRIBUTE_LOGIN].Value as string;
                uid = GetUidFromCimsDataObject(data, ATTRIBUTE_UID);
                shell = data[ATTRIBUTE_SHELL].Value as string;
                homeDir = data[ATTRIBUTE_HOME].Value as string;
                gecos = data[ATTRIBUTE_GECOS].Value as string;

                Nullable<Int64> cims_gid = GetUidFromCimsDataObject(data, ATTRIBUTE_GID);
                if (cims_gid != null)
                {
                    autoprivate = (cims_gid == GID_AUTO_PRIVATE);
                    if (!(bool)autoprivate)
                    {
                        gid = cims_gid;
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// SearchResult variant of the loader. It picks the layout from the first string in
        /// displayName, which is case-insensitive, and fills the ref targets the same way as the
        /// cache overload.
        /// </summary>
        void GetNssProperty(SearchResult result,
                            ref string name,
                            ref Nullable<Int64> uid,
                            ref Nullable<Int64> gid,
                            ref Nullable<bool> autoprivate,
                            ref string homeDir,
                            ref string shell,
                            ref string gecos)
        {
            // this function get information from results
            // The logic checks the schema version to determine whick schema should be used.
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_DATA));
            string value = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION), null);
            ZoneSchema schema;

            if (string.Compare(value, CURRENT_RFC_VERSION_STRING, true) == 0)
            {
                schema = ZoneSchema.DALRIVIK_RFC_2307_3;
            }
            else if (string.Compare(value, CURRENT_STD_VERSION_STRING, true) == 0)
            {
                schema = ZoneSchema.Dynamic_Schema_5_0;
            }
            else
            {
                schema = ZoneSchema.Unknown;
            }

            // Native layout: strings take the first string value of each posix attribute, and the
            // numeric ids come from DirectoryServices.GetUIntFromProperty.
            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_NAME), null);
                uid = DirectoryServices.GetUIntFromProperty(result, ADOBJECT_ATTRIBUTE_USER_UID);
                shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_SHELL), null);
                homeDir = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY), null);
                gecos = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_GECOS), null);

                Nullable<Int64> native_gid = DirectoryServices.GetUIntFromProperty(result, ADOBJECT_ATTRIBUTE_USER_GID);
                if (native_gid != null)
                {
                    autoprivate = (native_gid == GID_AUTO_PRIVATE);
                    if (!(bool)autoprivate)
                    {
                        gid = native_gid;
                    }
                }
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                uid = GetUidFromCimsDataObject(data, ATTRIBUTE_UID);
                shell = data[ATTRIBUTE_SHELL].Value as string;
                homeDir = data[ATTRIBUTE_HOME].Value as string;
                gecos = data[ATTRIBUTE_GECOS].Value as string;

                Nullable<Int64> cims_gid = GetUidFromCimsDataObject(data, ATTRIBUTE_GID);
                if (cims_gid != null)
                {
                    autoprivate = (cims_gid == GID_AUTO_PRIVATE);
                    if (!(bool)autoprivate)
                    {
                        gid = cims_gid;
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// DirectoryEntry variant of the loader. Constructors and Refresh use it, and Commit uses
        /// it to read the values currently in the entry so that only differences are written.
        /// </summary>
        void GetNssProperty(DirectoryEntry de,
                            ref string name,
                            ref Nullable<Int64> uid,
                            ref Nullable<Int64> gid,
                            ref Nullable<bool> autoprivate,
                            ref string homeDir,
                            ref string shell,
                            ref string gecos)
        {
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
            string value = GetStringFromProperty(
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION), null);
            ZoneSchema schema;

            if (string.Compare(value, CURRENT_RFC_VERSION_STRING, true) == 0)
            {
                schema = ZoneSchema.DALRIVIK_RFC_2307_3;
            }
            else if (string.Compare(value, CURRENT_STD_VERSION_STRING, true) == 0)
            {
                schema = ZoneSchema.Dynamic_Schema_5_0;
            }
            else
            {
                schema = ZoneSchema.Unknown;
            }

            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_NAME), null);
                uid = DirectoryServices.GetUIntFromProperty(de, ADOBJECT_ATTRIBUTE_USER_UID);
                shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_SHELL), null);
                homeDir = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY), null);
                gecos = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS), null);
                Nullable<Int64> native_gid = DirectoryServices.GetUIntFromProperty(de, ADOBJECT_ATTRIBUTE_USER_GID);

                if (native_gid != null)
                {
                    autoprivate = (native_gid == GID_AUTO_PRIVATE);
                    if (!(bool)autoprivate)
                    {
                        gid = native_gid;
                    }
                }
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                uid = GetUidFromCimsDataObject(data, ATTRIBUTE_UID);
                shell = data[ATTRIBUTE_SHELL].Value as string;
                homeDir = data[ATTRIBUTE_HOME].Value as string;
                gecos = data[ATTRIBUTE_GECOS].Value as string;

                Nullable<Int64> cims_gid = GetUidFromCimsDataObject(data, ATTRIBUTE_GID);
                if (cims_gid != null)
                {
                    autoprivate = (cims_gid == GID_AUTO_PRIVATE);
                    if (!(bool)autoprivate)
                    {
                        gid = cims_gid;
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }
		
	    /// <summary>
	    /// Writes a success audit record: a zone-user record when the profile has no computer and a
	    /// zone is known, a computer-user record when it has a computer, and nothing when both are
	    /// missing. Reading InternalComputer and Zone here may trigger directory lookups.
	    /// </summary>
	    void LogSuccessEvent(DcAuditTrail.OpType opType)
        {
            if (InternalComputer == null && Zone != null)
            {
                DcAuditTrail.ZoneUserOperation opTrail = new DcAuditTrail.ZoneUserOperation();
                opTrail.Success(opType, Zone.FullName, this.Name);
            }
            else if (InternalComputer != null)
            {
                DcAuditTrail.ComputerUserOperation opTrail = new DcAuditTrail.ComputerUserOperation();
                opTrail.Success(opType, InternalComputer.Name, Zone.FullName, this.Name);
            }
        }

        /// <summary>
        /// Failure counterpart of LogSuccessEvent, with the same choice of record type and the
        /// error text passed through.
        /// </summary>
        void LogFailureEvent(DcAuditTrail.OpType opType, string error)
        {
            if (InternalComputer == null && Zone != null)
            {
                DcAuditTrail.ZoneUserOperation opTrail = new DcAuditTrail.ZoneUserOperation();
                opTrail.Failure(opType, Zone.FullName, this.Name, error);
            }
            else if (InternalComputer != null)
            {
                DcAuditTrail.ComputerUserOperation opTrail = new DcAuditTrail.ComputerUserOperation();
                opTrail.Failure(opType, InternalComputer.Name, Zone.FullName, this.Name, error);
            }
        }

        /// <summary>
        /// True when no own field is set. Empty strings count as unset, but an autoprivate flag
        /// alone makes the profile non-empty. Commit removes an existing object whose profile is
        /// empty.
        /// </summary>
        bool IsEmptyProfile()
        {
            return !(!string.IsNullOrEmpty(m_name) ||
                    (m_uid != null) ||
                    (m_gid != null) ||
                    (m_autoprivate != null) ||
                    !string.IsNullOrEmpty(m_homeDirectory) ||
                    !string.IsNullOrEmpty(m_shell) ||
                    !string.IsNullOrEmpty(m_gecos));
        }
        #region IUserUnixProfile Members
        /// <summary>
        /// Setting the name only stores it and marks the profile dirty; Validate checks the format
        /// and Commit writes it.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }

            set
            {
                m_name = value;

                m_isScpDirty = true;
            }
        }

        /// <summary>
        /// int view of UserId; it throws InvalidOperationException when no own uid is set, so
        /// callers should check IsUidDefined first.
        /// </summary>
        public int UID
        {
            get
            {
                if (m_uid == null)
                {
                    throw new InvalidOperationException();
                }

                return (int)this.UserId;  // will be replaced by long UserId
            }

            set
            {
                this.UserId = value;
            }
        }

        /// <summary>
        /// Own uid only, never the inherited one; use EffectiveUid for the resolved value.
        /// </summary>
        public Int64 UserId
        {
            get //will be replaced by this.m_uid
            {
                if (m_uid == null)
                {
                    throw new InvalidOperationException();
                }

                return (Int64)m_uid;
            }

            set
            {
                m_uid = value;

                m_isScpDirty = true;
            }
        }
		
        public string Shell
        {
            get
            {
                return m_shell;
            }

            set
            {
                m_shell = value;
                
                m_isScpDirty = true;
            }
        }

        public string HomeDirectory
        {
            get
            {
                return m_homeDirectory;
            }

            set
            {
                m_homeDirectory = value;
                
                m_isScpDirty = true;
            }
        }

        /// <summary>
        /// When auto-private is on, the group id is the user id, so this returns UID and throws if
        /// no uid is set.
        /// </summary>
        public int GID
        {
            get
            {
                if (m_autoprivate != null && m_autoprivate == true)
                {
                    return UID;
                }

                if (m_gid == null)
                {
                    throw new InvalidOperationException();
                }

                return (int)this.PrimaryGroup;  // will be replaced by long PrimaryGroup
            }

            set
            {
                // The value goes through uint before reaching PrimaryGroup, so a negative int such
                // as -1 becomes 4294967295.
                this.PrimaryGroup = (uint)value;
            }
        }

        /// <summary>
        /// Auto-private with a defined uid returns the uid; otherwise the stored gid is returned,
        /// or InvalidOperationException is thrown when none is stored.
        /// </summary>
        public Int64 PrimaryGroup
        {
            get  // will be replaced by this.m_gid
            {
                if (m_autoprivate != null && m_autoprivate == true && m_uid != null)
                {
                    return UserId;
                }

                if (m_gid == null)
                {
                    throw new InvalidOperationException();
                }

                return (Int64)m_gid;
            }

            set
            {
                // Setting an explicit group turns auto-private off, so the explicit gid is what
                // Commit stores.
                m_gid = value;

                m_autoprivate = false;
                
                m_isScpDirty = true;
            }
        }

        /// <summary>
        /// Looks up the group by the own stored gid only; it returns null when no gid is stored,
        /// when the gid is negative, or when auto-private is used, since m_gid is not filled in
        /// that case.
        /// </summary>
        public IGroupUnixProfile GetPrimaryGroup()
        {
            IGroupUnixProfile gp = null;

            if (m_gid != null && m_gid >= 0)
            {
                gp = ((IZone)Zone).GetGroupUnixProfileByGid((Int64)m_gid);
            }

            return gp;
        }

        /// <summary>
        /// Profile state does not apply to this profile type; both accessors throw.
        /// </summary>
        public UserProfileState ProfileState
        {
            get
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }

            set
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
        }

        /// <summary>
        /// Decided once from the parent link at load time; new profiles always report Zalmevik
        /// because m_isMitUser starts false, and Refresh does not recompute it.
        /// </summary>
        public UserUnixProfileType Type
        {
            get
            {
                // assert user DN has been loaded
                if (m_isMitUser)
                {
                    return UserUnixProfileType.MIT;
                }
                else
                {
                    return UserUnixProfileType.Zalmevik;
                }
            }
        }

        /// <summary>
        /// A profile not yet created counts as readable. For a bound one, allowedAttributes is
        /// refreshed and must list every attribute its schema reads; for any other schema the
        /// result stays true.
        /// </summary>
        public bool IsReadable
        {
            get
            {
                bool readable = true;

                DirectoryEntry entry = InternalDirectoryEntry;
                if (entry != null)
                {
                    DirectoryEntryEx.RefreshCache(entry, ADOBJECT_ATTRIBUTE_ALLOWED_READ);
                    PropertyValueCollection properties = DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_ALLOWED_READ);

                    // The schema comes from the computer when the profile is computer-bound,
                    // otherwise from the zone.
                    ZoneSchema schema = InternalComputer != null ? ((HierarchicalZoneComputer)InternalComputer).Schema : this.Zone.Schema;

                    if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        // The null check comes first so that the following Contains calls are
                        // never made on a null collection; && stops at the first false.
                        readable = readable && properties != null;
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_NAME);
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_UID);
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_GID);
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_SHELL);
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY);
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_OBJECT);
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                    else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        readable = readable && properties != null;
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                        readable = readable && properties.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                }

                return readable;
            }
        }

        /// <summary>
        /// For a new profile the zone must not sit on a read-only DC and the users container must
        /// allow creating a serviceConnectionPoint. For an existing one the object must not be on a
        /// read-only DC and every attribute its schema writes must be in
        /// allowedAttributesEffective.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                bool writable = true;
                DirectoryEntry entry = InternalDirectoryEntry;

                if (entry == null)
                {
                    // This is a new user
                    if (m_zone != null || InternalComputer != null)
                    {
                        // Check if we are on RODC
                        writable = writable && !DirectoryServices.IsDirectoryEntryOnRodc(m_zone.ADsPath, this.Cims.UserName, this.Cims.Password);
                        // The container check runs only when the read-only DC check passed, saving
                        // a refresh.
                        if (writable)
                        {
                            DirectoryEntry container = InternalComputer != null ?
                                                            ((HierarchicalZoneComputer)InternalComputer).GetUsersContainer() :
                                                            m_zone.GetUsersContainer();
                            // check if this user can create this class
                            DirectoryEntryEx.RefreshCache(container, ADOBJECT_ATTRIBUTE_ALLOWED_CREATE);
                            PropertyValueCollection properties = DirectoryEntryEx.GetProperties(container, ADOBJECT_ATTRIBUTE_ALLOWED_CREATE);

                            // allowedChildClassesEffective lists the classes the current
                            // credentials may create under the container.
                            writable = writable && properties.Contains(ADOBJECT_SCHEMA_CLASS);
                        }
                    }
                    else
                    {
                        writable = false;
                    }
                }
                else
                {
                    // check if we are writing to a RODC
                    writable = writable && !DirectoryServices.IsDirectoryEntryOnRodc(entry, this.Cims.UserName, this.Cims.Password);
                    if (writable)
                    {
                        // check if the attributes are all writable
                        DirectoryEntryEx.RefreshCache(entry, ADOBJECT_ATTRIBUTE_ALLOWED_WRITE);
                        PropertyValueCollection properties = DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_ALLOWED_WRITE);

                        ZoneSchema schema = InternalComputer != null ? ((HierarchicalZoneComputer)InternalComputer).Schema : m_zone.Schema;

                        if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            writable = writable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_NAME);
                            writable = writable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_UID);
                            writable = writable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_GID);
                            writable = writable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_SHELL);
                            writable = writable && properties.Contains(ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY);
                            writable = writable && properties.Contains(ADOBJECT_ATTRIBUTE_DATA);
                        }
                        else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            writable = writable && properties.Contains(ADOBJECT_ATTRIBUTE_DATA);
                        }
                    }
                    else
                    {
                        // we are writing to a RODC
                        writable = false;
                    }
                }

                return writable;
            }
        }

        /// <summary>
        /// Cached identifier. It comes from objectGUID in braced form when the profile was loaded
        /// from a search or cache, otherwise from the bound entry's Guid, and finally from the
        /// user's DN when no entry exists.
        /// </summary>
        public string ID
        {
            get
            {
                if (m_id == null)
                {
                    DirectoryEntry entry = InternalDirectoryEntry;
                    if (entry != null)
                    {
                        m_id = entry.Guid.ToString("B");
                    }

                    if (m_id == null)
                        m_id = UserDn;
                }

                return m_id;
            }
        }

        /// <summary>
        /// Returns "&lt;guid&gt;@&lt;domain&gt;" built from the bound entry, or an empty string
        /// when the profile is not bound; the Guid uses its default format without braces.
        /// </summary>
        public string Key
        {
            get
            {
                String key = String.Empty;
                DirectoryEntry entry = InternalDirectoryEntry;
                
                if (entry != null)
                {
                    string domainName = DirectoryServices.GetDomainNameFromDN(entry.Path);
                    key = String.Format("{0}@{1}", entry.Guid, domainName);
                }

                return key;
            }
        }

        /// <summary>
        /// Returns the stored path without binding when the profile has not been bound yet, which
        /// avoids a directory round trip; otherwise it returns the bound entry's path or null.
        /// </summary>
        public string ADsPath
        {
            get
            {
                if ((m_de == null) && (m_path != null))
                {
                    return m_path;
                }

                DirectoryEntry entry = InternalDirectoryEntry;

                return entry == null ? null : entry.Path;
            }
        }

        /// <summary>
        /// The UNIX-enabled flag does not apply to hierarchical zone users; both accessors throw.
        /// </summary>
        public bool UnixEnabled
        {
            get
            {
                throw new InvalidOperationException("UnixEnabled is not support in hierarchical zone user");
            }

            set
            {
                throw new InvalidOperationException("UnixEnabled is not support in hierarchical zone user");
            }
        }

        /// <summary>
        /// Resolves the zone lazily: the computer's zone when the profile is computer-bound,
        /// otherwise the object two levels above the profile's DN. That object is looked up in the
        /// effective cache first and bound from the directory on a miss; the result, even a null
        /// one, is stored back in the cache.
        /// </summary>
        public IHierarchicalZone Zone
        {
            get
            {
                if (m_zone == null)
                {
                    IHierarchicalZoneComputer computer = GetComputer();
                    if (computer != null)
                    {
                        m_zone = computer.Zone;
                    }
                    else
                    {
                        DirectoryEntry entry = InternalDirectoryEntry;
                        if (entry != null)
                        {
                            // Two GetParentDN steps go from the profile to the users container and
                            // then to the zone, e.g. "CN=p,CN=Users,CN=Z,DC=x" gives "CN=Z,DC=x".
                            string dn = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN((string)DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DN).Value));
                            // Find the zone from cache
                            bool isFound = false;
                            EffectiveCache cache = CacheSession.Cache;
                            if (cache != null)
                            {
                                EffectiveCache.ZoneObjectCache zc;
                                isFound = cache.TryGetZone(dn, out zc);
                                // isFound doesn't ensure zc is not null.
                                if (isFound && zc != null)
                                {
                                    m_zone = new Zone(zc, m_cims);
                                }
                            }

                            // A cache hit with a null zone object still counts as found, so a zone
                            // recorded as missing is not searched again.
                            if (!isFound)
                            {
                                DirectoryEntry zoneEntry = DirectoryServices.GetDirectoryEntry(
                                                                DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(dn)), dn),
                                                                m_cims.UserName,
                                                                m_cims.Password,
                                                                Zalmevik.SolraFen.API.Zone.REQUIRED_ATTRIBUTES);
                                if (zoneEntry != null)
                                {
                                    m_zone = new Zone(zoneEntry, m_cims);
                                }

                                if (cache != null)
                                {
                                    EffectiveCache.ZoneObjectCache zc = null;
                                    if (zoneEntry != null)
                                    {
                                        zc = EffectiveCache.ZoneObjectCache.Get(zoneEntry);
                                    }
                                    // The cache records the miss as well (zc stays null when the
                                    // bind failed), so later profiles in the same container skip
                                    // the directory lookup.
                                    cache.SetZone(dn, zc);
                                }
                            }
                        }
                    }
                }
                return m_zone;
            }
        }

        /// <summary>
        /// Explicit IUserUnixProfile implementation that returns the same lazily resolved zone.
        /// </summary>
        IZone IUserUnixProfile.Zone
        {
            get
            {
                return Zone;
            }
        }


        /// <summary>
        /// Resolves the linked AD user once. With a cache session, the SID comes from the bound
        /// entry, then from the stored parent link, then from a fresh bind, and only the cache is
        /// asked. Without a cache, GetUser searches the directory. A failed lookup leaves m_user
        /// null, so the next call tries again.
        /// </summary>
        public IUser User
        {
            get
            {
                if (m_user == null)
                {
                    EffectiveCache cache = CacheSession.Cache;
                    if (cache != null)
                    {
                        string sid = null;

                        if (m_de != null)
                        {
                            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));
                            sid = data[ATTRIBUTE_USER_OBJECT].Value as string;
                        }
                        else if (!string.IsNullOrEmpty(m_parentLink))
                        {
                            sid = m_parentLink;
                        }
                        else
                        {
                            DirectoryEntry entry = InternalDirectoryEntry;
                            if (entry != null)
                            {
                                CimsData data = new CimsData(DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA));
                                sid = data[ATTRIBUTE_USER_OBJECT].Value as string;
                            }
                        }

                        if (!string.IsNullOrEmpty(sid))
                        {
                            EffectiveCache.User u = cache.GetObjectBySid(sid) as EffectiveCache.User;
                            if (u != null)
                            {
                                m_user = new User(m_cims, u);
                            }
                        }
                    }
                    else
                    {
                        DirectoryEntry entry = InternalDirectoryEntry;
                        if (entry != null)
                        {
                            m_user = GetUser(entry, Zalmevik.SolraFen.API.User.RequiredAttributes);
                        }
                    }
                }

                return m_user;
            }
        }
		
		/// <summary>
		/// Only flags the profile; the object is removed by the next Commit, and Refresh cancels
		/// the flag.
		/// </summary>
		public void Delete()
        {
            m_isMarkedDelete = true;
        }

        /// <summary>
        /// Cancels a pending delete, re-reads the data attributes from the directory and reloads
        /// the own fields. It also drops the computer binding so InternalComputer resolves it
        /// again, and resets the effective values. The dirty flag is cleared even when no entry
        /// could be bound.
        /// </summary>
        public void Refresh()
        {
            m_isMarkedDelete = false;

            DirectoryEntry entry = InternalDirectoryEntry;
            if (entry != null)
            {
                string[] refreshUserProps = new string[] {
                    ADOBJECT_ATTRIBUTE_DATA,
                    ADOBJECT_ATTRIBUTE_USER_NAME,
                    ADOBJECT_ATTRIBUTE_USER_UID,
                    ADOBJECT_ATTRIBUTE_USER_GID,
                    ADOBJECT_ATTRIBUTE_USER_SHELL,
                    ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY,
                    ADOBJECT_ATTRIBUTE_USER_OBJECT
                };

                // Only the listed attributes are refreshed; displayName is not in the list, so
                // GetNssProperty uses the schema marker already cached on the entry.
                DirectoryEntryEx.RefreshCache(entry, refreshUserProps);

                CimsData data = new CimsData(DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA));
                m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);

                m_computer = null;
                m_isComputerBound = false;
                GetNssProperty(entry,
                               ref m_name,
                               ref m_uid,
                               ref m_gid,
                               ref m_autoprivate,
                               ref m_homeDirectory,
                               ref m_shell,
                               ref m_gecos);
            }
            InitializeEffective();
            m_isScpDirty = false;
        }

        /// <summary>
        /// Checks the pending state and throws ApplicationException on the first problem; a profile
        /// marked for deletion is not checked. Commit does not call this itself, so it must be
        /// called before Commit for the checks to apply.
        /// </summary>
        public void Validate()
        {
            if (m_isMarkedDelete)
            {
                return;
            }

            // Check name
            if (m_isScpDirty && IsNameDefined)
            {
                // The name is checked only when it changed, i.e. while the profile is dirty and
                // has a name.
                if (!Util.Validation.IsValidUnixUserName(this.Name))
                {
                    throw new ApplicationException(String.Format("Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.", Name, Zone));
                }
            }

            // Check shell
            if (m_isScpDirty && IsShellDefined)
            {
                // When IsValidUnixPath rejects the shell, the branches choose the message: empty,
                // not starting with "/" or "%", containing a space, or otherwise invalid. "/bin
                // bash" fails with the space message, while a value starting with "%" and
                // containing no space passes without an exception.
                if (!Util.Validation.IsValidUnixPath(Shell))
                {
                    if (Shell == null || Shell.Length <= 0)
                    {
                        throw new ApplicationException(String.Format("Shell is empty in zone '{0}'", Zone));
                    }
                    else if (!Shell.StartsWith("/") && !Shell.StartsWith("%"))
                    {
                        throw new ApplicationException(String.Format("Invalid shell in zone '{0}'.  Shell must start with /", Zone));
                    }
                    else if (Shell.Contains(" "))
                    {
                        throw new ApplicationException(String.Format("Invalid shell in zone '{0}'.  Shell cannot contain space", Zone));
                    }
                    else if (!Shell.StartsWith("%"))
                    {
                        throw new ApplicationException(String.Format("Invalid shell in zone '{0}': {1}", Zone, Shell));
                    }
                }
            }

            // Check home directory
            if (m_isScpDirty && IsHomeDirectoryDefined)
            {
                // Home directory checks follow the same order and the same "%" exception as the
                // shell checks.
                if (!Util.Validation.IsValidUnixPath(HomeDirectory))
                {
                    if (HomeDirectory == null || HomeDirectory.Length <= 0)
                    {
                        throw new ApplicationException(String.Format("Home directory is empty in zone '{0}'", Zone));
                    }
                    else if (!HomeDirectory.StartsWith("/") && !HomeDirectory.StartsWith("%"))
                    {
                        throw new ApplicationException(String.Format("Invalid home directory in zone '{0}'.  Home directory must start with a /", Zone));
                    }
                    else if (HomeDirectory.Contains(" "))
                    {
                        throw new ApplicationException(String.Format("Invalid home directory in zone '{0}'.  Home directory cannot contain space", Zone));
                    }
                    else if (!HomeDirectory.StartsWith("%"))
                    {
                        throw new ApplicationException(String.Format("Invalid home directory in zone '{0}': {1}", Zone, HomeDirectory));
                    }
                }
            }

            // The zone is required from here on; without one the profile cannot be checked for
            // duplicates or memberships.
            IHierarchicalZone z = Zone;
            if (z == null)
                throw new ApplicationException("Unsupported zone type");

            // Check against duplicated user in the same zone
            if (IsNameDefined)
            {
                // Duplicate names are checked whenever a name is defined, dirty or not, in the
                // same container and with the same schema as Commit would use.
                HierarchicalZoneComputer mz = GetComputer() as HierarchicalZoneComputer;
                ZoneSchema schema = mz != null ? mz.Schema : Zone.Schema;
                ISearchFilter condition = GetSearchFilter(Name, schema);

                DirectoryEntry container = mz != null ?
                                            mz.InternalUsersContainer :
                                            z.GetUsersContainer();

                if (container != null)
                {
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(container))
                    {
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = condition;

                        using (SearchResultCollection users = searcher.FindAll())
                        {
                            foreach (SearchResult user in users)
                            {
                                DirectoryEntry userEntry = user.GetDirectoryEntry();
                                // Any match other than this profile's own object is a duplicate;
                                // for a profile not yet created, every match is one.
                                if (InternalDirectoryEntry == null ||
                                    InternalDirectoryEntry.Guid != userEntry.Guid)
                                {
                                    throw new ApplicationException(String.Format("Duplicated username '{0}' in zone '{1}'", Name, Zone.Name));
                                }
                            }
                        }
                    }
                }
            }

            // Check group membership
            if (m_isScpDirty && IsUseAutoPrivateGroupDefined && !IsUseAutoPrivateGroup && IsPrimaryGroupDefined)
            {
                // seems only group member can check it out
                if (Zone.MustMaintainADGroupMembership)
                {
                    // The primary group membership check runs only when the profile is dirty,
                    // auto-private is explicitly off, a gid is stored, and the zone requires AD
                    // group membership.
                    IGroupUnixProfile g = GetPrimaryGroup();
                    if (g != null && g.Group != null && User != null)
                    {
                        DirectoryEntry grpEntry = g.Group.GetDirectoryEntry();
                        DirectoryEntry userEntry = User.GetDirectoryEntry();
                        Util.Validation.ValidateGroupMembership(grpEntry, userEntry);
                    }
                }
            }
			
			// A user without a user principal name is only logged, unless the user is in a
			// different forest from the zone, in which case validation fails.
			if (this.User != null)
            {
                DirectoryEntry userEntry = this.User.GetDirectoryEntry();
                if (string.IsNullOrEmpty(CimsDataObject.GetUpn(userEntry)))
                {
                    Util.Trace.Warning("no upn for user: " + userEntry.Path);
                    if (DirectoryServices.IsOnDifferentForest(userEntry, Zone.GetDirectoryEntry(), m_cims.GetConnection()))
                    {
                        throw new ApplicationException(String.Format("The user is not allowed in zone because no user logon name (User Principal Name) was set for the corresponding Active Directory user account '{0}'.", DirectoryServices.GetCanonicalNameFromDN(userEntry.Path)));
                    }
                }
            }
        }

        /// <summary>
        /// Writes pending state in a fixed order. An existing profile that has become empty is
        /// removed first, then a profile marked for deletion is removed. Otherwise the object is
        /// created if missing and the changed fields are written. Group membership is added next,
        /// the entry is committed, and the zone's next-UID counter is advanced.
        /// </summary>
        public void Commit()
        {
            // flag about view change
            bool isProfileCreated = false;

            // clean up a null UnixUserProfile object
            bool isEmptyProfile = IsEmptyProfile();

            DirectoryEntry entry = InternalDirectoryEntry;

            // A path that could not be bound means the object cannot be reached, so committing
            // stops here instead of creating a duplicate.
            if (entry == null && m_path != null)
            {
                throw new ApplicationException("Failed to get DirectoryEntry of user profile: " + m_path);
            }

            // An existing profile with no own values is removed without an audit record; m_path is
            // cleared as well, so ADsPath and later bind attempts see an unbound profile.
            if (entry != null && isEmptyProfile && !m_isMarkedDelete)
            {
                // only unset the UNIX profile
                DirectoryEntryEx.Remove(entry);
                entry.Dispose();
                InternalDirectoryEntry = null;
                m_path = null;
            }

            // Removal for deletion is audited: success is logged before disposal, and failure is
            // logged and rethrown.
            if (entry != null && m_isMarkedDelete)
            {
                try
                {
                    DirectoryEntryEx.Remove(entry);
                    LogSuccessEvent(DcAuditTrail.OpType.Delete);
                    entry.Dispose();
                    InternalDirectoryEntry = null;
                }
                catch (Exception e)
                {
                    LogFailureEvent(DcAuditTrail.OpType.Delete, e.Message);
                    throw;
                }
            }
            else
            {
                // handle create or modify profile
                HierarchicalZoneComputer computer = InternalComputer as HierarchicalZoneComputer;
                // The schema decides which layout is written; it comes from the computer when
                // there is one, otherwise from the zone.
                ZoneSchema schema = computer != null ? computer.Schema : Zone.Schema;
                // Set by GetAvailableUnixUserCn when a new object is created; a value above zero
                // means the user already has a profile here and this one becomes secondary.
                int index = 0;

                if (!isEmptyProfile)
                {
                    bool isNewProfile = (entry == null);

                    // Handle create object first
                    if (entry == null)
                    {
                        // Create linked AD user to build change
                        if (m_user == null)
                        {
                            // Creation needs the user object set directly on the profile; the lazy
                            // User property is not used here.
                            throw new ApplicationException("Corresponding IUser object not found");
                        }

                        DirectoryEntry user = m_user.GetDirectoryEntry();
                        DirectoryEntry containerEntry = computer != null ? 
                                                        computer.InternalUsersContainer : 
                                                        m_zone.GetUsersContainer();

                        // The CN is picked by the session so it does not collide with existing
                        // profiles of the same user; the index it returns also marks the profile
                        // as secondary.
                        string cn = computer != null ?
                                    DirectoryServices.GetCNFromName(m_cims.GetAvailableUnixUserCn(computer, user, out index)) :
                                    DirectoryServices.GetCNFromName(m_cims.GetAvailableUnixUserCn(m_zone, user, out index));
                        m_is2nd = (index > 0);

                        try
                        {
                            // The object is created and committed at once with only its class; the
                            // version marker, link and data are set afterwards and saved by the
                            // later CommitChanges.
                            DirectoryEntry e = containerEntry.Children.Add(cn, ADOBJECT_SCHEMA_CLASS);
                            DirectoryEntryEx.CommitChanges(e);

                            LogSuccessEvent(DcAuditTrail.OpType.Create);

                            InternalDirectoryEntry = entry = e;
                        }
                        catch (COMException e)
                        {
                            // The code treats this COM error code as a name already in use: it
                            // logs the failure and throws ObjectAlreadyExistsException with the
                            // container's canonical name. Other COM errors are logged and
                            // rethrown.
                            if (e.ErrorCode == unchecked((int)0x80071392))
                            {
                                // throws aleady exists exception
                                string err = string.Format("An attempt was made to add an object to the directory '{0}' with a name '{1}' that is already in use.",
                                                                        DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(containerEntry.Path)),
                                                                    m_name);
                                LogFailureEvent(DcAuditTrail.OpType.Create, err);
                                throw new ObjectAlreadyExistsException(m_name, DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(containerEntry.Path)), err);
                            }
                            else
                            {
                                LogFailureEvent(DcAuditTrail.OpType.Create, e.Message);
                                throw;
                            }
                        }
                        catch (Exception e)
                        {
                            LogFailureEvent(DcAuditTrail.OpType.Create, e.Message);
                            throw;
                        }

                        // It isn't correct to add posixUser to serviceConnectionPoint in other forest
                        // because of schema version mismatched.
                        if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            string usersDomain = DirectoryServices.GetDomainNameFromDN(containerEntry.Path);
                            // The auxiliary class is added and committed right away, before any
                            // posix attribute is set on the new object.
                            if (!m_cims.Session.GetForest(usersDomain).IsSupportStaticRfc2307Zone(m_cims.Session))
                            {
                                DirectoryEntryEx.GetProperties(entry, "objectClass").Add(ADOBJECT_SCHMEA_CLASS_AUXILIARY);
                                DirectoryEntryEx.CommitChanges(entry);
                            }
                        }

                        // Changed to Server to Server
                        string userServer = DirectoryServices.GetServer(user);
                        string profileServer = DirectoryServices.GetServer(entry);

                        // isForeign: set according to the server that we are bound to and not the 
                        // ad user searched from the Global Catalog
                        m_isForeign = DirectoryServices.IsOnDifferentForest(userServer, m_cims.GetConnection(userServer),
                                                                            profileServer, m_cims.GetConnection(profileServer));

                        // A schema other than the two known ones gets a null marker, which
                        // GetNssProperty would later reject as unknown.
                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value =
                            (schema == ZoneSchema.DALRIVIK_RFC_2307_3) ? CURRENT_RFC_VERSION_STRING :
                            (schema == ZoneSchema.Dynamic_Schema_5_0) ? CURRENT_STD_VERSION_STRING :
                            null;

                        CimsData data = new CimsData(DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA));
                        // The link to the AD user is stored in keywords; a foreign user also gets
                        // "foreign" and "upn" entries so it can be identified from the other
                        // forest.
                        data[ATTRIBUTE_USER_OBJECT].Value = CimsDataObject.GetDirectoryObjectIdentifier(user);
                        if (m_isForeign)
                        {
                            data["foreign"].Value = m_isForeign.ToString();
                            string upn = CimsDataObject.GetUpn(user);
                            data["upn"].Value = upn;
                        }

                        // CimsData changes reach the directory only when GetData is written back
                        // to keywords, which is why every keywords change below repeats this
                        // assignment.
                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();

                        // Doubles as the flag for "changes to commit", so the membership and
                        // commit steps below also run for a newly created object with no dirty
                        // fields.
                        isProfileCreated = true;
                    }

                    // Update internal information
                    if (m_isScpDirty)
                    {
                        // Field updates compare the pending values with what the entry holds now
                        // and write only differences, clearing an attribute when the new value is
                        // null or empty.
                        CimsData data = new CimsData(DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA));

                        // Get existing profile
                        string existingName = null;
                        string existingShell = null;
                        string existingHome = null;
                        string existingGecos = null;
                        long? existingUid = null;
                        long? existingGid = null;
                        bool? existingAutoprivate = null;
                        // For a newly created object this reads back the marker set above, so the
                        // loader picks the same layout that is about to be written.
                        GetNssProperty(entry,
                            ref existingName,
                            ref existingUid,
                            ref existingGid,
                            ref existingAutoprivate,
                            ref existingHome,
                            ref existingShell,
                            ref existingGecos);

                        // handle alternate uid
                        if (index > 0)
                        {
                            data[ATTRIBUTE_ALT_IDX].Value = String.Format("{0:D}", index);
                            data[ATTRIBUTE_ALT_GUID].Value = Guid.NewGuid().ToString();
                            DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        }

                        // Need to set cims:login/cims:uid pair for version 4 RFC2307 extension support
                        if (existingName != m_name)
                        {
                            if (schema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                data[ATTRIBUTE_LOGIN].Value = m_name;
                                DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                            }
                            else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                if (!string.IsNullOrEmpty(m_name))
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_NAME).Value = m_name;
                                }
                                else
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_NAME).Clear();
                                }
                            }

                            isProfileCreated = true;
                        }
                        // A null uid in the standard layout is stored through CimsData as it
                        // stands; in the RFC layout the attribute is cleared.
                        if (existingUid != m_uid)
                        {
                            if (schema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                data[ATTRIBUTE_UID].Value = m_uid;
                                DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                            }
                            else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                if (m_uid != null)
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_UID).Value = (int)m_uid;
                                }
                                else
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_UID).Clear();
                                }
                            }

                            isProfileCreated = true;
                        }
                        if (existingShell != m_shell)
                        {
                            if (schema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                data[ATTRIBUTE_SHELL].Value = m_shell;
                                DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                            }
                            else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                if (!String.IsNullOrEmpty(m_shell))
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_SHELL).Value = m_shell;
                                }
                                else
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_SHELL).Clear();
                                }
                            }
                            isProfileCreated = true;
                        }
                        // Auto-private and gid are compared together because in storage they share
                        // one slot: auto-private is written as the GID_AUTO_PRIVATE sentinel,
                        // otherwise the stored gid.
                        if (existingAutoprivate != m_autoprivate || existingGid != m_gid)
                        {
                            if (schema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                if (m_autoprivate != null)
                                {
                                    if ((bool)m_autoprivate)
                                    {
                                        data[ATTRIBUTE_GID].Value = GID_AUTO_PRIVATE;
                                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                                    }
                                    else
                                    {
                                        data[ATTRIBUTE_GID].Value = m_gid;
                                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                                    }
                                }
                                else
                                {
                                    data[ATTRIBUTE_GID].Value = m_gid;
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                                }
                            }
                            else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                if (m_autoprivate != null)
                                {
                                    if ((bool)m_autoprivate)
                                    {
                                        // The unchecked cast writes -2147483648, which has the
                                        // same 32-bit pattern as GID_AUTO_PRIVATE (0x80000000).
                                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_GID).Value = unchecked((int)GID_AUTO_PRIVATE);
                                    }
                                    else if (m_gid != null)
                                    {
                                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_GID).Value = (int)m_gid;
                                    }
                                    else
                                    {
                                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_GID).Clear();
                                    }
                                }
                                else
                                {
                                    if (m_gid != null)
                                    {
                                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_GID).Value = (int)m_gid;
                                    }
                                    else
                                    {
                                        DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_GID).Clear();
                                    }
                                }
                            }
                            isProfileCreated = true;
                        }
                        if (existingHome != m_homeDirectory)
                        {
                            if (schema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                data[ATTRIBUTE_HOME].Value = m_homeDirectory;
                                DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                            }
                            else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                if (!string.IsNullOrEmpty(m_homeDirectory))
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY).Value = m_homeDirectory;
                                }
                                else
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY).Clear();
                                }
                            }
                            isProfileCreated = true;
                        }
                        if (existingGecos != m_gecos)
                        {
                            if (schema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                data[ATTRIBUTE_GECOS].Value = m_gecos;
                                DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                            }
                            else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                if (!string.IsNullOrEmpty(m_gecos))
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_GECOS).Value = m_gecos;
                                }
                                else
                                {
                                    DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_USER_GECOS).Clear();
                                }
                            }
                            isProfileCreated = true;
                        }
                    }

                    // Membership is handled only when something was created or changed; AddMember
                    // failures of the two caught types are logged and do not stop the commit.
                    if (isProfileCreated)
                    {
                        // Handle the case to add membership
                        if (this.Zone.MustMaintainADGroupMembership)
                        {
                            IGroupUnixProfile g = GetPrimaryGroup();
                            if (g != null && g.Group != null && User != null)
                            {
                                DirectoryEntry grpEntry = g.Group.GetDirectoryEntry();
                                DirectoryEntry userEntry = User.GetDirectoryEntry();

                                Util.Trace.Information("Adding user '{0}' as member of group '{1}'",
                                                       (userEntry == null ? "null" : userEntry.Path),
                                                       (grpEntry == null ? "null" : grpEntry.Path));
                                try
                                {
                                    DirectoryServices.AddMember(grpEntry, userEntry, m_cims.GetConnection());
                                }
                                catch (ApplicationException e)
                                {
                                    Util.Trace.Warning("Failed to add user to group", e);
                                }
                                catch (Zalmevik.SolraFen.Util.UnwillingProcessRequestException e)
                                {
                                    Util.Trace.Warning("Failed to add user to group", e);
                                }
                            }
                        }

                        try
                        {
                            // An update is audited only for an existing profile, since creation
                            // was audited when the object was added; the dirty flag is cleared
                            // only after a successful commit.
                            DirectoryEntryEx.CommitChanges(entry);

                            if (!isNewProfile)
                            {
                                LogSuccessEvent(DcAuditTrail.OpType.Update);
                            }
                            m_isScpDirty = false;
                        }
                        catch (Exception e)
                        {
                            if (!isNewProfile)
                            {
                                LogFailureEvent(DcAuditTrail.OpType.Update, e.Message);
                            }

                            throw;
                        }

                        // Handle NextuniqueUid
                        if (IsUidDefined && m_zone.UseNextUid)
                        {
                            if (m_zone.IsWritable)
                            {
                                if (m_zone.NextUID == UserId)
                                {
                                    // This utilizes the unix user uid
                                    m_zone.NextUID = UserId + 1;
                                    m_zone.Commit();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a fresh entry obtained through a base-scope search on the bound object, or null
        /// when the profile is unbound or the search finds nothing.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            DirectoryEntry entry = InternalDirectoryEntry;

            if (entry == null)
            {
                return null;
            }

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(entry))
            {
                searcher.SearchScope = SearchScope.Base;
                SearchResult result = searcher.FindOne();

                return result == null ? null : result.GetDirectoryEntry();
            }
        }
        /// <summary>
        /// Cached answer to whether the linked AD user is missing. A loaded user means not
        /// orphaned. With a cache, the parent link is checked against the cache. Without one, a SID
        /// search decides, except for MIT profiles, which stay not orphaned.
        /// </summary>
        public bool IsOrphan
        {
            get
            {
                if (m_isOrphan != null)
                {
                    return (bool)m_isOrphan;
                }

                if (m_user != null)
                {
                    m_isOrphan = false;
                    return false;
                }

                string parentLink = null;
                EffectiveCache cache = CacheSession.Cache;
                if (cache != null)
                {
                    if (m_de != null)
                    {
                        CimsData data = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));
                        parentLink = data[ATTRIBUTE_USER_OBJECT].Value as string;
                    }
                    else if (!string.IsNullOrEmpty(m_parentLink))
                    {
                        parentLink = m_parentLink;
                    }
                    else
                    {
                        DirectoryEntry entry = InternalDirectoryEntry;
                        if (entry != null)
                        {
                            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA));
                            parentLink = data[ATTRIBUTE_USER_OBJECT].Value as string;
                        }
                    }

                    // No parent link counts as not orphaned in the cache branch.
                    m_isOrphan = false;
                    if (!string.IsNullOrEmpty(parentLink))
                    {
                        m_isOrphan = cache.IsNotExist(parentLink);
                    }
                }
                else
                {
                    m_isOrphan = false;
                    DirectoryEntry entry = InternalDirectoryEntry;
                    // A stored path that cannot be bound throws, matching Commit's behaviour.
                    if (entry == null && m_path != null)
                    {
                        throw new ApplicationException("Failed to get DirectoryEntry of user profile: " + m_path);
                    }
                    if (entry == null)
                    {
                        return true;
                    }

                    CimsData data = new CimsData(DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DATA));
                    parentLink = data[ATTRIBUTE_USER_OBJECT].Value as string;

                    // Search errors of the two caught types are logged and leave the result as not
                    // orphaned.
                    if (Type != UserUnixProfileType.MIT)
                    {
                        try
                        {
                            m_isOrphan = (m_cims.SearchBySid(parentLink) == null);
                        }
                        catch (COMException e)
                        {
                            Util.Trace.Warning("IsOrphan search for sid error", e);
                        }
                        catch (ApplicationException e)
                        {
                            Util.Trace.Warning("IsOrphan search for sid error", e);
                        }
                    }
                }

                return (bool)m_isOrphan;
            }
        }

        public bool IsForeign
        {
            get
            {
                return m_isForeign;
            }
        }
		
        /// <summary>
        /// Always false for this profile type.
        /// </summary>
        public bool IsSFU
        {
            get
            {
                // Legacy API compatibility
                return false;
            }
        }
		
		public Cims Cims
        {
            get
            {
                return m_cims;
            }
        }

        /// <summary>
        /// Takes the server from the bound entry's path, else from the unbound path, else returns
        /// null; this never triggers a bind.
        /// </summary>
        public string PreferredServer
        {
            get
            {
                string pref = null;
                if (m_de != null && !string.IsNullOrEmpty(m_de.Path))
                {
                    pref = DirectoryServices.GetServer(m_de.Path);
                }
                else if (!string.IsNullOrEmpty(m_path))
                {
                    pref = DirectoryServices.GetServer(m_path);
                }
                
                return pref;
            }
        }
        #endregion

        #region IHierarchicalUser specific
        
        //new internal methods in hierarchical user version
        internal bool IsAdUserLoaded()
        {
            return m_user != null;
        }

        /// <summary>
        /// Lets the caller supply the AD user, so User and BindUser skip their lookups.
        /// </summary>
        internal void AssignUser(IUser user)
        {
            m_user = user;
        }
        /// <summary>
        /// Uses the stored parent link when present; once the entry is bound that link has been
        /// cleared, so the SID is read from the entry's keywords instead.
        /// </summary>
        internal string GetUserSid()
        {
            string sid = null;
            if (!String.IsNullOrEmpty(m_parentLink))
            {
                sid = m_parentLink;
            }
            else
            {
                CimsData data = new CimsData(DirectoryEntryEx.GetProperties(InternalDirectoryEntry, ADOBJECT_ATTRIBUTE_DATA));
                sid = data[ATTRIBUTE_USER_OBJECT].Value as string;
            }
            return sid;
        }

        /// <summary>
        /// Without a user, loads it through GetUser with the user's required attributes plus any
        /// extra names, without duplicates; with a user already present, asks it to rebind with the
        /// extra names only.
        /// </summary>
        internal void BindUser(string[] propertiesToLoad)
        {
            if (m_user == null)
            {
                List<string> properties = new List<string>(Zalmevik.SolraFen.API.User.RequiredAttributes);

                if (propertiesToLoad != null)
                {
                    foreach (string s in propertiesToLoad)
                    {
                        if (!properties.Contains(s))
                        {
                            properties.Add(s);
                        }
                    }
                }

                DirectoryEntry entry = InternalDirectoryEntry;
                if (entry != null)
                {
                    m_user = GetUser(entry, properties.ToArray());
                }
            }
            else
            {
                ((User)m_user).BindDirectoryEntry(propertiesToLoad);
            }
        }

        /// <summary>
        /// Finds, once, whether the profile lives under a computer. The flag is set before the
        /// lookup, so a failed or negative result is not retried. The DN two levels up is checked
        /// as a computer zone, and both the check and the computer are kept in the effective cache
        /// under the LDAP path.
        /// </summary>
        IHierarchicalZoneComputer InternalComputer
        {
            get
            {
                if (m_computer == null && !m_isComputerBound)
                {
                    m_isComputerBound = true;

                    // try to find the computer from path
                    string dn = string.IsNullOrEmpty(m_path) ?
                                    null : DirectoryServices.GetDNFromLdapPath(m_path);
                    if (string.IsNullOrEmpty(dn))
                    {
                        DirectoryEntry entry = InternalDirectoryEntry;
                        dn = entry == null ? 
                                    null : (string)DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_DN).Value;
                    }

                    if (!string.IsNullOrEmpty(dn))
                    {
                        string computerDn = DirectoryServices.GetParentDN(
                                                DirectoryServices.GetParentDN(dn));

                        // find the zone of specified computer
                        string ldap = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(computerDn)), computerDn);
                        EffectiveCache cache = CacheSession.Cache;
                        // The cache's IsComputerZone map answers without touching the directory;
                        // null means unknown and leads to a directory check.
                        bool? isComputer = (cache != null && cache.IsComputerZone.ContainsKey(ldap)) ? (bool?)cache.IsComputerZone[ldap] : null;
                        if (isComputer == null)
                        {
                            // not found in cache - search in AD
                            DirectoryEntry computerEntry = new DirectoryEntryEx(ldap, m_cims.UserName, m_cims.Password);
                            isComputer = HierarchicalZoneComputer.IsComputerZone(computerEntry);
                            if (cache != null)
                            {
                                cache.IsComputerZone.Add(ldap, isComputer.Value);
                            }
                            if (isComputer.Value)
                            {
                                m_computer = HierarchicalZoneComputer.GetComputerByComputerZone(m_cims, computerEntry);
                                if (cache != null)
                                {
                                    cache.Computers.Add(ldap, (HierarchicalZoneComputer)m_computer);
                                }
                            }
                        }
                        else if (isComputer.Value)
                        {
                            // A cached positive answer with no cached computer leaves m_computer
                            // null.
                            if (cache.Computers.ContainsKey(ldap))
                            {
                                m_computer = cache.Computers[ldap];
                            }
                        }
                    }
                }

                return m_computer;
            }
        }

        public IHierarchicalZoneComputer GetComputer()
        {
            return InternalComputer;
        }

        IHierarchicalZone IHierarchicalUser.Zone
        {
            get
            {
                return Zone;
            }
        }

        /// <summary>
        /// When not known from load or creation, the profile counts as secondary if a primary
        /// profile with the same parent link exists in its container.
        /// </summary>
        public bool IsSecondary
        {
            get
            {
                if (m_is2nd == null)
                {
                    HierarchicalZoneComputer mz = GetComputer() as HierarchicalZoneComputer;
                    if (mz != null)
                    {
                        m_is2nd = (FindPrimaryUser(mz, m_parentLink) != null);
                    }
                    else
                    {
                        m_is2nd = (FindPrimaryUser(this.Zone, m_parentLink) != null);
                    }
                }

                return (bool)m_is2nd;
            }
        }

        public string Gecos
        {
            get
            {
                return m_gecos;
            }

            set
            {
                m_gecos = value;

                m_isScpDirty = true;
            }
        }

        /// <summary>
        /// Throws when no auto-private setting is stored. Setting a different value marks the
        /// profile dirty; turning it off also discards the own gid, so a group must be set again or
        /// inherited.
        /// </summary>
        public bool IsUseAutoPrivateGroup
        {
            get
            {
                if (m_autoprivate == null)
                {
                    throw new InvalidOperationException();
                }

                return (bool)m_autoprivate;
            }

            set
            {
                if (m_autoprivate == null || (bool)m_autoprivate != value)
                {
                    m_autoprivate = value;

                    if (value == false && m_gid != null)
                    {
                        m_gid = null;
                    }

                    m_isScpDirty = true;
                }
            }
        }

        /// <summary>
        /// Reports whether auto-private is stored. Only false may be assigned, which forgets the
        /// setting; unlike SetIsPropertyDefined this does not set m_isScpDirty.
        /// </summary>
        public bool IsUseAutoPrivateGroupDefined
        {
            get
            {
                return (m_autoprivate != null);
            }

            set
            {
                if (value)
                {
                    throw new InvalidOperationException("Call IsUseAutoPrivateGroup to set the value directly.");
                }

                m_autoprivate = null;
            }
        }

        /// <summary>
        /// The own setting wins over the inherited one; it throws when neither exists.
        /// </summary>
        public bool EffectiveIsUseAutoPrivateGroup
        {
            get
            {
                bool? result = m_autoprivate != null ? m_autoprivate :
                               m_effectiveAutoprivate != null ? m_effectiveAutoprivate : null;

                if (result == null)
                {
                    throw new InvalidOperationException();
                }

                return (bool)result;
            }
        }

        public bool IsEffectiveUseAutoPrivateGroupDefined
        {
            get
            {
                return (m_autoprivate != null || m_effectiveAutoprivate != null);
            }
        }

        /// <summary>
        /// Shared setter for the Is...Defined properties: true is rejected, because a value is
        /// defined by assigning it; false runs the clear action and marks the profile dirty so
        /// Commit removes the stored value.
        /// </summary>
        void SetIsPropertyDefined(bool isDefined, PropertyClear clean)
        {
            //
            // Only accept the flag to set to false.
            // The value will be set to true when a related effective value is provided.
            //
            if (isDefined)
            {
                throw new InvalidOperationException();
            }
            {
                // Clear the value if it's not yet applied back to AD
                if (clean != null)
                {
                    clean();
                    m_isScpDirty = true; // Value changed, flag to write back to AD later
                }
            }
        }

        /// <summary>
        /// Empty strings count as undefined, matching how Commit clears empty values.
        /// </summary>
        public bool IsNameDefined
        {
            get
            {
                return !string.IsNullOrEmpty(m_name);
            }

            set
            {
                SetIsPropertyDefined( value,
                                        delegate()
                {
                    m_name = null;
                });
            }
        }

        public bool IsUidDefined
        {
            get
            {
                return m_uid != null;
            }

            set
            {
                SetIsPropertyDefined( value,
                                        delegate()
                {
                    m_uid = null;
                });
            }
        }

        /// <summary>
        /// A primary group is defined by auto-private with a uid, or by an explicit gid; the
        /// short-circuit calls IsUseAutoPrivateGroup only when a setting exists, so it cannot throw
        /// here.
        /// </summary>
        public bool IsPrimaryGroupDefined
        {
            get
            {
                return ((IsUseAutoPrivateGroupDefined && IsUseAutoPrivateGroup && IsUidDefined) ||
                        m_gid != null);
            }

            set
            {
                SetIsPropertyDefined( value,
                                        delegate()
                {
                    m_gid = null;
                });
            }
        }

        public bool IsHomeDirectoryDefined
        {
            get
            {
                return !string.IsNullOrEmpty(m_homeDirectory);
            }

            set
            {
                SetIsPropertyDefined( value,
                                        delegate()
                {
                    m_homeDirectory = null;
                });
            }
        }

        public bool IsShellDefined
        {
            get
            {
                return !string.IsNullOrEmpty(m_shell);
            }

            set
            {
                SetIsPropertyDefined( value,
                                        delegate()
                {
                    m_shell = null;
                });
            }
        }

        public bool IsGecosDefined
        {
            get
            {
                return !String.IsNullOrEmpty(m_gecos);
            }

            set
            {
                SetIsPropertyDefined( value,
                                        delegate()
                {
                    m_gecos = null;
                });
            }
        }

        public bool IsProfileStateDefined
        {
            get
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }

            set
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
        }

        /// <summary>
        /// Clears the own name, uid, gid, home, shell and gecos so these come from parent zones;
        /// auto-private is kept. If nothing else is stored, the next Commit removes the object as
        /// empty.
        /// </summary>
        public void InheritFromParent()
        {
            m_name = null;
            m_uid = null;
            m_gid = null;
            // Don't inherit from parent with autoprivate, which is not supported on Linux.
            // If the value is set by admin, it won't be changed.
            m_homeDirectory = null;
            m_shell = null;
            m_gecos = null;

            m_isScpDirty = true;
        }

        /// <summary>
        /// Fills still-null effective values from another profile; unlike RetrieveEffective it
        /// records no source zone. The group is taken only when neither an effective auto-private
        /// setting nor an effective gid exists yet.
        /// </summary>
        internal void InheritFromProfile(IHierarchicalUser profile)
        {
            if (m_effectiveName == null && profile.IsNameDefined)
            {
                m_effectiveName = profile.Name;
            }

            if (m_effectiveUid == null && profile.IsUidDefined)
            {
                m_effectiveUid = profile.UserId;
            }

            if (m_effectiveAutoprivate == null && m_effectiveGid == null)
            {
                if (profile.IsUseAutoPrivateGroupDefined)
                {
                    m_effectiveAutoprivate = profile.IsUseAutoPrivateGroup;
                }

                // An explicit primary group is copied only when auto-private is off or unknown;
                // copying one sets effective auto-private to false.
                if (m_effectiveAutoprivate == null ||
                    (m_effectiveAutoprivate != null && (bool)m_effectiveAutoprivate == false))
                {
                    if (profile.IsPrimaryGroupDefined)
                    {
                        m_effectiveGid = profile.PrimaryGroup;
                        m_effectiveAutoprivate = false;
                    }
                }
            }

            if (m_effectiveGecos == null && profile.IsGecosDefined)
            {
                m_effectiveGecos = profile.Gecos;
            }

            if (m_effectiveHome == null && profile.IsHomeDirectoryDefined)
            {
                m_effectiveHome = profile.HomeDirectory;
            }

            if (m_effectiveShell == null && profile.IsShellDefined)
            {
                m_effectiveShell = profile.Shell;
            }
        }
        
        /// <summary>
        /// Continues the parent walk from where it stopped, using whatever EffCache was last set.
        /// </summary>
        public void ResolveEffectiveProfile()
        {
            FindEffectiveValue();
        }

		/// <summary>
		/// The own value wins when it is non-empty; otherwise the inherited one, which may be null.
		/// </summary>
		public string EffectiveName
        {
            get
            {
                return string.IsNullOrEmpty(m_name) ? m_effectiveName : m_name;
            }
        }

        /// <summary>
        /// Own uid first, then the inherited one; throws when neither is known.
        /// </summary>
        public Int64 EffectiveUid
        {
            get
            {
                Nullable<Int64> result = m_uid != null ? m_uid :
                                         m_effectiveUid != null ? m_effectiveUid : null;

                if (result == null)
                {
                    throw new InvalidOperationException();
                }

                return (Int64)result;
            }
        }

        /// <summary>
        /// Order of preference: auto-private (own, then inherited) with a known uid gives the uid;
        /// then the own gid; then the inherited gid. For example, own auto-private true and uid
        /// 1001 give 1001. It throws when nothing applies.
        /// </summary>
        public Int64 EffectivePrimaryGroup
        {
            get
            {
                Nullable<Int64> result = m_autoprivate != null && (bool)m_autoprivate && m_effectiveUid != null ? EffectiveUid :
                                         m_effectiveAutoprivate != null && (bool)m_effectiveAutoprivate && m_effectiveUid != null ? EffectiveUid :
                                         m_gid != null ? m_gid :
                                         m_effectiveGid != null ? m_effectiveGid : null;

                if (result == null)
                {
                    throw new InvalidOperationException();
                }

                return (Int64)result;
            }
        }

        public string EffectiveHomeDirectory
        {
            get
            {
                return string.IsNullOrEmpty(m_homeDirectory) ? m_effectiveHome : m_homeDirectory;
            }
        }

        public string EffectiveShell
        {
            get
            {
                return string.IsNullOrEmpty(m_shell) ? m_effectiveShell : m_shell;
            }
        }

        public string EffectiveGecos
        {
            get
            {
                return string.IsNullOrEmpty(m_gecos) ? m_effectiveGecos : m_gecos;
            }
        }

        /// <summary>
        /// Not applicable to this profile type; it throws.
        /// </summary>
        public UserProfileState EffectiveProfileState
        {
            get
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
        }

        public bool IsEffectiveNameDefined
        {
            get
            {
                return (!string.IsNullOrEmpty(m_name) || !string.IsNullOrEmpty(m_effectiveName));
            }
        }

        public bool IsEffectiveUidDefined
        {
            get
            {
                return (m_uid != null || m_effectiveUid != null);
            }
        }

        /// <summary>
        /// Goes through the interface view for the two Is...Defined checks; the short-circuit keeps
        /// EffectiveIsUseAutoPrivateGroup from throwing when no setting exists.
        /// </summary>
        public bool IsEffectivePrimaryGroupDefined
        {
            get
            {
                IHierarchicalUser user = this;
                return ((user.IsEffectiveUseAutoPrivateGroupDefined && EffectiveIsUseAutoPrivateGroup && user.IsEffectiveUidDefined) ||
                        m_gid != null || m_effectiveGid != null);
            }
        }

        public bool IsEffectiveHomeDirectoryDefined
        {
            get
            {
                return (!string.IsNullOrEmpty(m_homeDirectory) || !string.IsNullOrEmpty(m_effectiveHome));
            }
        }

        public bool IsEffectiveShellDefined
        {
            get
            {
                return (!string.IsNullOrEmpty(m_shell) || !string.IsNullOrEmpty(m_effectiveShell));
            }
        }

        public bool IsEffectiveGecosDefined
        {
            get
            {
                return (!string.IsNullOrEmpty(m_gecos) || !string.IsNullOrEmpty(m_effectiveGecos));
            }
        }

        public bool IsEffectiveProfileStateDefined
        {
            get
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
        }

        /// <summary>
        /// Each zone getter returns the zone that supplied the matching effective value, or null
        /// when the value is the profile's own, came from InheritFromProfile, or was not found.
        /// </summary>
        public IHierarchicalZone EffectiveNameZone
        {
            get
            {
                return m_effNameZone;
            }
        }

        public IHierarchicalZone EffectiveUidZone
        {
            get
            {
                return m_effUidZone;
            }
        }

        public IHierarchicalZone EffectivePrimaryGroupZone
        {
            get
            {
                return m_effGidZone;
            }
        }

        public IHierarchicalZone EffectiveGecosZone
        {
            get
            {
                return m_effGecosZone;
            }
        }

        public IHierarchicalZone EffectiveHomeDirectoryZone
        {
            get
            {
                return m_effHomeZone;
            }
        }

        public IHierarchicalZone EffectiveShellZone
        {
            get
            {
                return m_effShellZone;
            }
        }

        public IHierarchicalZone EffectiveProfileStateZone
        {
            get
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
        }

        //
        // Role management support
        //
        Azman.RoleAssignment GetExplicitAssignment()
        {
            // Finds the user's explicitly assigned role in the zone's store: within the computer's
            // scope when the profile is computer-bound, otherwise among global assignments. It
            // returns null when the zone has no store.
            Azman.RoleAssignment asg = null;
            Zone z = Zone as Zone;
            if (z == null)
            {
                throw new ApplicationException("Failed to get the containing zone");
            }

            Azman.Store store = null;
            // An ApplicationException from GetDzStore leaves store null, so the method returns
            // null.
            try
            {
                // exception if not yet enabled in v5.0 zones
                store = z.GetDzStore(false);
            }
            catch (ApplicationException)
            {
            }

            if (store != null)
            {
                IUser u = User;
                if (u == null)
                {
                    throw new ApplicationException("Failed to get the AD user");
                }

                Azman.Store.AssignmentFilter filter = store.GetAssignmentFilter().ExplicitlyAssignedToUser(
                                                                                    Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDNFromLdapPath(u.ADsPath)
                                                                            );
                IHierarchicalZoneComputer c = GetComputer();
                if (c != null)
                {
                    Azman.Scope s = ((HierarchicalZoneComputer)c).GetScope();
                    if (s != null)
                    {
                        asg = filter.InScope(s).FindOne();
                    }
                }
                else
                {
                    asg = filter.GlobalOnly().FindOne();
                }
            }

            return asg;
        }

        //
        // RoleManagement: AddUserRoleAssigment
        // 
        //      Add a new role assignment for this user
        //      in the computer or zone the user belongs to.
        //
        public IRoleAssignment AddUserRoleAssignment()
        {
            // Creates a role assignment for the user's DN in the computer when the profile is
            // computer-bound, otherwise in the zone; UserDn may be null for an orphan profile.
            IRoleAssignment assignment = null;

            if (InternalComputer != null)
            {
                assignment = Zalmevik.SolraFen.API.Dz.MzRoleAssignment.Create((Zalmevik.SolraFen.API.IComputer)(HierarchicalZoneComputer)InternalComputer,
                                                                                   null,
                                                                                   UserDn,
                                                                                   TrusteeType.User);
            }
            else
            {
                assignment = Zalmevik.SolraFen.API.Dz.HzRoleAssignment.Create((Zone)Zone,
                                                                                   null,
                                                                                   UserDn,
                                                                                   TrusteeType.User);
            }

            return assignment;
        }

        //
        // RoleManagement: GetUserAssignments
        //
        //      Return all role assigment for this user.
        //
        public IRoleAssignments GetUserRoleAssignments()
        {
            // if the zone is not set, treat as no assignment right now
            if (InternalComputer == null)
            {
                // Without a computer, a null zone field gives null instead of an empty collection.
                return m_zone == null ? null : Zalmevik.SolraFen.API.Dz.RoleAssignments.CreateHzUserAsgs((Zone)m_zone, UserDn);
            }
            else
            {
                return Zalmevik.SolraFen.API.Dz.RoleAssignments.CreateMzUserAsgs((HierarchicalZoneComputer)InternalComputer, UserDn);
            }
        }

        //
        // RoleManagement: GetUserAssigment
        //      Return the assignment in the giving role, null if not
        //      assigned
        //
        //      role - zone role
        //
        public IRoleAssignment GetUserRoleAssignment(IRole role)
        {
            // Returns the first assignment of the user in that role in the computer or zone, or
            // null when there is none or neither is known.
            if (role == null)
                throw new ArgumentNullException("role");

            Zalmevik.SolraFen.API.Dz.RoleAssignments asgs = InternalComputer != null ?
                Zalmevik.SolraFen.API.Dz.RoleAssignments.CreateMzUserAsgs((HierarchicalZoneComputer)InternalComputer, role, UserDn) : 
                m_zone != null ? Zalmevik.SolraFen.API.Dz.RoleAssignments.CreateHzUserAsgs((Zone)m_zone, role, UserDn) : null;

            IRoleAssignment asg = null;

            if (asgs != null)
            {
                foreach (object roleasg in asgs)
                {
                    asg = (IRoleAssignment)roleasg;
                    break;
                }
            }

            return asg;
        }

        public void ResolveEffectiveRoles(IHierarchicalZone zone)
        {
            // Only records the zone; the assignments are computed later by
            // GetEffectiveUserRoleAssignments.
            m_effectiveRightZone = zone;
        }

        public void ResolveEffectiveRoles(IHierarchicalZoneComputer computer)
        {
            m_effectiveRightComputer = computer;
        }

        /// <summary>
        /// Builds the effective role collection for the user's DN, preferring a recorded computer
        /// over a recorded zone; without a user DN, or with neither recorded, it returns an empty
        /// collection.
        /// </summary>
        public IRoleAssignments GetEffectiveUserRoleAssignments()
        {
            IRoleAssignments asgs;
            if (!string.IsNullOrEmpty(UserDn))
            {
                if (m_effectiveRightComputer != null)
                {
                    asgs = new EffectiveMzUserRolesCollection(m_effectiveRightComputer, UserDn, EffCache);
                }
                else if (m_effectiveRightZone != null)
                {
                    asgs = new EffectiveHzUserRolesCollection(m_effectiveRightZone, UserDn, EffCache);
                }
                else
                {
                    asgs = Zalmevik.SolraFen.API.Dz.RoleAssignments.CreateEmpty();
                }
            }
            else
            {
                asgs = Zalmevik.SolraFen.API.Dz.RoleAssignments.CreateEmpty();
            }

            return asgs;
        }

        /// <summary>
        /// Set by ResolveEffectiveProfile(EffectiveCache) and used for parent-zone lookups and the
        /// effective role collections.
        /// </summary>
        internal EffectiveCache EffCache { get; set; }

        /// <summary>
        /// A computer-bound profile starts at the computer's zone; any other starts at its own
        /// zone's parent, because its own values are already in the effective fields. The parent
        /// comes from EffCache when one is set.
        /// </summary>
        IHierarchicalZone GetFirstLookupZone()
        {
            if (InternalComputer != null)
            {
                return InternalComputer.Zone;
            }
            else
            {
                return EffCache == null ? this.Zone.Parent : EffCache.GetParentZone(this.Zone);
            }
        }

        /// <summary>
        /// Looks up this user's profile in the given zone and copies each value that is still null,
        /// recording the zone it came from. It stops without change when the AD user or the zone's
        /// profile cannot be found.
        /// </summary>
        void RetrieveEffective(IHierarchicalZone zone)
        {
            IUser u = this.User;
            if (u == null)
            {
                return;
            }

            IHierarchicalUser user = null;
            if (!zone.IsSFU)
            {
                string sid = null;
                if (m_de != null)
                {
                    CimsData data = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));
                    sid = data[ATTRIBUTE_USER_OBJECT].Value as string;
                }
                else if (!string.IsNullOrEmpty(m_parentLink))
                {
                    sid = m_parentLink;
                }

                // With a known SID the concrete Zone looks up the primary profile by it; otherwise
                // the zone matches by the user's directory entry.
                user = string.IsNullOrEmpty(sid) ?
                            zone.GetPrimaryUser(u.GetDirectoryEntry()) :
                            ((Zone)zone).GetPrimaryUser(u, sid);
            }
            else if (zone.IsHierarchical)
            {
                DirectoryEntry entry = u.GetDirectoryEntry();
                // For an SFU hierarchical zone the profile is the user object itself, used only
                // when its msSFU30NisDomain equals the zone's NIS domain.
                if (entry != null &&
                    object.Equals(DirectoryEntryEx.GetProperties(entry, "msSFU30NisDomain").Value, zone.NISDomain))
                {
                    user = new SfuUserUnixProfile(m_cims, entry);
                }
            }

            // then assign the effective information
            if (user == null)
            {
                // no profile found, terminate now
                return;
            }

            if (m_effectiveName == null && user.IsNameDefined)
            {
                m_effectiveName = user.Name;
                m_effNameZone = zone;
            }

            if (m_effectiveUid == null && user.IsUidDefined)
            {
                m_effectiveUid = user.UserId;
                m_effUidZone = zone;
            }

            if (m_effectiveAutoprivate == null && user.IsUseAutoPrivateGroupDefined)
            {
                m_effectiveAutoprivate = user.IsUseAutoPrivateGroup;
            }

            // When auto-private is resolved true and a uid is known, the effective gid becomes
            // that uid, e.g. uid 2000 gives gid 2000, so the next step does not overwrite it and
            // no gid zone is recorded.
            if (m_effectiveAutoprivate != null && (bool)m_effectiveAutoprivate && m_effectiveUid != null)
            {
                m_effectiveGid = m_effectiveUid;
            }

            if (m_effectiveGid == null && user.IsPrimaryGroupDefined)
            {
                m_effectiveGid = user.PrimaryGroup;
                m_effGidZone = zone;
            }

            if (m_effectiveGecos == null && user.IsGecosDefined)
            {
                m_effectiveGecos = user.Gecos;
                m_effGecosZone = zone;
            }

            if (m_effectiveHome == null && user.IsHomeDirectoryDefined)
            {
                m_effectiveHome = user.HomeDirectory;
                m_effHomeZone = zone;
            }

            if (m_effectiveShell == null && user.IsShellDefined)
            {
                m_effectiveShell = user.Shell;
                m_effShellZone = zone;
            }

            return;
        }

        /// <summary>
        /// The walk stops once all six values are known; auto-private does not have to be resolved.
        /// </summary>
        bool IsEffectiveCompleted()
        {
            // A profile is complete when name, UID, primary group,
            // gecos, home directory and shell are all resolved
            return (m_effectiveName != null &&
                    m_effectiveUid != null &&
                    m_effectiveGid != null &&
                    m_effectiveGecos != null &&
                    m_effectiveHome != null &&
                    m_effectiveShell != null);
        }

        /// <summary>
        /// Sets the cache before walking, so GetFirstLookupZone and later role queries use it.
        /// </summary>
        internal void ResolveEffectiveProfile(EffectiveCache cache)
        {
            EffCache = cache;
            FindEffectiveValue();
        }

        /// <summary>
        /// Each call visits one zone and then recurses on its parent. It stops for an orphan
        /// profile, at the top of the chain where the zone is null, or once every value is
        /// resolved. The cursor stays where it stopped until InitializeEffective resets it.
        /// </summary>
        void FindEffectiveValue()
        {
            // The first zone is computed only once per reset; later calls continue from the stored
            // cursor.
            m_lookupZone = (m_hasGotFirstLookupZone) ? m_lookupZone : GetFirstLookupZone();
            m_hasGotFirstLookupZone = true;

            if (IsOrphan)
            {
                return;
            }

            if (m_lookupZone == null)
            {
                return;
            }
            RetrieveEffective(m_lookupZone);

            if (IsEffectiveCompleted())
            {
                return;
            }

            // Moves the cursor before recursing, so a later ResolveEffectiveProfile call continues
            // above the zones already visited.
            IHierarchicalZone parent = m_lookupZone.Parent;
            m_lookupZone = parent;
            FindEffectiveValue();
        }
        #endregion
    }
}
