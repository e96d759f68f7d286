/*
 * Models the Unix profile of a directory user: its name, UID, primary GID, shell, home directory
 * and enabled flag. The profile is stored as a serviceConnectionPoint object in a zone's users
 * container, and extra key/value pairs live in its keywords attribute, parsed through CimsData. An
 * instance can come from a search result (path kept, binding deferred), from a bound
 * DirectoryEntry, or from a bare name for a profile not yet created. InternalDirectoryEntry binds
 * lazily, and most getters go through it. Setters only change fields and set m_isDirty, Validate
 * checks the pending values, and Commit writes them.
 */
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK30
{
    /// <summary>
    /// Exposed to COM with no generated class interface, so COM callers reach it only through
    /// IUserUnixProfile. Each instance holds a working copy of the profile values plus the
    /// m_isDirty and m_isMarkedDelete flags, which Commit reads to choose between delete, create
    /// and update.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class UserUnixProfile : IUserUnixProfile
    {
        // Current version number (string literal for convenience)
        internal const string CURRENT_VERSION_STRING = @"$CimsUserVersion3";

        // Current version number (integer literal for convenience)
        internal const int CURRENT_VERSION = 3;

        // AD object schema class
        internal const string ADOBJECT_SCHEMA_CLASS = "serviceConnectionPoint";
        /// <summary>
        /// On creation this class is added to objectClass only when the forest does not support
        /// static RFC 2307 zones; see Commit.
        /// </summary>
        internal const string ADOBJECT_SCHMEA_CLASS_AUXILIARY = "posixAccount";

        // AD Object attributes for user object

        // ACL : get user schema local attributes allowed granted to current login user
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_READ = "allowedAttributes";

        // ACL : get user schema local attributes allowed grant to current login user
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_WRITE = "allowedAttributesEffective";

        // AS parent: ger user schema local allowed child classes
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_CREATE =
            "allowedChildClassesEffective";

        // $CimsUserVersion3
        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";

        // user name
        internal const string ADOBJECT_ATTRIBUTE_OBJECT_NAME = "Name";
        /// <summary>
        /// The Unix values are kept in these named attributes on the profile object itself. They
        /// are read back through GetStringFromProperty or GetUnsignedNumberFromIntProperty.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_USER_NAME = "uid";
        internal const string ADOBJECT_ATTRIBUTE_USER_UID = "uidNumber";
        internal const string ADOBJECT_ATTRIBUTE_USER_GID = "gidNumber";
        internal const string ADOBJECT_ATTRIBUTE_USER_SHELL = "loginShell";
        internal const string ADOBJECT_ATTRIBUTE_USER_GECOS = "gecos";
        internal const string ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY = "unixHomeDirectory";
        /// <summary>
        /// managedBy holds the linked user's distinguished name. GetUser uses it as a fallback to
        /// the Data identifier, and IsOrphan treats any string value here as "not orphan".
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_USER_OBJECT = "managedBy";
        /// <summary>
        /// keywords carries the CimsData pairs used below: parentLink, unix_enabled, foreign, upn,
        /// altIndex and altGuid.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_DATA = "keywords";
        /// <summary>
        /// Read as a byte array in the search-result constructor to build m_id without binding the
        /// entry.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_OBJECTGUID = "objectGUID";
        internal const string ADOBJECT_ATTRIBUTE_DN = "distinguishedName";

        // AltGuid attribute name
        internal const string ATTRIBUTE_ALT_GUID = "altGuid";
        /// <summary>
        /// altIndex and altGuid are written into Data only when GetAvailableAltIndex returns a
        /// positive index during creation.
        /// </summary>
        internal const string ATTRIBUTE_ALT_IDX = "altIndex";
        /// <summary>
        /// This Data key holds the identifier from GetDirectoryObjectIdentifier. The user search
        /// filter also matches keywords against the text "parentLink:&lt;identifier&gt;".
        /// </summary>
        internal const string ATTRIBUTE_USER_OBJECT = "parentLink";

        // Attributes for User object in Data attribute
        internal const string ATTRIBUTE_USER_ENABLED = "unix_enabled";

        // Attributes we need
        internal static readonly string[] REQUIRED_ATTRIBUTES = new string[] {
                                                                                 ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
                                                                                 ADOBJECT_ATTRIBUTE_USER_NAME,
                                                                                 ADOBJECT_ATTRIBUTE_USER_UID,
                                                                                 ADOBJECT_ATTRIBUTE_USER_GID,
                                                                                 ADOBJECT_ATTRIBUTE_USER_SHELL,
                                                                                 ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY,
                                                                                 ADOBJECT_ATTRIBUTE_USER_OBJECT,
                                                                                 ADOBJECT_ATTRIBUTE_DATA,
                                                                                 ADOBJECT_ATTRIBUTE_OBJECTGUID,
                                                                                 ADOBJECT_ATTRIBUTE_DN
                                                                             };

        // Our Cims instance
        private Cims m_cims;

        // The DirectoryEntry object
        private DirectoryEntry m_de;

        // Corresponding zone object
        private IZone m_zone;

        // Corresponding user object
        private IUser m_user;

        // Indicate whether Commit is required
        private bool m_isDirty;

        // Indicate whether Delete is required
        private bool m_isMarkedDelete;

        // A GUID string that uniquely identifies this object
        private string m_id;

        // Corresponding properties
        private string m_name;
        /// <summary>
        /// -1 means "not defined". Validate rejects any negative value, and Commit writes the value
        /// as a 32-bit int.
        /// </summary>
        private long m_uid;
        private string m_shell;
        private string m_homeDirectory;
        /// <summary>
        /// -1 means "no primary group". GetPrimaryGroup skips the lookup for any negative value.
        /// </summary>
        private long m_gid;
        private bool m_isUnixEnabled;
        /// <summary>
        /// Read from the Data key "foreign" on load. On creation it is computed by comparing the
        /// forests of the user's server and the profile's server.
        /// </summary>
        private bool m_isForeign;
        /// <summary>
        /// True when the Data parentLink equals one fixed identifier string. It drives Type, and
        /// IsOrphan skips its SID search for that type.
        /// </summary>
        private bool m_isMitUser;
        /// <summary>
        /// Set only by the search-result constructor. While it is non-null and m_de is null, the
        /// profile is known by path but not yet bound. It is cleared once binding succeeds.
        /// </summary>
        private string m_path;
        /// <summary>
        /// Identifier copied from the search result's Data, so GetUserSid can answer without
        /// binding. Like m_path, it is cleared after binding.
        /// </summary>
        private string m_parentLink;

        // Constructor
        internal UserUnixProfile(Cims cims, IZone zone, IUser user, SearchResult result)
        {
            // No DirectoryEntry is opened here. The path is converted through GcToLdap and every
            // value is read straight from the result's properties, so binding waits until
            // InternalDirectoryEntry is first used.
            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_user = user;
            m_path = cims.GcToLdap(result.Path);
            m_isDirty = false;
            m_isMarkedDelete = false;

            // Parse Data attrubite
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_DATA));

            // Get GUID
            ResultPropertyValueCollection property = DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_OBJECTGUID);
            if (property != null && 0 < property.Count)
            {
                // The "B" format gives the 32 hex digits with hyphens inside braces. The ID getter
                // produces the same form from de.Guid.
                Guid guid = new Guid((byte[])property[0]);
                m_id = guid.ToString("B");
            }

            // Populate profile property values
            m_name = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_NAME), null);
            // A missing or unreadable uidNumber falls back to -1, the "undefined" marker that
            // Validate rejects.
            m_uid = DirectoryServices.GetUnsignedNumberFromIntProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_UID), -1);
            m_shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_SHELL), null);
            m_homeDirectory = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY), null);
            m_gid = DirectoryServices.GetUnsignedNumberFromIntProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_GID), -1);
            // unix_enabled and foreign default to false when the key is absent, empty or not a
            // boolean string; see GetBoolFromString.
            m_isUnixEnabled = GetBoolFromString(data[ATTRIBUTE_USER_ENABLED].Value as string, false);
            m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);
            m_parentLink = data[ATTRIBUTE_USER_OBJECT].Value as string;
            // The comparison ignores case. Only this exact identifier string makes Type report the
            // MIT value.
            m_isMitUser = string.Equals(m_parentLink, "S-1-5-21-11-11-11-11", StringComparison.InvariantCultureIgnoreCase);
        }

        // This constructor is for search users under container
        internal UserUnixProfile(Cims cims, IZone zone, string path)
            : this(cims, zone, null, DirectoryServices.GetDirectoryEntry(path, cims.UserName, cims.Password))
        {
        }

        // Constructor
        internal UserUnixProfile(Cims cims, IZone zone, IUser user, DirectoryEntry de)
        {
            // The entry is bound from the start, so m_path and m_parentLink stay null. ID then
            // comes from de.Guid, and GetUserSid reads Data from the entry.
            m_cims = cims;
            m_de = de;
            m_zone = zone;
            m_user = user;
            m_isDirty = false;
            m_isMarkedDelete = false;

            // Parse Data attrubite
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));

            // Get GUID
            m_id = null;

            // Populate profile property values
            m_name = GetStringFromProperty(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_USER_NAME), null);
            m_uid = DirectoryServices.GetUnsignedNumberFromIntProperty(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_USER_UID), -1);
            m_shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_USER_SHELL), null);
            m_homeDirectory = GetStringFromProperty(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY), null);
            m_gid = DirectoryServices.GetUnsignedNumberFromIntProperty(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_USER_GID), -1);
            m_isUnixEnabled = GetBoolFromString(data[ATTRIBUTE_USER_ENABLED].Value as string, false);
            m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);
            // The identifier is read only to set m_isMitUser and is not kept, unlike in the
            // search-result constructor.
            String sid = data[ATTRIBUTE_USER_OBJECT].Value as string;
            m_isMitUser = string.Equals(sid, "S-1-5-21-11-11-11-11", StringComparison.InvariantCultureIgnoreCase);
        }

        // Constructor (create a new one)
        internal UserUnixProfile(Cims cims, IZone zone, IUser user, string name)
        {
            // A profile built from a name has neither an entry nor a path. InternalDirectoryEntry
            // therefore returns null, and Commit takes the create branch, which needs a non-null
            // user.
            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_user = user;
            // m_isDirty starts false even though the fields are new, so Validate skips every check
            // until a setter has been called.
            m_isDirty = false;
            m_isMarkedDelete = false;
            m_id = null;
            m_name = name;
            // UID and GID start at -1 (undefined) and must be set before Validate will pass once
            // the object is dirty.
            m_uid = -1L;
            m_shell = String.Empty;
            m_homeDirectory = String.Empty;
            m_gid = -1L;
            m_isUnixEnabled = false;
            m_isForeign = false;
            m_isMitUser = false;
        }

        // Get a list of user profile objects
        internal static IList Get(Cims cims, IZone zone, ISearchFilter filter)
        {
            // Setup search
            DirectorySearcherEx search =
                new DirectorySearcherEx(zone.GetUsersContainer());
            // OneLevel limits the search to direct children of the zone's users container, and
            // only the REQUIRED_ATTRIBUTES values are requested.
            search.SearchScope = SearchScope.OneLevel;
            search.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
            search.SearchFilter = filter;

            // Walk search results
            IList list = new ArrayList();
            // The result collection is disposed after the loop. Each profile keeps its own
            // DirectoryEntry obtained from its result.
            using (SearchResultCollection results = search.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    // Each result is bound at once and passed to the DirectoryEntry constructor.
                    // The user is left null, so the User property resolves it lazily.
                    list.Add(new UserUnixProfile(cims, zone, null, result.GetDirectoryEntry()));
                }
            }

            return list;
        }

        // Make DirectoryEntry internal
        private DirectoryEntry InternalDirectoryEntry
        {
            get
            {
                // Binding happens only when there is no entry yet and a path is known. On success,
                // m_path and m_parentLink are cleared, so ADsPath, PreferredServer and GetUserSid
                // read from the entry from then on. If binding returns null, the path is kept and
                // the next access tries again.
                if (null == m_de && null != m_path)
                {
                    m_de = DirectoryServices.GetDirectoryEntry(m_path,
                    m_cims.UserName, m_cims.Password, REQUIRED_ATTRIBUTES);
                    if (null != m_de)
                    {
                        m_path = null;
                        m_parentLink = null;
                    }
                }
                return m_de;
            }
            set
            {
                // Used by Commit to install a newly created entry or to drop a deleted one. It
                // leaves m_path untouched.
                m_de = value;
            }
        }

        // Get a ISearchFilter that identify a set of objects we are interested in
        internal static ISearchFilter GetSearchFilter()
        {
            // Every other filter overload ANDs its own test with this one, so only profiles whose
            // displayName equals the current version marker are matched.
            return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING);
        }

        // Get a ISearchFilter that identify particular user
        internal static ISearchFilter GetSearchFilter(IUser user)
        {
            // The user is matched either by the managedBy DN or by the Data keyword. The result is
            // (displayName = marker) AND (managedBy = user DN OR keywords =
            // "parentLink:<identifier>"), which finds both kinds of profiles Commit can write.
            String userObjName = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
            String sidStr = String.Format("{0}:{1}", ATTRIBUTE_USER_OBJECT,
            CimsDataObject.GetDirectoryObjectIdentifier(user.GetDirectoryEntry()));
            ISearchFilter userSearch = SearchFilter.Or(
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_OBJECT, userObjName),
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, sidStr)
               );
            return SearchFilter.And(GetSearchFilter(), userSearch);
        }

        // Get a ISearchFilter that identify particular user
        internal static ISearchFilter GetSearchFilter(long uid)
        {
            // For example, uid 1001 gives uidNumber = "1001", ANDed with the version filter.
            ISearchFilter uidSearchFilter = SearchFilter.EqualityMatch(
                ADOBJECT_ATTRIBUTE_USER_UID, uid.ToString());
            return SearchFilter.And(GetSearchFilter(), uidSearchFilter);
        }

        // Get a ISearchFilter that identify particular user
        internal static ISearchFilter GetSearchFilter(String name)
        {
            // Exact match on the uid attribute, ANDed with the version filter.
            ISearchFilter nameSearchFilter = SearchFilter.EqualityMatch(
                ADOBJECT_ATTRIBUTE_USER_NAME, name);
            return SearchFilter.And(GetSearchFilter(), nameSearchFilter);
        }

        internal static ISearchFilter GetSearchFilterByGid(long gid)
        {
            // Finds the profiles whose primary GID equals the given value, ANDed with the version
            // filter.
            ISearchFilter nameSearchFilter = SearchFilter.EqualityMatch(
                ADOBJECT_ATTRIBUTE_USER_GID, gid.ToString());
            return SearchFilter.And(GetSearchFilter(), nameSearchFilter);
        }

        // Retrieve string value from a property
        private string GetStringFromProperty(ICollection property, string defaultValue)
        {
            // Returns the first string among the property values. Values that are not strings are
            // skipped, and the default is returned when the property is null, empty or holds no
            // string.
            string value = defaultValue;
            if (null != property && 0 < property.Count)
            {
                foreach (object obj in property)
                {
                    if (obj is string)
                    {
                        value = (string)obj;
                        break;
                    }
                }
            }
            return value;
        }

        // A helper function to convert bool string to bool value
        private bool GetBoolFromString(string stringValue, bool defaultValue)
        {
            // Convert.ToBoolean accepts "True" or "False" in any case, with surrounding
            // whitespace. Any other text, for example "yes", throws FormatException, which is
            // logged and yields the default. Null or empty input returns the default without a
            // warning.
            bool boolValue = defaultValue;
            if (null != stringValue && 0 < stringValue.Length)
            {
                try
                {
                    boolValue = Convert.ToBoolean(stringValue);
                }
                catch (System.FormatException ex)
                {
                    Trace.Warning(string.Format("Failed parsing string '{0}' to boolean value", stringValue), ex);
                    boolValue = defaultValue;
                }
            }
            return boolValue;
        }

        // Get user object from profile object
        private IUser GetUser(DirectoryEntry profile, string[] propertiesToLoad)
        {
            // The user is looked up through the Data identifier first and through the managedBy DN
            // second. managedBy is read up front so the fallback has its value.
            IUser user = null;

            // Read ADOBJECT_ATTRIBUTE_USER_OBJECT for later use
            PropertyValueCollection managedByProperty = DirectoryEntryEx.GetProperties(profile, ADOBJECT_ATTRIBUTE_USER_OBJECT);

            // Now try through ADOBJECT_ATTRIBUTE_DATA
            var cimsData = new CimsData(DirectoryEntryEx.GetProperties(profile, ADOBJECT_ATTRIBUTE_DATA));
            String sid = cimsData[ATTRIBUTE_USER_OBJECT].Value as string;
            // No identifier gives no entry. With no property list, the entry is loaded with the
            // default attributes; otherwise only the listed attributes are loaded.
            DirectoryEntry deUser = null == sid
                ? null
                : propertiesToLoad == null
                ? CimsDataObject.GetDirectoryEntryFromIdentifier(sid, m_cims)
                : CimsDataObject.GetDirectoryEntryFromIdentifier(sid, m_cims, propertiesToLoad);

            if (null != deUser)
            {
                // m_cims.GetUser wraps the bound entry as an IUser, and a null result here lets
                // the managedBy fallback run.
                user = m_cims.GetUser(deUser);
            }

            // Try the one we got from managedBy property, in case this path no longer exist
            if (null == user && null != managedByProperty && 0 < managedByProperty.Count)
            {
                // Now try with managedBy property
                String userDn = managedByProperty.Value as String;
                // When managedBy holds more than one value, Value is an array, so the cast gives
                // null and the fallback is skipped.
                if (userDn != null)
                {
                    // The DN is turned into an LDAP path on the Cims connection, then bound with
                    // the Cims credentials.
                    String path = DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), userDn);

                    DirectoryEntry deUserTry = propertiesToLoad == null
                        ? DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password)
                        : DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password, propertiesToLoad);

                    if (null != deUserTry)
                    {
                        user = m_cims.GetUser(deUserTry);
                    }
                }
            }

            // Null when neither the identifier nor managedBy leads to a user.
            return user;
        }

        // interface IUserUnixProfile -- (start)

        // Name property
        public string Name
        {
            get { return m_name; }
            // Like every setter here, this only marks the profile dirty. Nothing reaches the
            // directory until Commit.
            set { m_name = value; m_isDirty = true; }
        }

        // UID property
        public int UID
        {
            // int views of the long UserId. The getter casts back, so -1 stays -1. The setter goes
            // through uint, so a value of -1 is stored as 4294967295.
            get { return (int)UserId; }
            set { UserId = (uint)value; }
        }

        public long UserId
        {
            get { return m_uid; }
            // Commit compares this value with the stored uidNumber and writes it only when they
            // differ.
            set { m_uid = value; m_isDirty = true; }
        }

        // SHELL property
        public string Shell
        {
            get { return m_shell; }
            set { m_shell = value; m_isDirty = true; }
        }

        // HOMEDIRECTORY property
        public string HomeDirectory
        {
            get { return m_homeDirectory; }
            set { m_homeDirectory = value; m_isDirty = true; }
        }

        // GID property
        public int GID
        {
            // Same int/uint round trip as UID, applied to PrimaryGroup.
            get { return (int)PrimaryGroup; }
            set { PrimaryGroup = (uint)value; }
        }

        public long PrimaryGroup
        {
            get { return m_gid; }
            set { m_gid = value; m_isDirty = true; }
        }

        // Get the primary group of this user
        public IGroupUnixProfile GetPrimaryGroup()
        {
            IGroupUnixProfile group = null;
            // A negative GID means there is no primary group to look up. The Zone property may
            // bind the zone lazily.
            if (PrimaryGroup >= 0)
            {
                group = Zone.GetGroupUnixProfileByGid(PrimaryGroup);
            }
            return group;
        }

        public UserProfileState ProfileState
        {
            get
            {
                // Both accessors always throw, so no state exists for this class. The message
                // names the current Type.
                throw new System.InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
            set
            {
                throw new System.InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
        }

        public UserUnixProfileType Type
        {
            get
            {
                // The MIT value is returned only when the parentLink identifier matched the fixed
                // string at load time; every other profile gets the other value.
                if (m_isMitUser)
                {
                    return UserUnixProfileType.MIT;
                }
                return UserUnixProfileType.Zalmevik;
            }
        }

        // Determine whether this object is readable
        public bool IsReadable
        {
            get
            {
                // With no entry the result stays true. Otherwise allowedAttributes is refreshed,
                // and the result is true only if that list names all seven profile attributes,
                // managedBy included.
                bool isReadable = true;
                DirectoryEntry de = InternalDirectoryEntry;
                if (null != de)
                {
                    // ACL test
                    DirectoryEntryEx.RefreshCache(de, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_READ });
                    PropertyValueCollection accessMask = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_ALLOWED_READ);
                    isReadable = isReadable && (null != accessMask);
                    isReadable = isReadable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_NAME);
                    isReadable = isReadable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_UID);
                    isReadable = isReadable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_GID);
                    isReadable = isReadable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_SHELL);
                    isReadable = isReadable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY);
                    isReadable = isReadable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_OBJECT);
                    isReadable = isReadable && accessMask.Contains(ADOBJECT_ATTRIBUTE_DATA);
                }
                return isReadable;
            }
        }

        // Determine whether this object is writable
        public bool IsWritable
        {
            get
            {
                // The check has three cases. An unbound profile with a zone is tested for the
                // right to create under the users container. A bound profile is tested for the
                // right to write its attributes. An unbound profile with no zone gets false.
                bool isWritable = true;
                DirectoryEntry de = InternalDirectoryEntry;
                if (null == de && null != m_zone)
                {
                    // assume it is new user, test whether it is 
                    // possible to create one under the zone
                    // The following line may throw exception for ADAM
                    isWritable = isWritable && !DirectoryServices.IsDirectoryEntryOnRodc(m_zone.ADsPath, Cims.UserName, Cims.Password);
                    // The create right is checked only when the zone is not on a read-only domain
                    // controller. The check requires serviceConnectionPoint in the container's
                    // allowedChildClassesEffective.
                    if (isWritable)
                    {
                        DirectoryEntry usersContainer = m_zone.GetUsersContainer();

                        // ACL test
                        DirectoryEntryEx.RefreshCache(usersContainer, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_CREATE });
                        PropertyValueCollection accessMask = DirectoryEntryEx.GetProperties(usersContainer, ADOBJECT_ATTRIBUTE_ALLOWED_CREATE);
                        isWritable = isWritable && accessMask.Contains(ADOBJECT_SCHEMA_CLASS);
                    }
                }
                else if (null != de)
                {
                    // The following line may throw exception for ADAM
                    isWritable = isWritable && !DirectoryServices.IsDirectoryEntryOnRodc(de, Cims.UserName, Cims.Password);
                    // Existing entry: the entry must not be on a read-only DC, and
                    // allowedAttributesEffective must list six attributes. managedBy is not
                    // required here, unlike in IsReadable.
                    if (isWritable)
                    {
                        // ACL test
                        DirectoryEntryEx.RefreshCache(de, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_WRITE });
                        PropertyValueCollection accessMask = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_ALLOWED_WRITE);
                        isWritable = isWritable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_NAME);
                        isWritable = isWritable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_UID);
                        isWritable = isWritable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_GID);
                        isWritable = isWritable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_SHELL);
                        isWritable = isWritable && accessMask.Contains(ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY);
                        isWritable = isWritable && accessMask.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                }
                else
                {
                    // No entry and no zone: there is nothing to check against.
                    isWritable = false;
                }

                return isWritable;
            }
        }

        // ID property
        public string ID
        {
            get
            {
                // The ID is computed once and cached. The objectGUID from the search result is
                // used first, then the bound entry's Guid in "B" form. Only when both are missing
                // does the fallback "zone full name/profile name" apply, for example "Z/alice".
                if (null == m_id)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (null != de)
                    {
                        m_id = de.Guid.ToString("B");
                    }
                    if (null == m_id)
                    {
                        m_id = String.Format("{0}/{1}", m_zone.FullName, m_name);
                    }
                }
                return m_id;
            }
        }

        // Key property for permission setting
        public string Key
        {
            get
            {
                // The key is "guid@domain" built from the bound entry, or empty when unbound. The
                // Guid uses its default hyphenated format without braces, unlike ID.
                string key = string.Empty;
                DirectoryEntry de = InternalDirectoryEntry;
                if (null != de)
                {
                    // Build key string:
                    // guid@domain
                    string domainName = DirectoryServices.GetDomainNameFromDN(de.Path);
                    key = String.Format("{0}@{1}", de.Guid, domainName);
                }
                return key;
            }
        }

        // ADsPath property (for ReadOnlyUnixProfile, ADsPath can only be returnd if Commit was ever called)
        public string ADsPath
        {
            get
            {
                String value;
                // While the profile is unbound but has a path, the stored path is returned without
                // binding. Otherwise the entry is bound and its path returned, or null if there is
                // none.
                if (null == m_de && null != m_path)
                {
                    value = m_path;
                }
                else
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    value = null == de ? null : de.Path;
                }
                return value;
            }
        }

        // Unix enabled property
        public bool UnixEnabled
        {
            get { return m_isUnixEnabled; }
            set { m_isUnixEnabled = value; m_isDirty = true; }
        }

        // Zone property
        public IZone Zone
        {
            get
            {
                // The zone is resolved once, from the profile's distinguishedName. Taking the
                // parent twice steps over the users container to the zone, so
                // "CN=alice,CN=X,CN=Z,DC=d" gives "CN=Z,DC=d". The zone is then bound on a DC of
                // that DN's domain.
                if (null == m_zone)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (null != de)
                    {
                        string zoneDN = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN((string)(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DN).Value)));
                        string ldapPath = DirectoryServices.GetLdapPathFromDN
                            (m_cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(zoneDN)), zoneDN);
                        DirectoryEntry zoneDE = new DirectoryEntryEx(ldapPath, m_cims.UserName, m_cims.Password);
                        m_zone = m_cims.GetZone(zoneDE);
                    }
                }
                return m_zone;
            }
        }

        // User property
        public IUser User
        {
            get
            {
                // The user is resolved lazily through GetUser with default attributes. If it is
                // not found, m_user stays null and the next access tries again.
                if (null == m_user)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (null != de)
                    {
                        m_user = GetUser(de, null);
                    }
                }
                return m_user;
            }
        }

        // Delete itself on commit
        public void Delete()
        {
            // This only sets the mark. Commit performs the removal, and Refresh clears the mark.
            m_isMarkedDelete = true;
        }

        // Refresh property values from AD
        public void Refresh()
        {
            // Mark it as live object
            m_isMarkedDelete = false;

            // Refresh re-reads the listed attributes into the entry cache, then repopulates the
            // fields from it. Clearing m_isDirty at the end discards any setter changes not yet
            // committed.
            DirectoryEntry de = InternalDirectoryEntry;

            // Load Data attribute
            string[] requiredAttributes = {
                                              ADOBJECT_ATTRIBUTE_DATA,
                                              ADOBJECT_ATTRIBUTE_USER_NAME,
                                              ADOBJECT_ATTRIBUTE_USER_UID, ADOBJECT_ATTRIBUTE_USER_GID,
                                              ADOBJECT_ATTRIBUTE_USER_SHELL,
                                              ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY,
                                              ADOBJECT_ATTRIBUTE_USER_OBJECT
                                          };
            DirectoryEntryEx.RefreshCache(de, requiredAttributes);
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));

            // Populate profile property values
            m_name = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_NAME), null);
            m_uid = DirectoryServices.GetUnsignedNumberFromIntProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_UID), -1);
            m_shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_SHELL), null);
            m_homeDirectory = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY), null);
            m_gid = DirectoryServices.GetUnsignedNumberFromIntProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GID), -1);
            m_isUnixEnabled = GetBoolFromString(data[ATTRIBUTE_USER_ENABLED].Value as string, false);
            m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);

            m_isDirty = false;
        }

        // Scan properties for potential problems
        public void Validate()
        {
            // If it is marked delete, simply return
            if (m_isMarkedDelete)
            {
                // Profiles marked for deletion and profiles with no pending changes skip
                // validation entirely.
                return;
            }

            // If not dirty, don't bother validating
            if (false == m_isDirty)
            {
                return;
            }

            // Validate our name (cannot contain spaces)
            if (false == Validation.IsValidUnixUserName(Name))
            {
                // The message gives the rule: letters, digits, hyphen, underscore and period, with
                // a length of at most 64.
                throw new ApplicationException(
                    String.Format("Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.",
                        Name, Zone));
            }

            // Validate our UID
            if (0 > UserId)
            {
                // UID and GID are checked before the paths, so an undefined ID is reported first.
                throw new ApplicationException(String.Format("UID is not defined in zone '{0}'", Zone));
            }

            // Validate our primary group
            if (0 > PrimaryGroup)
            {
                throw new ApplicationException(String.Format("Primary group is not specified in zone '{0}'", Zone));
            }

            // Validate our login shell (cannot contain spaces)
            if (false == Validation.IsValidUnixPath(Shell))
            {
                // Once IsValidUnixPath has failed, the message is chosen in this order: empty,
                // then missing leading "/", then a space, then a generic message. For example,
                // "bin/sh" gets the "must start with /" message.
                if (null == Shell || 0 >= Shell.Length)
                {
                    throw new ApplicationException(String.Format("Shell is empty in zone '{0}'", Zone));
                }
                else if (false == Shell.StartsWith("/"))
                {
                    throw new ApplicationException(
                        String.Format("Invalid shell in zone '{0}'.  Shell must start with /", Zone));
                }
                else if (Shell.Contains(" "))
                {
                    throw new ApplicationException(
                        String.Format("Invalid shell in zone '{0}'.  Shell cannot contain space", Zone));
                }
                else
                {
                    throw new ApplicationException(
                        String.Format("Invalid shell in zone '{0}': {1}", Zone, Shell));
                }
            }

            // Validate our home directory (cannot contain spaces)
            if (false == Validation.IsValidUnixPath(HomeDirectory))
            {
                // The home directory is diagnosed in the same order as the shell.
                if (null == HomeDirectory || 0 >= HomeDirectory.Length)
                {
                    throw new ApplicationException(String.Format("Home directory is empty in zone '{0}'", Zone));
                }
                else if (false == HomeDirectory.StartsWith("/"))
                {
                    throw new ApplicationException(
                        String.Format("Invalid home directory in zone '{0}'.  Home directory must start with a /", Zone));
                }
                else if (HomeDirectory.Contains(" "))
                {
                    throw new ApplicationException(
                        String.Format("Invalid home directory in zone '{0}'.  Home directory cannot contain space", Zone));
                }
                else
                {
                    throw new ApplicationException(
                        String.Format("Invalid home directory in zone '{0}': {1}", Zone, HomeDirectory));
                }
            }

            // Cast to underlaying implementation
            Zone zone = Zone as Zone;
            // The concrete Zone type is needed to reach its users container, and any other IZone
            // implementation is rejected.
            if (null == zone)
            {
                throw new ApplicationException("Unsupported zone type");
            }

            // Build search object
            ISearchFilter searchFilter = SearchFilter.And(
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING),
                SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_NAME, Name));

            // Search!
            DirectorySearcherEx search = new DirectorySearcherEx(zone.GetUsersContainer());
            // Any one-level result with the same name that is not this profile's own entry is a
            // duplicate. For an unbound new profile, any hit at all throws.
            search.SearchScope = SearchScope.OneLevel;
            search.SearchFilter = searchFilter;

            using (SearchResultCollection results = search.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    DirectoryEntry profile = result.GetDirectoryEntry();

                    // Check for duplicated name
                    if (null == InternalDirectoryEntry || InternalDirectoryEntry.Guid != profile.Guid)
                    {
                        throw new ApplicationException(
                            String.Format("Duplicated username '{0}' in zone '{1}'", Name,
                            Zone.Name));
                    }
                }
            }

            // When the zone keeps AD group membership, the user's AD membership in the primary
            // group's directory group is checked. The check runs only when the group, its
            // directory group and the user all resolve.
            if (Zone.MustMaintainADGroupMembership)
            {
                // Validate our primary group membership
                IGroupUnixProfile primaryGroup = GetPrimaryGroup();
                if (null != primaryGroup && null != primaryGroup.Group && null != this.User)
                {
                    DirectoryEntry deGroup = primaryGroup.Group.GetDirectoryEntry();
                    DirectoryEntry deUser = User.GetDirectoryEntry();
                    Validation.ValidateGroupMembership(deGroup, deUser);
                }
            }

            //Check whether the user does exist in the user own forest before force to add it in the zone
            if (this.User != null)
            {
                // A user with no UPN is only logged as a warning, unless the user's forest differs
                // from the zone's, in which case validation fails.
                DirectoryEntry userDe = this.User.GetDirectoryEntry();
                if (String.IsNullOrEmpty(CimsDataObject.GetUpn(userDe)))
                {
                    Trace.Warning("no upn for user: " + userDe.Path);
                    if (DirectoryServices.IsOnDifferentForest(userDe, Zone.GetDirectoryEntry(), m_cims.GetConnection()))
                    {
                        throw new System.ApplicationException(
                            String.Format(
                                "The user is not allowed in zone because no user logon name (User Principal Name) was set for the corresponding Active Directory user account '{0}'.",
                                DirectoryServices.GetCanonicalNameFromDN(userDe.Path)));
                    }
                }
            }
        }

        // Commit changes to AD
        public void Commit()
        {
            // Set whenever an attribute is staged on the entry. It decides whether the final
            // CommitChanges, group update, audit, rename and NextUID step run.
            bool isRequiredReloadProperty = false;

            DirectoryEntry de = InternalDirectoryEntry;
            // A known path that could not be bound is an error, raised before the operation is
            // chosen or audited.
            if (null == de && null != m_path)
            {
                throw new ApplicationException("Failed to get DirectoryEntry of user profile: " + m_path);
            }

            // The operation is chosen before the try block, so the Failure audit in the catch
            // reports the same kind.
            DcAuditTrail.OpType operation = m_isMarkedDelete ? DcAuditTrail.OpType.Delete : (null == de ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update);

            try
            {
                if (m_isMarkedDelete)
                {
                    // Remove any change in any case
                    if (null != de)
                    {
                        // The entry is removed, audited, disposed and cleared. A profile never
                        // written has nothing to remove. In both cases Commit returns without
                        // applying other changes, and the delete mark stays set.
                        DirectoryEntryEx.Remove(de);

                        new DcAuditTrail.ZoneUserOperation().Success(operation, Zone.FullName, Name);

                        // Close DirectoryEntry
                        de.Dispose();
                        InternalDirectoryEntry = null;
                    }
                    return;
                }

                // Check to see whether we are creating new object
                if (null == de)
                {
                    // Creation needs the linked user for its identifier, UPN and forest test.
                    if (null == m_user)
                    {
                        // Something wrong
                        throw new ApplicationException("Corresponding IUser object not found");
                    }

                    // Try create new DirectoryEntry
                    DirectoryEntry deUser = m_user.GetDirectoryEntry();
                    DirectoryEntry parentContainer = m_zone.GetUsersContainer();
                    string cn = DirectoryServices.GetCNFromName(m_name);
                    // The alternate index is fetched before the child is added, using the zone,
                    // the name and the user's identifier.
                    int altIndex = m_cims.GetAvailableAltIndex(m_zone, m_name, CimsDataObject.GetDirectoryObjectIdentifier(deUser));
                    try
                    {
                        // The child is committed at once with only its CN and class, so the
                        // attributes below are set on an object that already exists.
                        DirectoryEntry newEntry = parentContainer.Children.Add(cn, ADOBJECT_SCHEMA_CLASS);
                        DirectoryEntryEx.CommitChanges(newEntry);

                        new DcAuditTrail.ZoneUserOperation().Success(operation, Zone.FullName, Name);

                        InternalDirectoryEntry = de = newEntry;
                    }
                    catch (COMException ex)
                    {
                        // The object already exists
                        if (ex.ErrorCode == -2147019886)
                        {
                            // This error code is turned into ObjectAlreadyExistsException,
                            // carrying the container's canonical name and the profile name.
                            throw new ObjectAlreadyExistsException(m_name,
                                DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(parentContainer.Path)),
                                String.Format("An attempt was made to add an object to the directory '{0}' with a name '{1}' that is already in use.",
                                DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(parentContainer.Path)),
                                m_name));
                        }
                        // Any other COM error propagates to the outer catch, which audits it as a
                        // failed create.
                        throw;
                    }

                    // The domain comes from the container path. Forests without static RFC 2307
                    // zone support get the posixAccount auxiliary class, committed as a separate
                    // step.
                    string newEntryDomainName = DirectoryServices.GetDomainNameFromDN(parentContainer.Path);
                    if (!m_cims.Session.GetForest(newEntryDomainName).IsSupportStaticRfc2307Zone(m_cims.Session))
                    {
                        DirectoryEntryEx.GetProperties(de, "objectClass").Add(ADOBJECT_SCHMEA_CLASS_AUXILIARY);

                        DirectoryEntryEx.CommitChanges(de);
                    }
                    // The forest comparison uses each entry's own server and connection. The
                    // result is kept in m_isForeign and used below.
                    string deUserServer = DirectoryServices.GetServer(deUser);
                    string deServer = DirectoryServices.GetServer(de);
                    m_isForeign = DirectoryServices.IsOnDifferentForest(deUserServer, m_cims.GetConnection(deUserServer),
                        deServer, m_cims.GetConnection(deServer));

                    // Populate new attributes
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value = CURRENT_VERSION_STRING;

                    // Primary group ignored for now

                    CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
                    // The user identifier is always stored in Data, so later lookups work even
                    // when managedBy is not set.
                    data[ATTRIBUTE_USER_OBJECT].Value = CimsDataObject.GetDirectoryObjectIdentifier(deUser);

                    //if foreign user or zone is FreeForm RFC2307, no need to arbitrarily set LDAP_MANAGED_BY
                    if (!m_isForeign && Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307)
                    {
                        try
                        {
                            // managedBy is written only for same-forest users in DALRIVIK_RFC_2307
                            // zones. It is committed on its own so that one specific error can be
                            // caught here.
                            var userDN = DirectoryEntryEx.GetProperties(deUser, ADOBJECT_ATTRIBUTE_DN).Value as String;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_OBJECT).Value = userDN;
                            DirectoryEntryEx.CommitChanges(de);
                        }
                        catch (COMException ex)
                        {
                            // Any other code is rethrown. For the matching code, the value is
                            // logged and cleared, so the final commit does not try to write it
                            // again.
                            if (ex.ErrorCode != -2147016657)
                                throw;

                            Trace.Warning("ManagedBy is not set for {0} : {1}", de.Path, ex);
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_OBJECT).Clear();
                        }
                    }

                    if (m_isForeign)
                    {
                        // Foreign profiles record the flag as "True" and the user's UPN in Data.
                        data["foreign"].Value = m_isForeign.ToString();
                        String upn = CimsDataObject.GetUpn(deUser);
                        data["upn"].Value = upn;
                    }

                    // A positive index also stores a freshly generated altGuid alongside the index
                    // in Data.
                    if (0 < altIndex)
                    {
                        // Set altGuid and altIndex
                        data[ATTRIBUTE_ALT_IDX].Value = altIndex.ToString("D");
                        data[ATTRIBUTE_ALT_GUID].Value = Guid.NewGuid().ToString();

                        // Populate Data attribute
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        isRequiredReloadProperty = true;
                    }

                    // Data is written for every new profile. Creation then falls through to the
                    // dirty block and the final commit.
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                    isRequiredReloadProperty = true;
                }

                // Check to see whether we need to update
                if (m_isDirty)
                {
                    // Retrieve property values
                    CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
                    // Each field is compared with the value in the entry cache, and only differing
                    // values are staged. On a fresh entry, missing values read as null or -1.
                    string propName = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_NAME), null);
                    long propUid = DirectoryServices.GetUnsignedNumberFromIntProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_UID), -1);
                    string propShell = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_SHELL), null);
                    long propGid = DirectoryServices.GetUnsignedNumberFromIntProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GID), -1);
                    string propHomeDirectory = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY), null);
                    bool isUnixEnabled = GetBoolFromString(data[ATTRIBUTE_USER_ENABLED].Value as string, false);

                    // Check changes and populate if necessary

                    if (propName != m_name)
                    {
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_NAME).Value = m_name;
                        isRequiredReloadProperty = true;
                    }

                    if (propUid != m_uid)
                    {
                        // The value is stored as a 32-bit int, so values above int.MaxValue wrap.
                        // For example, 3000000000 is written as -1294967296.
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_UID).Value = (int)m_uid;
                        isRequiredReloadProperty = true;
                    }

                    if (propShell != m_shell)
                    {
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_SHELL).Value = m_shell;
                        isRequiredReloadProperty = true;
                    }

                    if (propGid != m_gid)
                    {
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GID).Value = (int)m_gid;
                        isRequiredReloadProperty = true;
                    }

                    if (propHomeDirectory != m_homeDirectory)
                    {
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY).Value = m_homeDirectory;
                        isRequiredReloadProperty = true;
                    }

                    if (isUnixEnabled != m_isUnixEnabled)
                    {
                        // bool.ToString stores "True" or "False", which GetBoolFromString reads
                        // back.
                        data[ATTRIBUTE_USER_ENABLED].Value = m_isUnixEnabled.ToString();

                        // Populate Data attribute
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        isRequiredReloadProperty = true;
                    }
                }

                // Only when something was staged do the group update, the single CommitChanges,
                // the audit, the rename and the NextUID step run.
                if (isRequiredReloadProperty)
                {
                    if (Zone.MustMaintainADGroupMembership)
                    {
                        // If the zone is maintaining AD group membership, make sure
                        // that user is in .. ugh. Its complicated, and may not be
                        // 100% accurate. Here's the algorithm:

                        // VALIDATE USER (IsMember)
                        // check if primary group defined
                        //   get corresponding ad group object <FAILED CHECK>

                        //   get ad user object
                        //   check if user is in user container <FAILED CHECK>

                        //   check if user is a member of the primary group
                        //      <PASSED CHECK> return, user in zone

                        // FAILED CHECKS
                        //   check to see if user really is a member of the
                        //   primary group - do a base search of user, get tokenGroups
                        //   look for tokenGroupsSid in primary group

                        // COMMIT
                        //   get group object
                        //   get user object
                        //   set group object primaryGroupToken to group.primaryGroupToken
                        //   add user to group object
                        //   commit group object

                        // Here, we do the exact same thing, except we do not
                        // set the primaryGroupToken (this is a bug or feature)
                        IGroupUnixProfile primaryGroup = GetPrimaryGroup();
                        // The user is added to the primary group's directory group.
                        // ApplicationException and UnwillingProcessRequestException are logged and
                        // do not stop the commit.
                        if (null != primaryGroup && null != primaryGroup.Group && null != this.User)
                        {
                            DirectoryEntry deGroup = primaryGroup.Group.GetDirectoryEntry();
                            DirectoryEntry deUser = this.User.GetDirectoryEntry();
                            Trace.Information("Adding user '{0}' as member of group '{1}'",
                                null == deUser ? "null" : deUser.Path, null == deGroup ? "null" : deGroup.Path);
                            try
                            {
                                DirectoryServices.AddMember(deGroup, deUser, m_cims.GetConnection());
                            }
                            catch (ApplicationException ex)
                            {
                                // Now Exception has been traslated, so Trace and continue
                                Trace.Warning("Failed to add user to group", ex);
                            }
                            catch (Zalmevik.SolraFen.Util.UnwillingProcessRequestException ex)
                            {
                                // Joining a zone in another domain of the same forest may be refused
                                Trace.Warning("Failed to add user to group", ex);
                            }
                        }
                    }
                    // One commit writes every attribute staged above.
                    DirectoryEntryEx.CommitChanges(de);

                    // Creation was already audited right after the object was added, so only
                    // updates are audited here.
                    if (operation != DcAuditTrail.OpType.Create)
                    {
                        new DcAuditTrail.ZoneUserOperation().Success(operation, Zone.FullName, Name);
                    }

                    // In AD LDS, 'Name' attribute cannot be changed by 'put' command, call 'rename' if necessary
                    if (!object.Equals(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_OBJECT_NAME).Value, m_name))
                    {
                        string dn = DirectoryServices.GetCNFromName(m_name);
                        de.Rename(dn);
                    }

                    // Cleared only after a successful write, so a failed commit leaves the changes
                    // pending.
                    m_isDirty = false;

                    // Here is the place to setup NextUID.
                    if (m_zone.IsWritable && (m_zone.NextUID == UserId))
                    {
                        // Clearing m_zone makes the Zone getter rebuild the zone from the entry's
                        // DN. If this profile used the zone's NextUID, the counter is advanced and
                        // committed. For example, NextUID 1005 used here becomes 1006.
                        m_zone = null;
                        m_zone = Zone;
                        m_zone.NextUID = UserId + 1;
                        m_zone.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure is audited with the operation chosen up front and then rethrown
                // unchanged.
                new DcAuditTrail.ZoneUserOperation().Failure(operation, Zone.FullName, Name, e.Message);
                // simply rethrow
                throw;
            }
        }

        // Get DirectoryEntry object
        public DirectoryEntry GetDirectoryEntry()
        {
            DirectoryEntry entry;
            // Returns a new entry from a base-scope search on the bound entry rather than the
            // internal one. The result is null when the profile is unbound or the search finds
            // nothing.
            DirectoryEntry de = InternalDirectoryEntry;
            if (null == de)
            {
                entry = null;
            }
            else
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(de))
                {
                    searcher.SearchScope = SearchScope.Base;
                    SearchResult result = searcher.FindOne();
                    entry = result == null ? null : result.GetDirectoryEntry();
                }
            }

            return entry;
        }

        // Determine whether this object is orphan (available only on writable zone)
        public bool IsOrphan
        {
            get
            {
                // A profile is orphan only when no user is loaded and its linked user cannot be
                // found. An unbound profile with no path counts as orphan, and one with an
                // unbindable path throws.
                bool isOrphan = false;

                // Get DirectryEntry
                if (null == m_user)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (null == de && null != m_path)
                    {
                        throw new ApplicationException("Failed to get DirectoryEntry of user profile: " + m_path);
                    }
                    if (null == de)
                    {
                        return true;
                    }

                    // Any string in managedBy makes the profile count as not orphan, without a
                    // lookup.
                    if (DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_OBJECT).Value is string)
                    {
                        // System user is considered to be not orphan
                        return isOrphan;
                    }
                    CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
                    String sid = data[ATTRIBUTE_USER_OBJECT].Value as string;

                    // MIT-type profiles are never searched and stay non-orphan. COM and
                    // application errors during the SID search are logged and leave the result
                    // false.
                    if (Type != UserUnixProfileType.MIT)
                    {
                        try
                        {
                            // The profile is orphan when searching for the Data identifier returns
                            // null.
                            isOrphan = m_cims.SearchBySid(sid) == null;
                        }
                        catch (COMException ex)
                        {
                            // It is possible when zone has been deleted from AD, but is still in the cache, ignore the exception here
                            Trace.Warning("IsOrphan search for sid error", ex);
                        }
                        catch (ApplicationException ex)
                        {
                            //Escape the ApplicationException caused by above
                            Trace.Warning("IsOrphan search for sid error", ex);
                        }
                    }
                }
                return isOrphan;
            }
        }

        // Determine whether this object is foreign to the current zone
        public bool IsForeign
        {
            get { return m_isForeign; }
        }

        public bool IsSFU //IsRFC2307
        {
            //always returns false; this is an option we are no longer supporting
            get { return false; }
        }
        // interface IUserUnixProfile -- (end)

        // Application specific interface (internal)

        // Provide read-only access to Cims object
        public Cims Cims
        {
            get { return m_cims; }
        }

        public string PreferredServer
        {
            get
            {
                string preferredServer = null;
                // m_de is read directly rather than through InternalDirectoryEntry, so this never
                // binds. The server comes from the bound path, else from the stored path, else
                // null.
                if ((m_de != null) && !String.IsNullOrEmpty(m_de.Path))
                {
                    preferredServer = DirectoryServices.GetServer(m_de.Path);
                }
                else if (!String.IsNullOrEmpty(m_path))
                {
                    preferredServer = DirectoryServices.GetServer(m_path);
                }
                return preferredServer;
            }
        }

        // Determine whether related User object is loaded
        internal bool IsAdUserLoaded()
        {
            return m_user != null;
        }

        // Assign a User object (to make thins work)
        internal void AssignUser(IUser user)
        {
            // Lets a caller that already holds the user set it, so User and BindUser skip their
            // lookup.
            m_user = user;
        }

        // Get user sid
        internal string GetUserSid()
        {
            string sid;
            // The identifier from the search result is used without binding. Otherwise the entry
            // is bound and the identifier read from Data.
            if (!String.IsNullOrEmpty(m_parentLink))
            {
                sid = m_parentLink;
            }
            else
            {
                CimsData data = new CimsData(DirectoryEntryEx.GetProperties(InternalDirectoryEntry,
                    ADOBJECT_ATTRIBUTE_DATA));
                sid = data[ATTRIBUTE_USER_OBJECT].Value as string;
            }
            return sid;
        }

        // Try to load the referenced AD User object
        internal void BindUser(string[] propertiesToLoad)
        {
            // With no user yet, User.RequiredAttributes is merged with the extra names, required
            // ones first and duplicates skipped, and the user is looked up with that list. With a
            // user already set, its entry is rebound with the requested properties instead.
            if (null == m_user)
            {
                // We need these attributes
                List<string> requiredLoadAttributes = new List<string>(Zalmevik.SolraFen.API.User.RequiredAttributes);

                // Are we asking for other attributes to load?
                if (null != propertiesToLoad)
                {
                    foreach (string propertyToLoad in propertiesToLoad)
                    {
                        if (false == requiredLoadAttributes.Contains(propertyToLoad))
                        {
                            requiredLoadAttributes.Add(propertyToLoad);
                        }
                    }
                }

                DirectoryEntry de = InternalDirectoryEntry;
                if (de != null)
                {
                    m_user = GetUser(de, requiredLoadAttributes.ToArray());
                }
            }
            else
            {
                // AssignUser called, maybe we should not count on user binding existing attributes
                ((User)m_user).BindDirectoryEntry(propertiesToLoad);
            }
        }
    }
}
