/*
 * Models one local Unix user profile kept as a directory object under the local-users container of
 * a zone or of a zone computer, and loads, validates, creates, updates and removes that object.
 * The displayName marker selects the storage layout. For DALRIVIK_RFC_2307_3, name, UID, GID,
 * shell, home and gecos sit in separate attributes; for Dynamic_Schema_5_0 they are entries inside
 * the keywords data handled by CimsData; the profile state always sits in keywords. Constructors
 * fill the fields through GetNssProperty, and setters only change fields and raise the dirty flag.
 * Commit compares the fields with values read back from the entry, writes the differences and
 * stamps the container's update time. Missing values are inherited by FindEffectiveValue walking
 * parent zones, while the owning zone, computer and DirectoryEntry are resolved lazily and partly
 * cached in CacheSession's EffectiveCache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// Represents a local user within a DALRIVIK 50 Zone
    /// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
    public class LocalUserUnixProfile : IHierarchicalUser, IUserUnixProfile
    {
        internal LocalUserUnixProfile(Cims cims, IHierarchicalZone zone, SearchResult scp)
            : this(cims, scp, zone, null)
        {
        }

        internal LocalUserUnixProfile(Cims cims, IHierarchicalZoneComputer computer, SearchResult scp)
            : this(cims, scp, null, computer)
        {
        }

        /// <summary>
        /// Shared by both search-result constructors. The zone falls back to the computer's zone,
        /// and m_isComputerBound is set whenever a computer is passed, so InternalComputer never
        /// searches the directory for one. Only the result's path is kept; the DirectoryEntry
        /// itself is opened later, on first use, by InternalDirectoryEntry.
        /// </summary>
        private LocalUserUnixProfile(Cims cims, SearchResult scp, IHierarchicalZone zone, IHierarchicalZoneComputer computer)
        {
            m_cims = cims;
            m_de = null;
            m_zone = zone != null ? zone : (computer != null ? computer.Zone : null);
            m_computer = computer;
            m_isComputerBound = (computer != null);
            // GcToLdap turns the result's path into an LDAP path. It stays in m_path until
            // InternalDirectoryEntry opens the entry, and ADsPath and PreferredServer read it
            // until then.
            m_path = cims.GcToLdap(scp.Path);
            m_isScpDirty = false;
            m_isMarkedDelete = false;
            // The objectGUID arrives as raw bytes in the search result, so the ID can be set here
            // without opening the entry; the "B" format gives 32 hex digits with hyphens inside
            // braces. Without this value, ID opens the entry later to read its Guid.
            ResultPropertyValueCollection guidGroup = DirectoryEntryEx.GetProperties(scp, ADOBJECT_ATTRIBUTE_OBJECTGUID);
            if (guidGroup != null && guidGroup.Count > 0)
            {
                Guid id = new Guid((byte[])guidGroup[0]);
                m_id = id.ToString("B");
            }

            // GetNssProperty picks the layout from the displayName marker and throws
            // InvalidOperationException when the marker matches neither version string, so a
            // result that is not a local user profile fails construction here.
            GetNssProperty(scp, out m_name, out m_uid, out m_gid, out m_homeDirectory, out m_shell,
                out m_gecos, out m_profileState);
            // Must run after the fields are loaded: the effective copies start equal to the
            // profile's own values, which RetrieveEffective never overwrites because it fills only
            // null slots.
            InitializeEffective();
        }

        // Constructor by directory entry. Used to construct in CimsData object in cache

        internal LocalUserUnixProfile(Cims cims, IHierarchicalZone zone, DirectoryEntry scp)
            : this(cims, scp, zone, null)
        {
        }

        internal LocalUserUnixProfile(Cims cims, IHierarchicalZoneComputer computer, DirectoryEntry scp)
            : this(cims, scp, null, computer)
        {
        }

        /// <summary>
        /// Shared by both DirectoryEntry constructors. The given entry is held in m_de and m_path
        /// stays null, so InternalDirectoryEntry returns it directly and Commit updates it rather
        /// than creating a new object. m_id is left null, so ID reads the entry's Guid on first
        /// access.
        /// </summary>
        private LocalUserUnixProfile(Cims cims, DirectoryEntry scp, IHierarchicalZone zone, IHierarchicalZoneComputer computer)
        {
            m_cims = cims;
            m_de = scp;
            m_zone = zone != null ? zone : (computer != null ? computer.Zone : null);
            m_computer = computer;
            m_isComputerBound = (computer != null);
            m_isScpDirty = false;
            m_isMarkedDelete = false;
            m_id = null;
            GetNssProperty(scp, out m_name, out m_uid, out m_gid, out m_homeDirectory, out m_shell,
                out m_gecos, out m_profileState);
            InitializeEffective();
        }

        internal LocalUserUnixProfile(Cims cims, IHierarchicalZone zone, string name)
            : this(cims, name, zone, null)
        {
            m_zone = zone;
        }

        internal LocalUserUnixProfile(Cims cims, IHierarchicalZoneComputer computer, String name)
            : this(cims, name, null, computer)
        {
        }

        /// <summary>
        /// Shared by the name-only constructors, which describe a profile not yet in the directory.
        /// With neither entry nor path, InternalDirectoryEntry returns null, so Commit takes its
        /// create branch. Until then, ADsPath, Key and GetDirectoryEntry give null or empty
        /// results. Every value but the name starts undefined.
        /// </summary>
        private LocalUserUnixProfile(Cims cims, String name, IHierarchicalZone zone, IHierarchicalZoneComputer computer)
        {
            m_cims = cims;
            m_de = null;
            m_zone = zone != null ? zone : (computer != null ? computer.Zone : null);
            m_computer = computer;
            m_isComputerBound = (computer != null);
            m_isScpDirty = false;
            m_isMarkedDelete = false;
            m_id = null;
            m_name = name;
            m_uid = null;
            m_shell = null;
            m_homeDirectory = null;
            m_gid = null;
            m_gecos = null;
            m_profileState = null;
            InitializeEffective();
        }

        /// <summary>
        /// Opens the object at path with the session's credentials, loading only
        /// REQUIRED_ATTRIBUTES into its cache, and hands the entry to a DirectoryEntry constructor;
        /// the Zone argument selects the zone-level overload.
        /// </summary>
        internal static LocalUserUnixProfile Get(Cims cims, Zone zone, string path)
        {
            return new LocalUserUnixProfile(cims, zone, DirectoryServices.GetDirectoryEntry(path, cims.UserName, cims.Password, REQUIRED_ATTRIBUTES));
        }

        internal static LocalUserUnixProfile Get(Cims cims, HierarchicalZoneComputer computer, string path)
        {
            return new LocalUserUnixProfile(cims, computer, DirectoryServices.GetDirectoryEntry(path, cims.UserName, cims.Password, REQUIRED_ATTRIBUTES));
        }

        /// <summary>
        /// Lists the profiles directly under the zone's local-users container that match filter.
        /// OneLevel scope means nested containers are not searched, and an absent container gives
        /// an empty list rather than null. zone must be a Zone instance, because of the cast below.
        /// </summary>
        internal static IList Get(Cims cims, IHierarchicalZone zone, ISearchFilter filter)
        {
            ArrayList users = new ArrayList();
            Zone hzone = (Zone)zone;

            DirectoryEntry usersContainer = zone.GetLocalUsersContainer();
            if (usersContainer != null)
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(usersContainer))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = filter;

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // Each hit is reopened as its own DirectoryEntry, so every profile
                            // keeps a live entry after the using block disposes the result
                            // collection.
                            users.Add(new LocalUserUnixProfile(cims, hzone, result.GetDirectoryEntry()));
                        }
                    }
                }
            }

            return users;
        }

        /// <summary>
        /// Same search as the zone overload, but below the computer's container. Each profile is
        /// bound to computer, so its InternalComputer needs no lookup.
        /// </summary>
        internal static IList Get(Cims cims, HierarchicalZoneComputer computer, ISearchFilter filter)
        {
            ArrayList users = new ArrayList();

            DirectoryEntry usersContainer = computer.InternalLocalUsersContainer;
            if (usersContainer != null)
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(usersContainer))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = filter;

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            users.Add(new LocalUserUnixProfile(cims, computer, result.GetDirectoryEntry()));
                        }
                    }
                }
            }

            return users;
        }

        /// <summary>
        /// Opens the entry lazily from m_path and clears m_path once that succeeds, which is how
        /// ADsPath and PreferredServer tell the two states apart. If opening yields null, m_path
        /// stays set and the next access retries; Commit then reports that path in its exception.
        /// </summary>
        private DirectoryEntry InternalDirectoryEntry
        {
            get
            {
                if (m_de == null && m_path != null)
                {
                    m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password, REQUIRED_ATTRIBUTES);
                    if (m_de != null)
                        m_path = null;
                }
                return m_de;
            }
            // Commit uses the setter to install a newly created entry and to drop a removed one.
            set
            {
                m_de = value;
            }
        }

        /// <summary>
        /// True only when displayName holds one of the two version markers.
        /// PropertyValueCollection.Contains uses ordinary equality, so the match here is exact,
        /// while GetNssProperty compares the marker ignoring case.
        /// </summary>
        internal static bool IsLocalUserUnixProfile(DirectoryEntry entry)
        {
            bool result = false;
            PropertyValueCollection props = DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
            if (props != null && (props.Contains(CURRENT_STD_VERSION_STRING) || props.Contains(CURRENT_RFC_VERSION_STRING)))
                result = true;
            return result;
        }

        /// <summary>
        /// Opens the entry without an attribute list just for this test and disposes it afterwards;
        /// a path that opens as null yields false.
        /// </summary>
        internal static bool IsLocalUserUnixProfile(string path, string userName, string password)
        {
            using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, userName, password))
            {
                return entry != null && IsLocalUserUnixProfile(entry);
            }
        }

        //
        // Return the search filter for finding local user with proper schema version
        //
        internal static ISearchFilter GetSearchFilter(ZoneSchema schema)
        {
            // Matches displayName against the marker of the given schema. Unknown or any other
            // value accepts either marker, so a container holding both layouts is searched as a
            // whole.
            switch (schema)
            {
            case ZoneSchema.DALRIVIK_RFC_2307_3:
                return SearchFilter.EqualityMatch(
                            LocalUserUnixProfile.ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
                            LocalUserUnixProfile.CURRENT_RFC_VERSION_STRING);

            case ZoneSchema.Dynamic_Schema_5_0:
                return SearchFilter.EqualityMatch(
                            LocalUserUnixProfile.ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
                            LocalUserUnixProfile.CURRENT_STD_VERSION_STRING);

            default:
                return SearchFilter.Or(
                        SearchFilter.EqualityMatch(
                            LocalUserUnixProfile.ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
                            LocalUserUnixProfile.CURRENT_STD_VERSION_STRING),
                        SearchFilter.EqualityMatch(
                            LocalUserUnixProfile.ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
                            LocalUserUnixProfile.CURRENT_RFC_VERSION_STRING)
                    );
            }
        }

        //
        // Return the search filter for finding local user with uid
        //
        internal static ISearchFilter GetSearchFilter(Int64 uid, ZoneSchema schema)
        {
            // Dynamic_Schema_5_0 stores the UID as a "key:value" entry in keywords, so uid 1001
            // gives "uid:1001". DALRIVIK_RFC_2307_3 compares uidNumber with "1001", and other
            // schemas accept either form.
            string uidString = String.Format("{0}:{1}", ATTRIBUTE_UID, uid.ToString());

            ISearchFilter attrFilter;
            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                attrFilter = SearchFilter.EqualityMatch(LocalUserUnixProfile.ADOBJECT_ATTRIBUTE_USER_UID, uid.ToString());
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                attrFilter = SearchFilter.EqualityMatch(LocalUserUnixProfile.ADOBJECT_ATTRIBUTE_DATA, uidString);
            else
            {
                attrFilter = SearchFilter.Or(
                    SearchFilter.EqualityMatch(LocalUserUnixProfile.ADOBJECT_ATTRIBUTE_USER_UID, uid.ToString()),
                    SearchFilter.EqualityMatch(LocalUserUnixProfile.ADOBJECT_ATTRIBUTE_DATA, uidString)
                    );
            }

            // Combining with the marker filter keeps objects without a local-user marker out of
            // the result, even when one of their attributes happens to match.
            return SearchFilter.And(GetSearchFilter(schema), attrFilter);
        }

        //
        // Return the search filter for finding local user with username
        //
        internal static ISearchFilter GetSearchFilter(String name, ZoneSchema schema)
        {
            // Same pattern as for UIDs: name "user1" is matched as "login:user1" in keywords for
            // Dynamic_Schema_5_0 and against the uid attribute for DALRIVIK_RFC_2307_3; other
            // schemas accept either.
            string loginString = String.Format("{0}:{1}", ATTRIBUTE_LOGIN, name);

            ISearchFilter attrFilter;
            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                attrFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_NAME, name);
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                attrFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, loginString);
            else
            {
                attrFilter = SearchFilter.Or(
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_NAME, name),
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, loginString)
                    );
            }

            return SearchFilter.And(GetSearchFilter(schema), attrFilter);
        }

        //
        // Return the search filter for finding local user with Gid
        //
        internal static ISearchFilter GetSearchFilterByGid(Int64 gid, ZoneSchema schema)
        {
            // gid 100 gives "gid:100" for the keywords form and "100" for gidNumber. The schema
            // chooses one of them, or both joined through Or.
            string gidString = String.Format("{0}:{1}", ATTRIBUTE_GID, gid.ToString());

            ISearchFilter attrFilter1 = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_USER_GID, gid.ToString());
            ISearchFilter attrFilter2 = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, gidString);

            ISearchFilter attrFilter;
            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                attrFilter = attrFilter1;
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                attrFilter = attrFilter2;
            else
                attrFilter = SearchFilter.Or(attrFilter1, attrFilter2);

            return SearchFilter.And(GetSearchFilter(schema), attrFilter);
        }

        /// <summary>
        /// Returns the first value that is a string. Other value types are skipped, and a null or
        /// empty collection, or one holding no string, gives defaultValue. Example: values {bytes,
        /// "abc", "def"} yield "abc".
        /// </summary>
        private string GetStringFromProperty(ICollection property, string defaultValue)
        {
            string value = defaultValue;
            if (property != null && property.Count > 0)
            {
                foreach (object propvalue in property)
                {
                    // objects in array returned by directory entry are COM wrapped
                    // so we need to do normal marshalling logic for these types to 
                    // be treated properly.  Currently only strings are supported
                    if (propvalue is string)
                    {
                        value = (string)propvalue;
                        break;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Null or empty text returns defaultValue without parsing. Convert.ToBoolean accepts
        /// "true" or "false" in any letter case; any other text is logged and also returns
        /// defaultValue.
        /// </summary>
        private bool GetBoolFromString(string stringValue, bool defaultValue)
        {
            bool retVal = defaultValue;
            if (stringValue != null && stringValue.Length > 0)
            {
                try
                {
                    retVal = Convert.ToBoolean(stringValue);
                }
                catch (System.FormatException ex)
                {
                    Util.Trace.Warning(String.Format("Failed parsing string '{0}' to boolean value", stringValue), ex);
                    retVal = defaultValue;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads a numeric CimsData entry. A missing value gives null, meaning undefined, and
        /// numeric text such as "1001" gives 1001. Text that fails IsValidNumber is logged with
        /// this.Name and this.Zone, and then passed to Int64.Parse.
        /// </summary>
        private Int64? GetUidFromCimsDataObject(CimsData data, String attr)
        {
            Int64? result = null;
            object value = data[attr].Value;
            if (value != null)
            {
                string stringValue = value as string;

                if (!Util.Validation.IsValidNumber(stringValue))
                {
                    Util.Trace.Warning(
                    String.Format("ID is not defined for user '{0}' in zone '{1}' [Data='{2}']",
                    this.Name, this.Zone, stringValue));
                }

                result = Int64.Parse(stringValue);
            }
            return result;
        }

        /// <summary>
        /// Enum.Parse accepts either a member name or numeric text, which matches Commit writing
        /// the state as an int; a missing value gives null. Numeric text too large for the enum is
        /// logged and leaves the result null.
        /// </summary>
        private UserProfileState? GetProfileStateFromCimsDataObject(CimsData data, String attr)
        {
            UserProfileState? result = null;
            object value = data[attr].Value;
            if (value != null)
            {
                string stringValue = value as string;
                try
                {
                    result = (UserProfileState)Enum.Parse(typeof(UserProfileState), stringValue);
                }
                catch (OverflowException)
                {
                    Util.Trace.Warning(String.Format("Failed parsing string '{0}' to profile state", stringValue));
                }
            }

            return result;
        }

        /// <summary>
        /// Resets inheritance. The effective copies return to the profile's own values, and
        /// clearing m_hasGotFirstLookupZone makes the next FindEffectiveValue start again from
        /// GetFirstLookupZone instead of resuming the previous walk.
        /// </summary>
        private void InitializeEffective()
        {
            m_hasGotFirstLookupZone = false;
            m_effectiveName = m_name;
            m_effectiveUid = m_uid;
            m_effectiveGid = m_gid;
            m_effectiveHome = m_homeDirectory;
            m_effectiveShell = m_shell;
            m_effectiveGecos = m_gecos;
            m_effectiveProfileState = m_profileState;
        }

        /// <summary>
        /// Search-result twin of the DirectoryEntry overload. Both decide the layout from the
        /// displayName marker and either fill all seven outputs or throw. The keywords data is
        /// parsed in both layouts, because the profile state lives there even when the other values
        /// use separate attributes.
        /// </summary>
        private void GetNssProperty(
            SearchResult result,
            out string name, out Int64? uid, out Int64? gid, out string homeDir,
            out string shell, out string gecos, out UserProfileState? state)
        {
            // get CimString property
            ICollection data = DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_DATA);

            // get schema version
            string schemaString = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION), null);
            // The comparison ignores case. A missing marker gives null, which equals neither
            // string and leads to Unknown. Example: "$CimsLocalUserVersion2" selects
            // DALRIVIK_RFC_2307_3.
            ZoneSchema schemaVersionInCims = (string.Compare(schemaString, LocalUserUnixProfile.CURRENT_RFC_VERSION_STRING, true) == 0) ? ZoneSchema.DALRIVIK_RFC_2307_3 :
                                            ((string.Compare(schemaString, LocalUserUnixProfile.CURRENT_STD_VERSION_STRING, true) == 0) ? ZoneSchema.Dynamic_Schema_5_0 : ZoneSchema.Unknown);

            CimsData cimsObj = new CimsData(data);

            if (schemaVersionInCims == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_NAME), null);
                uid = DirectoryServices.GetUIntFromProperty(result, ADOBJECT_ATTRIBUTE_USER_UID);
                shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_SHELL), null);
                homeDir = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY), null);
                gecos = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_USER_GECOS), null);
                gid = DirectoryServices.GetUIntFromProperty(result, ADOBJECT_ATTRIBUTE_USER_GID);
                // Even in the attribute layout the state comes from keywords, matching Commit,
                // which writes it there for either schema.
                state = GetProfileStateFromCimsDataObject(cimsObj, ATTRIBUTE_PROFILE_FLAG);
            }
            else if (schemaVersionInCims == ZoneSchema.Dynamic_Schema_5_0)
            {
                name = cimsObj[ATTRIBUTE_LOGIN].Value as string;
                uid = GetUidFromCimsDataObject(cimsObj, ATTRIBUTE_UID);
                shell = cimsObj[ATTRIBUTE_SHELL].Value as string;
                homeDir = cimsObj[ATTRIBUTE_HOME].Value as string;
                gecos = cimsObj[ATTRIBUTE_GECOS].Value as string;
                gid = GetUidFromCimsDataObject(cimsObj, ATTRIBUTE_GID);
                state = GetProfileStateFromCimsDataObject(cimsObj, ATTRIBUTE_PROFILE_FLAG);
            }
            else
            {
                // Reached for Unknown, that is, an object whose marker matches neither version.
                // The constructors, Refresh and Commit all fail with this exception for such an
                // object.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Reads from the entry's property cache, so the values are as current as the last load or
        /// RefreshCache. Refresh refreshes selected attributes before calling this overload.
        /// </summary>
        private void GetNssProperty(DirectoryEntry de,
            out string name, out Int64? uid, out Int64? gid, out string homeDir,
            out string shell, out string gecos, out UserProfileState? state)
        {
            // get CimString property
            ICollection data = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA);

            // get schema version
            string schemaString = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION), null);
            ZoneSchema schemaVersionInCims = (string.Compare(schemaString, LocalUserUnixProfile.CURRENT_RFC_VERSION_STRING, true) == 0) ? ZoneSchema.DALRIVIK_RFC_2307_3 :
                                            ((string.Compare(schemaString, LocalUserUnixProfile.CURRENT_STD_VERSION_STRING, true) == 0) ? ZoneSchema.Dynamic_Schema_5_0 : ZoneSchema.Unknown);

            CimsData cimsObj = new CimsData(data);

            if (schemaVersionInCims == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_NAME), null);
                uid = DirectoryServices.GetUIntFromProperty(de, ADOBJECT_ATTRIBUTE_USER_UID);
                shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_SHELL), null);
                homeDir = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY), null);
                gecos = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS), null);
                gid = DirectoryServices.GetUIntFromProperty(de, ADOBJECT_ATTRIBUTE_USER_GID);
                state = GetProfileStateFromCimsDataObject(cimsObj, ATTRIBUTE_PROFILE_FLAG);
            }
            else if (schemaVersionInCims == ZoneSchema.Dynamic_Schema_5_0)
            {
                name = cimsObj[ATTRIBUTE_LOGIN].Value as string;
                uid = GetUidFromCimsDataObject(cimsObj, ATTRIBUTE_UID);
                shell = cimsObj[ATTRIBUTE_SHELL].Value as string;
                homeDir = cimsObj[ATTRIBUTE_HOME].Value as string;
                gecos = cimsObj[ATTRIBUTE_GECOS].Value as string;
                gid = GetUidFromCimsDataObject(cimsObj, ATTRIBUTE_GID);
                state = GetProfileStateFromCimsDataObject(cimsObj, ATTRIBUTE_PROFILE_FLAG);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Writes a zone-level audit entry for a profile without a computer and a computer-level
        /// one otherwise; when neither computer nor zone is known, nothing is logged. The first
        /// InternalComputer access may query the directory.
        /// </summary>
        private void LogSuccessEvent(DcAuditTrail.OpType opType)
        {
            if (InternalComputer == null && Zone != null)
            {
                new DcAuditTrail.ZoneLocalUserOperation().Success(opType, Zone.FullName, Name);
            }
            else if (InternalComputer != null)
            {
                new DcAuditTrail.ComputerLocalUserOperation().Success(opType, InternalComputer.Name, Zone.FullName, Name);
            }
        }

        /// <summary>
        /// Failure counterpart, with the same choice between zone and computer events.
        /// </summary>
        private void LogFailureEvent(DcAuditTrail.OpType opType, string error)
        {
            if (InternalComputer == null && Zone != null)
            {
                new DcAuditTrail.ZoneLocalUserOperation().Failure(opType, Zone.FullName, Name, error);
            }
            else if (InternalComputer != null)
            {
                new DcAuditTrail.ComputerLocalUserOperation().Failure(opType, InternalComputer.Name, Zone.FullName, Name, error);
            }
        }

        //
        // IUserUnixProfile implementation
        //
        /// <summary>
        /// Gets the name of the local user
        /// </summary>
        public String Name
        {
            get { return m_name; }
            // Renaming is not supported through this property; the name changes only through the
            // constructors, Refresh or InheritFromParent.
            set { throw new InvalidOperationException("Name cannot be modified."); }
        }

        /// <summary>
        /// Gets/sets the UID of the local user
        /// </summary>
        public Int32 UID
        {
            // Throws when the UID is undefined instead of returning a placeholder; IsUidDefined
            // lets callers check beforehand.
            get
            {
                if (m_uid == null)
                    throw new InvalidOperationException();
                return (Int32)UserId;
            }
            set { UserId = value; }
        }

        /// <summary>
        /// Gets/sets the UID of the local user
        /// </summary>
        public Int64 UserId
        {
            get
            {
                if (m_uid == null)
                    throw new InvalidOperationException();
                return m_uid.Value;
            }
            set
            {
                // Only the field changes. The directory sees the new value when Commit runs,
                // because the dirty flag makes Commit compare the fields with the stored values.
                m_uid = value; m_isScpDirty = true;
            }
        }

        /// <summary>
        /// Gets/sets the login shell of the local user
        /// </summary>
        public String Shell
        {
            get { return m_shell; }
            set { m_shell = value; m_isScpDirty = true; }
        }

        /// <summary>
        /// Gets/sets the home directory path of the local user
        /// </summary>
        public String HomeDirectory
        {
            get { return m_homeDirectory; }
            set { m_homeDirectory = value; m_isScpDirty = true; }
        }

        /// <summary>
        /// Gets/sets the gid of the local user's primary group
        /// </summary>
        public Int32 GID
        {
            get
            {
                if (m_gid == null)
                    throw new InvalidOperationException();
                // PrimaryGroup throws the same way when the GID is undefined.
                return (int)PrimaryGroup;
            }
            set { PrimaryGroup = (uint)value; }
        }

        /// <summary>
        /// Gets/sets the gid of the local user's primary group
        /// </summary>
        public Int64 PrimaryGroup
        {
            get
            {
                if (m_gid == null)
                    throw new InvalidOperationException();
                return m_gid.Value;
            }
            set { m_gid = value; m_isScpDirty = true; }
        }

        /// <summary>
        /// Gets the local group profile of the user's primary group.
        /// </summary>
        /// <returns>
        /// The group profile of the user's primary group, or null if the
        /// user's primary group is not defined or if the appropriate group
        /// profile could not be found locally.
        /// </returns>
        public IGroupUnixProfile GetPrimaryGroup()
        {
            // Returns null for an undefined or negative GID. The lookup always goes through Zone,
            // which for a computer-bound profile is the computer's zone.
            IGroupUnixProfile group = null;
            if (m_gid != null)
            {
                if (m_gid.Value >= 0)
                {
                    group = Zone.GetLocalGroupUnixProfileByGid(m_gid.Value);
                }
            }
            return group;
        }

        /// <summary>
        /// Gets/sets the profile state of the local user
        /// </summary>
        public UserProfileState ProfileState
        {
            get
            {
                if (m_profileState == null)
                    throw new InvalidOperationException();
                return m_profileState.Value;
            }
            set { m_profileState = value; m_isScpDirty = true; }
        }

        /// <summary>
        /// Gets the local user type.
        /// </summary>
        public UserUnixProfileType Type
        {
            // Always Local; the not-applicable messages further down embed this value.
            get { return UserUnixProfileType.Local; }
        }

        /// <summary>
        /// Check if the local user is readable
        /// </summary>
        public bool IsReadable
        {
            // Checks allowedAttributes on the object itself after refreshing that attribute;
            // without an entry the answer stays true. The DALRIVIK_RFC_2307_3 layout needs the
            // marker, name, UID, GID, shell, home and keywords attributes. Dynamic_Schema_5_0
            // needs only the marker and keywords, and any other schema leaves the result true.
            get
            {
                bool readable = true;
                DirectoryEntry de = InternalDirectoryEntry;
                if (de != null)
                {
                    DirectoryEntryEx.RefreshCache(de, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_READ });
                    PropertyValueCollection props = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_ALLOWED_READ);

                    // A computer-bound profile uses the computer's schema, others the zone's.
                    ZoneSchema schema = InternalComputer == null ? Zone.Schema
                        : ((HierarchicalZoneComputer)InternalComputer).Schema;
                    if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        // The && chain stops at the first false, so a null props is never passed
                        // to Contains.
                        readable = readable && props != null;
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_USER_NAME);
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_USER_UID);
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_USER_GID);
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_USER_SHELL);
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY);
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                    else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        readable = readable && props != null;
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                        readable = readable && props.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                }
                return readable;
            }
        }

        /// <summary>
        /// Check if the local user is writable
        /// </summary>
        public bool IsWritable
        {
            // Without an entry the question is whether the object could be created:
            // IsDirectoryEntryOnRodc must be false for the zone, and the container's
            // allowedChildClassesEffective must include the profile class. With an entry,
            // IsDirectoryEntryOnRodc must be false for it, and allowedAttributesEffective must
            // list the attributes of the schema's layout.
            get
            {
                bool writable = true;
                DirectoryEntry de = InternalDirectoryEntry;
                if (de == null)
                {
                    // If we don't have a DirectoryEntry, we can only test if it's on
                    // an RODC (and thus not writable) and whether the object can be created.
                    if (m_zone != null || this.InternalComputer != null)
                    {
                        writable = writable && !DirectoryServices.IsDirectoryEntryOnRodc(m_zone.ADsPath, this.Cims.UserName, this.Cims.Password);

                        // if it's on RODC, definitely not writable
                        if (writable)
                        {
                            // Write permission is determined by attribute 'allowedAttributesEffective' and 'allowedChildClassesEffective'

                            DirectoryEntry localUsersContainer = (InternalComputer != null) ? ((HierarchicalZoneComputer)InternalComputer).GetLocalUsersContainer() : m_zone.GetLocalUsersContainer();
                            DirectoryEntryEx.RefreshCache(localUsersContainer, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_CREATE });
                            PropertyValueCollection writeableClasses = DirectoryEntryEx.GetProperties(localUsersContainer, ADOBJECT_ATTRIBUTE_ALLOWED_CREATE);

                            // A container that does not allow this class makes a new profile
                            // unwritable, even when the controller test passed.
                            writable = writable && writeableClasses.Contains(LocalUserUnixProfile.ADOBJECT_SCHEMA_CLASS);
                        }
                    }
                    else
                    {
                        writable = false;
                    }
                }
                else
                {
                    writable = writable && !DirectoryServices.IsDirectoryEntryOnRodc(de, this.Cims.UserName, this.Cims.Password);

                    if (writable)
                    {
                        DirectoryEntryEx.RefreshCache(de, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_WRITE });
                        PropertyValueCollection allowedAttrs = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_ALLOWED_WRITE);

                        ZoneSchema schema = InternalComputer == null ? m_zone.Schema
                            : ((HierarchicalZoneComputer)InternalComputer).Schema;
                        if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            writable = writable && allowedAttrs.Contains(ADOBJECT_ATTRIBUTE_USER_NAME);
                            writable = writable && allowedAttrs.Contains(ADOBJECT_ATTRIBUTE_USER_UID);
                            writable = writable && allowedAttrs.Contains(ADOBJECT_ATTRIBUTE_USER_GID);
                            writable = writable && allowedAttrs.Contains(ADOBJECT_ATTRIBUTE_USER_SHELL);
                            writable = writable && allowedAttrs.Contains(ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY);
                            writable = writable && allowedAttrs.Contains(ADOBJECT_ATTRIBUTE_DATA);
                        }
                        else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            writable = writable && allowedAttrs.Contains(ADOBJECT_ATTRIBUTE_DATA);
                        }
                    }
                }
                return writable;
            }
        }

        /// <summary>
        /// Gets the unique identifier (GUID) for this local user
        /// </summary>
        public String ID
        {
            // Cached after the first call. The order of preference is: the objectGUID captured at
            // construction, then the entry's Guid in braces, then "zone full name/name", such as
            // "Z/user1" for an uncommitted profile in zone Z. Because the value is cached, such a
            // profile keeps that fallback ID after Commit creates its object.
            get
            {
                if (m_id == null)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (de != null)
                    {
                        m_id = de.Guid.ToString("B");
                    }
                    if (m_id == null)
                    {
                        m_id = String.Format("{0}/{1}", m_zone.FullName, m_name);
                    }
                }
                return m_id;
            }
        }

        /// <summary>
        /// Gets a key value suitable of identifying this user.
        /// The key consists of the unique ID, the "at" character, and the domain that owns this user
        /// </summary>
        public String Key
        {
            // Unlike ID, the Guid is formatted without braces, giving "guid@domain", with the
            // domain taken from the entry's path. An unsaved profile yields an empty string.
            get
            {
                String key = String.Empty;
                DirectoryEntry de = InternalDirectoryEntry;
                if (de != null)
                {
                    string domainName = DirectoryServices.GetDomainNameFromDN(de.Path);
                    key = String.Format("{0}@{1}", de.Guid, domainName);
                }
                return key;
            }
        }

        /// <summary>
        /// Gets the LDAP ADs Path to the profile
        /// </summary>
        public String ADsPath
        {
            // Before the entry is opened, the stored path is returned without touching the
            // directory; afterwards the entry's own path is returned, or null when neither exists.
            get
            {
                if (m_de == null && m_path != null)
                    return m_path;
                else
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (de == null)
                        return null;
                    return de.Path;
                }
            }
        }

        /// <summary>
        /// (Not Supported) Gets or sets a value indicating whether or not the local user is unix-enabled
        /// </summary>
        public bool UnixEnabled
        {
            // Both accessors throw, so local profiles cannot use this property at all.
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
        /// Gets the containing Zone.
        /// </summary>
        public IHierarchicalZone Zone
        {
            // Resolved once and cached in m_zone: from the computer if there is one, otherwise
            // from the entry's DN. The zone is the DN's grandparent, which skips the container
            // level; "CN=user1,CN=c,CN=Z,DC=d" gives "CN=Z,DC=d". That DN is looked up in the
            // EffectiveCache first and only then read from a domain controller.
            get
            {
                if (m_zone == null)
                {
                    IHierarchicalZoneComputer computer = this.GetComputer();
                    if (computer != null)
                    {
                        m_zone = computer.Zone;
                    }
                    else
                    {
                        DirectoryEntry de = InternalDirectoryEntry;
                        if (de != null)
                        {
                            // Resolve zone from DirectoryEntry

                            string parentDN = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN((String)DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DN).Value));

                            // Get zone from cache
                            EffectiveCache cache = CacheSession.Cache;
                            bool isGetFromCache = false;
                            if (cache != null)
                            {
                                EffectiveCache.ZoneObjectCache cachedZone;
                                isGetFromCache = cache.TryGetZone(parentDN, out cachedZone);
                                // A cache hit that holds null records an earlier failed lookup;
                                // m_zone stays null and no directory search is repeated.
                                if (isGetFromCache && cachedZone != null)
                                {
                                    m_zone = new Zone(cachedZone, m_cims);
                                }
                            }

                            // Runs only on a cache miss. A controller in the zone's domain is
                            // chosen through GetDcOnDomain, and the zone is read with Zone's own
                            // required attributes.
                            if (!isGetFromCache)
                            {
                                // Search zone on DC

                                string ldapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(parentDN)), parentDN);
                                DirectoryEntry zoneEntry = DirectoryServices.GetDirectoryEntry(ldapPath, m_cims.UserName, m_cims.Password, API.Zone.REQUIRED_ATTRIBUTES);
                                if (zoneEntry != null)
                                    m_zone = new Zone(zoneEntry, m_cims);

                                // Cache it
                                if (cache != null)
                                {
                                    EffectiveCache.ZoneObjectCache zoneCacheObj = null;
                                    if (zoneEntry != null)
                                        zoneCacheObj = EffectiveCache.ZoneObjectCache.Get(zoneEntry);

                                    // Stores null as well when the zone object could not be
                                    // opened, so later profiles under the same DN skip the search.
                                    cache.SetZone(parentDN, zoneCacheObj);
                                }
                            }
                        }
                    }
                }
                return m_zone;
            }
        }
        //
        // IZone implementation - belong to which zone
        //
        IZone IUserUnixProfile.Zone
        {
            get
            {
                return Zone;
            }
        }

        /// <summary>
        /// (Not Implemented) Gets the user object associated with this profile.
        /// </summary>
        public IUser User { get { return null; } }

        /// <summary>
        /// Marks the local user profile to be deleted.  Changes are not final until the Commit method is called
        /// </summary>
        public void Delete()
        {
            // Only sets a flag: Validate then skips all checks, and the next Commit removes the
            // object. Apart from construction, only Refresh clears the flag.
            m_isMarkedDelete = true;
        }

        /// <summary>
        /// Refreshes the local user profile with the current properties
        /// </summary>
        public void Refresh()
        {
            // Discards unsaved edits. It clears the delete mark, reloads the listed attributes
            // into the entry's cache, rereads all values and resets inheritance. gecos and the
            // displayName marker are not in the refresh list, so GetNssProperty reads those two
            // from the cache as it was. For a profile with no entry the fields are kept, but the
            // dirty flag is still cleared.
            m_isMarkedDelete = false;
            DirectoryEntry de = InternalDirectoryEntry;
            if (de != null)
            {
                string[] propsToRefresh = new string[] { ADOBJECT_ATTRIBUTE_DATA, ADOBJECT_ATTRIBUTE_USER_NAME, ADOBJECT_ATTRIBUTE_USER_UID, ADOBJECT_ATTRIBUTE_USER_GID,
                    ADOBJECT_ATTRIBUTE_USER_SHELL, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY};
                DirectoryEntryEx.RefreshCache(de, propsToRefresh);
                // Forgets the computer, so InternalComputer derives it again from the DN on next
                // use.
                m_computer = null;
                m_isComputerBound = false;
                GetNssProperty(de, out m_name, out m_uid, out m_gid, out m_homeDirectory, out m_shell,
                    out m_gecos, out m_profileState);
            }
            InitializeEffective();
            m_isScpDirty = false;
        }

        /// <summary>
        /// Validates the current settings. 
        /// </summary>
        /// <remarks>Throws an exception if the profile is currently invalid</remarks>
        public void Validate()
        {
            // A profile marked for deletion passes without checks. The name, shell and home format
            // checks run only after an edit, while the duplicate searches run on every call.
            if (m_isMarkedDelete)
                return;

            if (!IsNameDefined)
                throw new ApplicationException("Username must be defined.");
            if (m_isScpDirty && !SolraFen.Util.Validation.IsValidUnixUserName(Name))
                throw new ApplicationException(String.Format("Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.", Name, Zone));
            if (m_isScpDirty && IsShellDefined && !SolraFen.Util.Validation.IsValidUnixPath(Shell))
            {
                // Reached only when IsValidUnixPath rejects the shell; the branches choose a
                // message. A rejected shell that starts with "%" and contains no space raises
                // nothing and passes.
                if ((Shell == null) || (Shell.Length <= 0))
                    throw new ApplicationException(String.Format("Shell is empty in zone '{0}'", Zone));
                else if (!Shell.StartsWith("/") && !Shell.StartsWith("%"))
                    throw new ApplicationException(String.Format("Invalid shell in zone '{0}'.  Shell must start with /", Zone));
                else if (Shell.Contains(" "))
                    throw new ApplicationException(String.Format("Invalid shell in zone '{0}'.  Shell cannot contain space", Zone));
                else if (!Shell.StartsWith("%"))
                    throw new ApplicationException(String.Format("Invalid shell in zone '{0}': {1}", Zone, Shell));
            }
            // Same cascade for the home directory: a rejected value starting with "%" and without
            // spaces passes.
            if (m_isScpDirty && IsHomeDirectoryDefined && !SolraFen.Util.Validation.IsValidUnixPath(HomeDirectory))
            {
                if ((HomeDirectory == null) || (HomeDirectory.Length <= 0))
                    throw new ApplicationException(String.Format("Home directory is empty in zone '{0}'", Zone));
                else if (!HomeDirectory.StartsWith("/") && !HomeDirectory.StartsWith("%"))
                    throw new ApplicationException(String.Format("Invalid home directory in zone '{0}'.  Home directory must start with a /", Zone));
                else if (HomeDirectory.Contains(" "))
                    throw new ApplicationException(String.Format("Invalid home directory in zone '{0}'.  Home directory cannot contain space", Zone));
                else if (!HomeDirectory.StartsWith("%"))
                    throw new ApplicationException(String.Format("Invalid home directory in zone '{0}': {1}", Zone, HomeDirectory));
            }

            // check for duplicate Name/UID
            IHierarchicalZone zone = Zone;
            // Zone resolves lazily; an unresolvable zone stops validation here.
            if (zone == null)
                throw new ApplicationException("Unsupported zone type");

            // Duplicates are searched in the same container Commit writes to, using the computer's
            // schema when there is a computer.
            if (IsUidDefined || IsNameDefined)
            {
                HierarchicalZoneComputer computer = (this.GetComputer() as HierarchicalZoneComputer);
                ZoneSchema schema = computer != null ? computer.Schema : this.Zone.Schema;

                DirectoryEntry usersContainer = (computer != null) ? computer.InternalLocalUsersContainer : zone.GetLocalUsersContainer();
                // HasDuplicatedEntry ignores this profile's own object, so an unchanged committed
                // profile does not collide with itself.
                if (IsNameDefined && HasDuplicatedEntry(usersContainer, GetSearchFilter(Name, schema)))
                {
                    throw new ApplicationException(String.Format("Duplicated username '{0}' in zone '{1}'", Name, zone.Name));
                }

                // Same rule for the UID; an undefined UID is not searched.
                if (IsUidDefined && HasDuplicatedEntry(usersContainer, GetSearchFilter(UserId, schema)))
                {
                    throw new ApplicationException(String.Format("Duplicated UID '{0}' in zone '{1}'", UserId, zone.Name));
                }
            }
        }

        /// <summary>
        /// Returns true for the first match whose Guid differs from this profile's entry, so an
        /// unsaved profile treats every match as a duplicate. Only direct children of the container
        /// are searched.
        /// </summary>
        private bool HasDuplicatedEntry(DirectoryEntry usersContainer, ISearchFilter filter)
        {
            using (DirectorySearcherEx search = new DirectorySearcherEx(usersContainer))
            {
                search.SearchScope = SearchScope.OneLevel;
                search.SearchFilter = filter;
                using (SearchResultCollection foundObjs = search.FindAll())
                {
                    foreach (SearchResult result in foundObjs)
                    {
                        DirectoryEntry de = result.GetDirectoryEntry();
                        // The first call may open this profile's entry through
                        // InternalDirectoryEntry.
                        if (this.InternalDirectoryEntry == null || this.InternalDirectoryEntry.Guid != de.Guid)
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Commits the current local user profile to Active Directory.  Validate is always called first.
        /// </summary>
        public void Commit()
        {
            // Follows one of three paths: remove a marked object, or create a missing one, and
            // then write the changed values. isCreated here means "something needs CommitChanges"
            // and is set by creation and by every changed value. Commit does not call Validate
            // itself.
            bool isCreated = false;

            // Get SCP
            DirectoryEntry de = InternalDirectoryEntry;
            if ((de == null) && (m_path != null))
            {
                // failed to get the user profile entry in previous step
                throw new ApplicationException("Failed to get DirectoryEntry of user profile: " + m_path);
            }

            // Delete user profile
            if ((de != null) && m_isMarkedDelete)
            {
                try
                {
                    // The order is remove, stamp the container, then log. Any failure in these
                    // steps is logged as a delete failure and rethrown, and the entry is disposed
                    // only after success.
                    DirectoryEntryEx.Remove(de);

                    // Update timestamp if supported
                    UpdateTimeStamp();

                    LogSuccessEvent(DcAuditTrail.OpType.Delete);

                    de.Dispose();
                    // Leaves no entry and no path, so a later Commit would take the create branch;
                    // m_isMarkedDelete stays set until Refresh.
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
                // The schema comes from the computer when bound, else from the zone. It decides
                // the layout written below, independent of the marker the object already carries.
                HierarchicalZoneComputer computer = (this.InternalComputer as HierarchicalZoneComputer);
                ZoneSchema schema = computer != null ? computer.Schema : this.Zone.Schema;

                // Create user profile if not exist
                bool isNew = (de == null);
                if (isNew)
                {
                    // Same container that Validate searched for duplicates.
                    DirectoryEntry usersContainer = (computer != null) ? computer.InternalLocalUsersContainer : m_zone.GetLocalUsersContainer();

                    string cn = DirectoryServices.GetCNFromName(m_name);

                    try
                    {
                        // The bare object is created and committed first, and only afterwards are
                        // its attributes assigned; those go out in the second CommitChanges near
                        // the end.
                        DirectoryEntry createdDe = usersContainer.Children.Add(cn, LocalUserUnixProfile.ADOBJECT_SCHEMA_CLASS);
                        DirectoryEntryEx.CommitChanges(createdDe);

                        // Assigning both makes the rest of Commit, and later calls, work on the
                        // new object.
                        InternalDirectoryEntry = de = createdDe;

                        // update timestamp is supported
                        UpdateTimeStamp();

                        LogSuccessEvent(DcAuditTrail.OpType.Create);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        // The existing-name HRESULT becomes ObjectAlreadyExistsException carrying
                        // the container's canonical name. Any other error is logged with its own
                        // message and rethrown unchanged.
                        if (e.ErrorCode == E_OBJECT_ALREADY_EXISTS)
                        {
                            String message = String.Format("An attempt was made to add an object to the directory '{0}' with a name '{1}' that is already in use.", DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(usersContainer.Path)), Name);
                            LogFailureEvent(DcAuditTrail.OpType.Create, message);
                            throw new ObjectAlreadyExistsException(Name, DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(usersContainer.Path)), message);
                        }
                        LogFailureEvent(DcAuditTrail.OpType.Create, e.Message);
                        throw;
                    }
                    catch (Exception e)
                    {
                        LogFailureEvent(DcAuditTrail.OpType.Create, e.Message);
                        throw;
                    }

                    // For DALRIVIK_RFC_2307_3, the posixAccount auxiliary class is added and
                    // committed at once when the forest reports no static RFC 2307 zone support.
                    // This happens before the RFC attributes are assigned further down.
                    if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        string domainName = DirectoryServices.GetDomainNameFromDN(usersContainer.Path);

                        if (m_cims.Session.GetForest(domainName).IsSupportStaticRfc2307Zone(m_cims.Session) == false)
                        {
                            DirectoryEntryEx.GetProperties(de, "objectClass").Add(LocalUserUnixProfile.ADOBJECT_SCHMEA_CLASS_AUXILIARY);
                            DirectoryEntryEx.CommitChanges(de);
                        }
                    }

                    // Update attribute
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value =
                        schema == ZoneSchema.DALRIVIK_RFC_2307_3 ? LocalUserUnixProfile.CURRENT_RFC_VERSION_STRING :
                        (schema == ZoneSchema.Dynamic_Schema_5_0 ? LocalUserUnixProfile.CURRENT_STD_VERSION_STRING : null);
                    // Forces the final CommitChanges, so the marker is written even when no value
                    // is dirty.
                    isCreated = true;
                }

                // Compares each field with what GetNssProperty reads back from the entry and
                // touches only the values that differ. For a new object, the marker assigned just
                // above is in the entry's cache, which lets GetNssProperty pick a layout instead
                // of throwing.
                if (m_isScpDirty)
                {
                    // check if there's any change, update only when the change is found
                    CimsData cimsProps = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));

                    string name;
                    Int64? uid;
                    Int64? gid;
                    string homeDir;
                    string shell;
                    string gecos;
                    UserProfileState? state;
                    // Reads the stored values for comparison. cimsProps above collects every
                    // keywords change in one instance, and after each change the whole data is
                    // serialized back, so later writes include earlier ones.
                    GetNssProperty(de, out name, out uid, out gid, out homeDir, out shell, out gecos, out state);

                    // Set name
                    if (!string.Equals(name, m_name))
                    {
                        // Dynamic_Schema_5_0 edits the login entry inside keywords.
                        // DALRIVIK_RFC_2307_3 sets the uid attribute, or clears it for a null or
                        // empty name. Any other schema changes nothing but still forces the
                        // commit.
                        if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            cimsProps[ATTRIBUTE_LOGIN].Value = m_name;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsProps.GetData();
                        }
                        else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            if (!string.IsNullOrEmpty(m_name))
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_NAME).Value = m_name;
                            }
                            else
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_NAME).Clear();
                            }
                        }
                        isCreated = true;
                    }

                    // Nullable comparison: equal values, or both null, skip the write. A stored
                    // 1001 against a held 1001 does nothing, while a stored null against 1001
                    // writes.
                    if (uid != m_uid)
                    {
                        if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            cimsProps[ATTRIBUTE_UID].Value = m_uid;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsProps.GetData();
                        }
                        else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            if (m_uid != null)
                            {
                                // uidNumber is written as a 32-bit int.
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_UID).Value = (int)m_uid.Value;
                            }
                            else
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_UID).Clear();
                            }
                        }
                        isCreated = true;
                    }

                    // Set shell
                    if (shell != m_shell)
                    {
                        // != on strings compares content, so an unchanged shell is skipped. In the
                        // attribute layout, a null or empty shell clears loginShell.
                        if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            cimsProps[ATTRIBUTE_SHELL].Value = m_shell;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsProps.GetData();
                        }
                        else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            if (!string.IsNullOrEmpty(m_shell))
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_SHELL).Value = m_shell;
                            }
                            else
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_SHELL).Clear();
                            }
                        }
                        isCreated = true;
                    }
                    // Set GID
                    if (gid != m_gid)
                    {
                        // The GID follows the UID pattern: a keywords entry, or gidNumber as a
                        // 32-bit int, cleared when undefined.
                        if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            cimsProps[ATTRIBUTE_GID].Value = m_gid;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsProps.GetData();
                        }
                        else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            if (m_gid != null)
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GID).Value = (int)m_gid.Value;
                            }
                            else
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GID).Clear();
                            }
                        }
                        isCreated = true;
                    }
                    // Set home directory
                    if (homeDir != m_homeDirectory)
                    {
                        if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            cimsProps[ATTRIBUTE_HOME].Value = m_homeDirectory;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsProps.GetData();
                        }
                        else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            if (!string.IsNullOrEmpty(m_homeDirectory))
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY).Value = m_homeDirectory;
                            }
                            else
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY).Clear();
                            }
                        }
                        isCreated = true;
                    }
                    // Set gecos
                    if (gecos != m_gecos)
                    {
                        if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            cimsProps[ATTRIBUTE_GECOS].Value = m_gecos;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsProps.GetData();
                        }
                        else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            if (!string.IsNullOrEmpty(m_gecos))
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS).Value = m_gecos;
                            }
                            else
                            {
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS).Clear();
                            }
                        }
                        isCreated = true;
                    }
                    // Set profile state in cims data
                    if (state != m_profileState)
                    {
                        // The state is written to keywords for both schemas, as its int value when
                        // defined.
                        if (m_profileState != null)
                            cimsProps[ATTRIBUTE_PROFILE_FLAG].Value = (int)m_profileState.Value;
                        else
                            cimsProps[ATTRIBUTE_PROFILE_FLAG].Value = m_profileState;
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsProps.GetData();
                        isCreated = true;
                    }
                }

                // A single CommitChanges sends all assignments, and the dirty flag is cleared only
                // when it succeeds. Update events are logged only for existing objects, since
                // creation already logged Create; a failure here for a new object is rethrown
                // without an audit entry.
                if (isCreated)
                {
                    // commit all changes
                    try
                    {
                        DirectoryEntryEx.CommitChanges(de);
                        m_isScpDirty = false;

                        // Update timestamp if supported
                        UpdateTimeStamp();

                        if (!isNew) LogSuccessEvent(DcAuditTrail.OpType.Update);
                    }
                    catch (Exception e)
                    {
                        if (!isNew) LogFailureEvent(DcAuditTrail.OpType.Update, e.Message);

                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Records the change time in the owning container. Its description holds CimsData whose
        /// lastupdatetime entry receives the current time as a UTC Windows file time in decimal
        /// text, and the container is committed at once. A computer-bound profile stamps the
        /// computer's container, others the zone's.
        /// </summary>
        private void UpdateTimeStamp()
        {
            if (this.InternalComputer != null)
            {
                DirectoryEntry usersContainer = ((HierarchicalZoneComputer)this.InternalComputer).GetLocalUsersContainer();

                CimsData data = new CimsData(DirectoryEntryEx.GetProperties(usersContainer, LocalUserUnixProfile.CONTAINER_ATTRIBUTE_DATA));
                data[LocalUserUnixProfile.ATTRIBUTE_LAST_UPDATE_TIME].Value = DateTime.Now.ToFileTimeUtc().ToString();
                DirectoryEntryEx.GetProperties(usersContainer, LocalUserUnixProfile.CONTAINER_ATTRIBUTE_DATA).Value = data.GetData();
                DirectoryEntryEx.CommitChanges(usersContainer);
            }
            else
            {
                DirectoryEntry usersContainer = this.Zone.GetLocalUsersContainer();

                CimsData data = new CimsData(DirectoryEntryEx.GetProperties(usersContainer, LocalUserUnixProfile.CONTAINER_ATTRIBUTE_DATA));
                data[LocalUserUnixProfile.ATTRIBUTE_LAST_UPDATE_TIME].Value = DateTime.Now.ToFileTimeUtc().ToString();
                DirectoryEntryEx.GetProperties(usersContainer, LocalUserUnixProfile.CONTAINER_ATTRIBUTE_DATA).Value = data.GetData();
                DirectoryEntryEx.CommitChanges(usersContainer);
            }
        }

        /// <summary>
        /// Gets the DirectoryEntry that represents the local user
        /// </summary>
        /// <returns>The DirectoryEntry of the local user</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            // Returns a fresh DirectoryEntry from a base-scope search of the object itself,
            // separate from the one held internally. It gives null when there is no object or the
            // search finds nothing.
            DirectoryEntry deObj = InternalDirectoryEntry;
            if (deObj == null)
            {
                return null;
            }
            else
            {
                DirectoryEntry deResult = null;
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(deObj))
                {
                    searcher.SearchScope = SearchScope.Base;

                    SearchResult result = searcher.FindOne();
                    if (result != null)
                    {
                        deResult = result.GetDirectoryEntry();
                    }
                }
                return deResult;
            }
        }

        /// <summary>
        /// (Not Implemented) Gets a value indicating whether the local user profile is orphaned.
        /// A local user profile is orphaned if it is assigned to a NIS map but there is no corresponding 
        /// user object in Active Directory.
        /// </summary>
        /// <value>true if the user profile is orphaned; false otherwise</value>
        public bool IsOrphan { get { return false; } }

        /// <summary>
        /// (Not Implemented) Gets a value indicating whether the local user is foreign.
        /// A local user profile is foreign if it does not fall within the zones within
        /// the current forest.  This excludes preferred read only domain controllers.
        /// </summary>
        public bool IsForeign { get { return false; } }

        /// <summary>
        /// (Not Implemented) Gets a value indicating whether the local user is provided by Windows Services for Unix,
        /// otherwise identified as DALRIVIK Local Posix Users.
        /// </summary>
        public bool IsSFU { get { return false; } }

        /// <summary>
        ///  Gets the CIMS object
        /// </summary>
        public Cims Cims
        {
            get { return m_cims; }
        }

        /// <summary>
        /// Takes the server part of the path without opening the entry: from m_de when it is open,
        /// else from the stored path; null when neither exists.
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

        // Get associated computer if any. For zone login user, return null.
        private IHierarchicalZoneComputer InternalComputer
        {
            // Resolved at most once per binding: m_isComputerBound is set before the lookup, so a
            // failed lookup is not retried until Refresh resets it. The DN comes from the stored
            // path or, once the entry is open, from the entry itself. Its grandparent is tested
            // for being a computer zone, and both the answer and the computer are cached by LDAP
            // path in EffectiveCache.
            get
            {
                if (m_computer == null && !m_isComputerBound)
                {
                    m_isComputerBound = true;

                    string dnContainer = null;
                    if (!string.IsNullOrEmpty(m_path))
                        dnContainer = DirectoryServices.GetDNFromLdapPath(m_path);
                    if (string.IsNullOrEmpty(dnContainer))
                    {
                        DirectoryEntry de = InternalDirectoryEntry;
                        dnContainer = de == null ? null : (string)DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DN).Value;
                    }
                    if (!string.IsNullOrEmpty(dnContainer))
                    {
                        // Skips the container level as Zone does: "CN=user1,CN=c,CN=P,DC=d" yields
                        // "CN=P,DC=d".
                        string parentDN = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(dnContainer));
                        string parentLdapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(parentDN)), parentDN);

                        EffectiveCache cache = CacheSession.Cache;

                        // Check if it's a computer zone
                        bool? isComputerZone;
                        if (cache != null && cache.IsComputerZone.ContainsKey(parentLdapPath))
                            isComputerZone = cache.IsComputerZone[parentLdapPath];
                        else
                            isComputerZone = null;

                        // On a cache miss the parent is opened and tested. The answer is cached,
                        // and for a computer zone the computer is created and cached too.
                        if (!isComputerZone.HasValue)
                        {
                            DirectoryEntry de = new DirectoryEntryEx(parentLdapPath, m_cims.UserName, m_cims.Password);

                            isComputerZone = HierarchicalZoneComputer.IsComputerZone(de);

                            if (cache != null)
                            {
                                cache.IsComputerZone.Add(parentLdapPath, isComputerZone.Value);
                            }

                            // Create associated computer if it is computer zone
                            if (isComputerZone.Value)
                            {
                                m_computer = HierarchicalZoneComputer.GetComputerByComputerZone(m_cims, de);
                                if (cache != null)
                                    cache.Computers.Add(parentLdapPath, (HierarchicalZoneComputer)m_computer);
                            }
                        }
                        else if (isComputerZone.Value)
                        {
                            // isComputerZone has a value here only when it came from the cache, so
                            // cache is not null. If the computer itself is not cached, m_computer
                            // stays null.
                            if (cache.Computers.ContainsKey(parentLdapPath))
                                m_computer = cache.Computers[parentLdapPath];
                        }
                    }
                }
                return m_computer;
            }
        }

        /// <summary>
        /// Gets the HZ computer.
        /// </summary>
        /// <returns>
        /// HZ computer or null if the local user profile does not present a HZ computer.
        /// </returns>
        public IHierarchicalZoneComputer GetComputer()
        {
            return InternalComputer;
        }

        //
        // IZone implementation - belong to which zone
        //
        IHierarchicalZone IHierarchicalUser.Zone
        {
            get
            {
                return Zone;
            }
        }


        /// <summary>
        /// (Not Support) Gets if it's a secondary group
        /// </summary>
        public bool IsSecondary { get { return false; } }

        /// <summary>
        /// Gets/sets gecos
        /// </summary>
        public String Gecos
        {
            get { return m_gecos; }
            set { m_gecos = value; m_isScpDirty = true; }
        }

        public bool IsUseAutoPrivateGroup
        {
            get
            {
                // Every accessor of these auto-private-group properties throws for local users.
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
            set
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type));
            }
        }

        public bool IsUseAutoPrivateGroupDefined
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

        public bool EffectiveIsUseAutoPrivateGroup
        {
            get { throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type)); }
        }

        public bool IsEffectiveUseAutoPrivateGroupDefined
        {
            get { throw new InvalidOperationException(String.Format("This property is not applicable to {0} user", Type)); }
        }

        /// <summary>
        /// Only clearing is supported: true throws, while false runs the clear delegate and marks
        /// the profile dirty, so Commit removes the stored value.
        /// </summary>
        private void SetIsPropertyDefined(bool isDefined, PropertyClear clean)
        {
            if (isDefined)
            {
                throw new InvalidOperationException();
            }
            else if (clean != null)
            {
                clean();
                m_isScpDirty = true;
            }
        }

        /// <summary>
        /// Gets/sets name defined
        /// </summary>
        public bool IsNameDefined
        {
            // An empty name counts as undefined. The setter always throws, so the name cannot be
            // undefined through this property.
            get { return !String.IsNullOrEmpty(m_name); }
            set { throw new InvalidOperationException("Name must be defined."); }
        }

        /// <summary>
        /// Gets/sets UID defined
        /// </summary>
        public bool IsUidDefined
        {
            // Numeric and state values are undefined only when null; the string properties below
            // also treat an empty string as undefined.
            get { return (m_uid != null); }
            set { SetIsPropertyDefined(value, delegate() { m_uid = null; }); }
        }

        /// <summary>
        /// Gets/sets GID defined
        /// </summary>
        public bool IsPrimaryGroupDefined
        {
            get { return (m_gid != null); }
            set { SetIsPropertyDefined(value, delegate() { m_gid = null; }); }
        }

        /// <summary>
        /// Gets/sets home directory defined
        /// </summary>
        public bool IsHomeDirectoryDefined
        {
            get { return !String.IsNullOrEmpty(m_homeDirectory); }
            set { SetIsPropertyDefined(value, delegate() { m_homeDirectory = null; }); }
        }

        /// <summary>
        /// Gets/sets shell defined
        /// </summary>
        public bool IsShellDefined
        {
            get { return !String.IsNullOrEmpty(m_shell); }
            set { SetIsPropertyDefined(value, delegate() { m_shell = null; }); }
        }

        /// <summary>
        /// Gets/sets gecos defined
        /// </summary>
        public bool IsGecosDefined
        {
            get { return !String.IsNullOrEmpty(m_gecos); }
            set { SetIsPropertyDefined(value, delegate() { m_gecos = null; }); }
        }

        /// <summary>
        /// Gets/sets user profile state defined
        /// </summary>
        public bool IsProfileStateDefined
        {
            get { return (m_profileState != null); }
            set { SetIsPropertyDefined(value, delegate() { m_profileState = null; }); }
        }

        /// <summary>
        /// Inherits from parent profile.
        /// </summary>
        public void InheritFromParent()
        {
            // Drops every own value, the name included, so that all values come from inheritance.
            // Validate then rejects the profile, since IsNameDefined is false, unless it is marked
            // for deletion.
            m_name = null;
            m_uid = null;
            m_gid = null;
            m_homeDirectory = null;
            m_shell = null;
            m_gecos = null;
            m_profileState = null;

            m_isScpDirty = true;
        }

        /// <summary>
        /// Fills only the effective values still null from another profile and leaves the
        /// source-zone fields untouched, unlike RetrieveEffective.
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
            if (m_effectiveGid == null && profile.IsPrimaryGroupDefined)
            {
                m_effectiveGid = profile.PrimaryGroup;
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
            if (m_effectiveProfileState == null && profile.IsProfileStateDefined)
            {
                m_effectiveProfileState = profile.ProfileState;
            }
        }

        /// <summary>
        /// Uses whatever EffCache is set; without one, parent zones are found through Zone.Parent.
        /// </summary>
        public void ResolveEffectiveProfile()
        {
            FindEffectiveValue();
        }

        public string EffectiveName
        {
            get
            {
                // The own value wins when it is non-empty; otherwise the inherited one is
                // returned, which may be null.
                if (String.IsNullOrEmpty(m_name))
                {
                    return m_effectiveName;
                }
                return m_name;
            }
        }

        public Int64 EffectiveUid
        {
            get
            {
                // Throws when neither an own nor an inherited UID exists; IsEffectiveUidDefined
                // lets callers check first.
                Int64? value = m_uid == null ? m_effectiveUid : m_uid;
                if (value == null)
                {
                    throw new InvalidOperationException();
                }
                return value.Value;
            }
        }

        public Int64 EffectivePrimaryGroup
        {
            get
            {
                Int64? value = m_gid == null ? m_effectiveGid : m_gid;
                if (value == null)
                {
                    throw new InvalidOperationException();
                }
                return value.Value;
            }
        }

        public string EffectiveHomeDirectory
        {
            get
            {
                if (String.IsNullOrEmpty(m_homeDirectory))
                {
                    return m_effectiveHome;
                }
                return m_homeDirectory;
            }
        }

        public string EffectiveShell
        {
            get
            {
                if (String.IsNullOrEmpty(m_shell))
                {
                    return m_effectiveShell;
                }
                return m_shell;
            }
        }

        public string EffectiveGecos
        {
            get
            {
                if (String.IsNullOrEmpty(m_gecos))
                {
                    return m_effectiveGecos;
                }
                return m_gecos;
            }
        }

        public UserProfileState EffectiveProfileState
        {
            get
            {
                // Same rule for the profile state.
                UserProfileState? value = m_profileState == null ? m_effectiveProfileState : m_profileState;
                if (value == null)
                {
                    throw new InvalidOperationException();
                }
                return value.Value;
            }
        }

        public bool IsEffectiveNameDefined
        {
            get
            {
                // Mirrors EffectiveName: true when either value is non-empty.
                return !String.IsNullOrEmpty(m_name) || !string.IsNullOrEmpty(m_effectiveName);
            }
        }

        public bool IsEffectiveUidDefined
        {
            get
            {
                return (m_uid != null) || (m_effectiveUid != null);
            }
        }

        public bool IsEffectivePrimaryGroupDefined
        {
            get
            {
                return (m_gid != null) || (m_effectiveGid != null);
            }
        }

        public bool IsEffectiveHomeDirectoryDefined
        {
            get
            {
                return !String.IsNullOrEmpty(m_homeDirectory) || !string.IsNullOrEmpty(m_effectiveHome);
            }
        }

        public bool IsEffectiveShellDefined
        {
            get
            {
                return !String.IsNullOrEmpty(m_shell) || !string.IsNullOrEmpty(m_effectiveShell);
            }
        }

        public bool IsEffectiveGecosDefined
        {
            get
            {
                return !String.IsNullOrEmpty(m_gecos) || !string.IsNullOrEmpty(m_effectiveGecos);
            }
        }

        public bool IsEffectiveProfileStateDefined
        {
            get
            {
                return (m_profileState != null) || (m_effectiveProfileState != null);
            }
        }

        public IHierarchicalZone EffectiveNameZone
        {
            get
            {
                // These source-zone properties stay null until FindEffectiveValue takes the value
                // from some zone. Own values and values from InheritFromProfile leave them null.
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
                return m_effProfileStateZone;
            }
        }

        //
        // Role assignment related APIs.
        //

        private string GetLocalUserAssignee()
        {
            // Name "user1" gives "user1@localhost", the trustee string used for every role
            // assignment below.
            return String.Format("{0}@localhost", this.Name);
        }

        /// <summary>
        /// Add a user role assignment (administrative right "log into a server with this local account").
        /// </summary>
        /// <returns>
        /// A user role assignment.
        /// </returns>
        public IRoleAssignment AddUserRoleAssignment()
        {
            IRoleAssignment newUserRA = null;

            // A computer-bound profile gets its assignment through the computer, others through
            // Zone, which must then be a Zone instance.
            if (this.InternalComputer != null)
            {
                newUserRA = Dz.MzRoleAssignment.Create((HierarchicalZoneComputer)InternalComputer, null, this.GetLocalUserAssignee(), TrusteeType.LocalUser);
            }
            else
            {
                newUserRA = Dz.HzRoleAssignment.Create((Zone)this.Zone, null, this.GetLocalUserAssignee(), TrusteeType.LocalUser);
            }

            return newUserRA;
        }

        /// <summary>
        /// Gets the users role assignments (administrative right "log into a server with this local account").
        /// </summary>
        /// <returns>
        /// The user role assignments.
        /// </returns>
        public IRoleAssignments GetUserRoleAssignments()
        {
            // Uses m_zone directly rather than the Zone property, so a zone that was never
            // resolved gives null instead of a directory lookup.
            if (this.InternalComputer == null)
            {
                if (this.m_zone == null)
                {
                    return null;
                }
                else
                {
                    return Dz.RoleAssignments.CreateHzLocalUserAsgs((Zone)this.m_zone, this.GetLocalUserAssignee());
                }
            }
            else
            {
                return Dz.RoleAssignments.CreateMzLocalUserAsgs((HierarchicalZoneComputer)InternalComputer, this.GetLocalUserAssignee());
            }
        }

        /// <summary>
        /// A local account has no directory account whose effective roles could be resolved, so
        /// its effective assignments are its own.
        /// </summary>
        public IRoleAssignments GetEffectiveUserRoleAssignments()
        {
            // Null becomes an empty collection, so callers always receive a collection.
            return GetUserRoleAssignments() ?? Dz.RoleAssignments.CreateEmpty();
        }


        /// <summary>
        /// Gets the users' local role assignment (administrative right "log into a server with this local account").
        /// </summary>
        /// <param name="role">
        /// The role.
        /// </param>
        /// <returns>
        /// The users' local role assignment.
        /// </returns>
        public IRoleAssignment GetUserRoleAssignment(IRole role)
        {
            // Returns the first assignment of role for this user, or null when none exists or
            // neither computer nor zone is known.
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            // Get role assignments
            Dz.RoleAssignments userRAs = null;
            if (this.InternalComputer != null)
            {
                userRAs = Dz.RoleAssignments.CreateMzLocalUserAsgs((HierarchicalZoneComputer)InternalComputer, role, this.GetLocalUserAssignee());
            }
            else if (this.m_zone != null)
            {
                userRAs = Dz.RoleAssignments.CreateHzLocalUserAsgs((Zone)this.m_zone, role, this.GetLocalUserAssignee());
            }

            IRoleAssignment userRA = null;
            if (userRAs != null)
            {
                foreach (IRoleAssignment assg in userRAs)
                {
                    userRA = assg;
                    break;
                }
            }

            return userRA;
        }

        public void ResolveEffectiveRoles(IHierarchicalZone zone)
        {
            // Only stores the zone or the computer in m_effectiveRightZone or
            // m_effectiveRightComputer.
            m_effectiveRightZone = zone;
        }

        public void ResolveEffectiveRoles(IHierarchicalZoneComputer computer)
        {
            m_effectiveRightComputer = computer;
        }

        // Get the first zone to lookup effective profile.
        //
        // For zone local user profile, it starts from the parent zone in EffectiveCache;
        // For computer local user profile, it starts from current computer.
        //
        private IHierarchicalZone GetFirstLookupZone()
        {
            // A zone-level profile starts at the parent zone, since its own zone's values are
            // already in the effective fields; with EffCache set, the parent comes from the cache.
            // A computer profile starts at the computer's zone.
            return InternalComputer == null ?
                (EffCache != null ? EffCache.GetParentZone(Zone) : Zone.Parent) :
                InternalComputer.Zone;
        }

        // Try to retrieve user profile and fill in the value if any effective property is not defined in previous
        // zones.
        private void RetrieveEffective(IHierarchicalZone zone)
        {
            // Looks up a profile with the same name in zone, skipping SFU zones. Each effective
            // slot still null takes that zone's defined value and records the zone. Example: own
            // UID null, parent zone UID 1001, grandparent 2002; the parent is visited first, so
            // 1001 wins and 2002 is ignored.
            IHierarchicalUser profile = null;
            if (!zone.IsSFU)
            {
                // Hierarchical zone doesn't support MSSFU user profile
                profile = zone.GetLocalUserUnixProfile(m_name) as IHierarchicalUser;
            }
            if (profile == null)
            {
                return;
            }

            if (m_effectiveName == null && profile.IsNameDefined)
            {
                m_effectiveName = profile.Name;
                m_effNameZone = zone;
            }
            if (m_effectiveUid == null && profile.IsUidDefined)
            {
                m_effectiveUid = profile.UserId;
                m_effUidZone = zone;
            }
            if (m_effectiveGid == null && profile.IsPrimaryGroupDefined)
            {
                m_effectiveGid = profile.PrimaryGroup;
                m_effGidZone = zone;
            }
            if (m_effectiveGecos == null && profile.IsGecosDefined)
            {
                m_effectiveGecos = profile.Gecos;
                m_effGecosZone = zone;
            }
            if (m_effectiveHome == null && profile.IsHomeDirectoryDefined)
            {
                m_effectiveHome = profile.HomeDirectory;
                m_effHomeZone = zone;
            }
            if (m_effectiveShell == null && profile.IsShellDefined)
            {
                m_effectiveShell = profile.Shell;
                m_effShellZone = zone;
            }
            if (m_effectiveProfileState == null && profile.IsProfileStateDefined)
            {
                m_effectiveProfileState = profile.ProfileState;
                m_effProfileStateZone = zone;
            }
        }

        // Check if it has retrieved all properties that need by effective profile
        private bool IsEffectiveCompleted()
        {
            // The walk stops only when all seven values are known, so a single missing value makes
            // it climb to the root.
            return
                (m_effectiveName != null) &&
                (m_effectiveUid != null) &&
                (m_effectiveGid != null) &&
                (m_effectiveGecos != null) &&
                (m_effectiveHome != null) &&
                (m_effectiveShell != null) &&
                (m_effectiveProfileState != null);
        }

        internal void ResolveEffectiveProfile(EffectiveCache cache)
        {
            // Must be set before the walk, because GetFirstLookupZone reads it.
            EffCache = cache;
            FindEffectiveValue();
        }

        /// <summary>
        /// Climbs one zone per recursion until every value is known or Parent returns null.
        /// m_lookupZone persists between calls, so a second call resumes where the last one stopped
        /// until InitializeEffective resets it. For a chain A, B, root with the profile in A, it
        /// visits B, then the root, then stops.
        /// </summary>
        private void FindEffectiveValue()
        {
            m_lookupZone = m_hasGotFirstLookupZone ? m_lookupZone : GetFirstLookupZone();
            m_hasGotFirstLookupZone = true;

            if (m_lookupZone == null)
            {
                return;
            }

            RetrieveEffective(m_lookupZone);

            if (IsEffectiveCompleted())
            {
                return;
            }

            IHierarchicalZone parentZone = m_lookupZone.Parent;
            m_lookupZone = parentZone;
            FindEffectiveValue();
        }

        // If EffCache is null, then we don't use effective cache
        internal EffectiveCache EffCache { get; set; }

        /// <summary>
        /// Loaded on every search and open, so the constructors, Zone and InternalComputer find the
        /// marker, values, objectGUID and DN in the cache without another read.
        /// </summary>
        internal readonly static String[] REQUIRED_ATTRIBUTES = {
            ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
            ADOBJECT_ATTRIBUTE_USER_NAME,
            ADOBJECT_ATTRIBUTE_USER_UID,
            ADOBJECT_ATTRIBUTE_USER_GID,
            ADOBJECT_ATTRIBUTE_USER_SHELL,
            ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY,
            ADOBJECT_ATTRIBUTE_USER_GECOS,
            ADOBJECT_ATTRIBUTE_DATA,
            ADOBJECT_ATTRIBUTE_OBJECTGUID,
            ADOBJECT_ATTRIBUTE_DN
        };

        /// <summary>
        /// The displayName marker: the first value selects Dynamic_Schema_5_0 and the second
        /// DALRIVIK_RFC_2307_3, in GetNssProperty, GetSearchFilter and Commit.
        /// </summary>
        internal const string CURRENT_STD_VERSION_STRING = "$CimsLocalUserVersion1";
        internal const string CURRENT_RFC_VERSION_STRING = "$CimsLocalUserVersion2";

        /// <summary>
        /// Class of every created profile object; IsWritable checks that the container allows it.
        /// </summary>
        internal const string ADOBJECT_SCHEMA_CLASS = "serviceConnectionPoint";
        internal const string ADOBJECT_SCHMEA_CLASS_AUXILIARY = "posixAccount";
        /// <summary>
        /// Read by IsReadable, by IsWritable for an existing object, and by IsWritable's creation
        /// test, respectively.
        /// </summary>
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_READ = "allowedAttributes";
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_WRITE = "allowedAttributesEffective";
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_CREATE = "allowedChildClassesEffective";
        /// <summary>
        /// Holds the version marker rather than a display name.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";

        internal const string ADOBJECT_ATTRIBUTE_OBJECT_NAME = "Name";
        /// <summary>
        /// Holds the CimsData entries. In the keywords layout all values live here, and the state
        /// lives here in both layouts.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_DATA = "keywords";
        internal const string ADOBJECT_ATTRIBUTE_OBJECTGUID = "objectGUID";
        internal const string ADOBJECT_ATTRIBUTE_DN = "distinguishedName";

        /// <summary>
        /// Separate attributes of the DALRIVIK_RFC_2307_3 layout.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_USER_NAME = "uid";
        internal const string ADOBJECT_ATTRIBUTE_USER_UID = "uidNumber";
        internal const string ADOBJECT_ATTRIBUTE_USER_GID = "gidNumber";
        internal const string ADOBJECT_ATTRIBUTE_USER_SHELL = "loginShell";
        internal const string ADOBJECT_ATTRIBUTE_USER_GECOS = "gecos";
        internal const string ADOBJECT_ATTRIBUTE_USER_HOME_DIRECTORY = "unixHomeDirectory";

        // Attribute in CompType.LocalUser
        internal const string ATTRIBUTE_LOGIN = "login";
        /// <summary>
        /// Key inside keywords for the UID number. It has the same text as
        /// ADOBJECT_ATTRIBUTE_USER_NAME, which is the directory attribute for the name, so the two
        /// must not be swapped.
        /// </summary>
        internal const string ATTRIBUTE_UID = "uid";
        internal const string ATTRIBUTE_SHELL = "shell";
        internal const string ATTRIBUTE_HOME = "home";
        internal const string ATTRIBUTE_GID = "gid";
        internal const string ATTRIBUTE_GECOS = "gecos";
        internal const string ATTRIBUTE_PROFILE_FLAG = "profileflag";

        // Zone Container Attribute
        private const string ATTRIBUTE_LAST_UPDATE_TIME = "lastupdatetime";
        /// <summary>
        /// Container attribute whose CimsData carries lastupdatetime, written by UpdateTimeStamp.
        /// </summary>
        private const string CONTAINER_ATTRIBUTE_DATA = "description";

        // HRESULT returned when an object with the same name already exists
        private const int E_OBJECT_ALREADY_EXISTS = unchecked((int)0x80071392);
        
        private Cims m_cims;
        /// <summary>
        /// Either m_de or m_path locates the object. m_path is set only by the search-result
        /// constructors and is cleared once the entry opens.
        /// </summary>
        private DirectoryEntry m_de;
        private IHierarchicalZone m_zone;
        private IHierarchicalZoneComputer m_computer;
        /// <summary>
        /// Set by the value setters, SetIsPropertyDefined and InheritFromParent, and cleared by
        /// Refresh and a successful Commit. Validate's format checks and Commit's comparison run
        /// only while it is set.
        /// </summary>
        private bool m_isScpDirty;
        private bool m_isMarkedDelete;
        /// <summary>
        /// True once the computer is known or its lookup has been tried.
        /// </summary>
        private bool m_isComputerBound;

        /// <summary>
        /// Cached ID, null until first known.
        /// </summary>
        private String m_id;
        private String m_name;
        /// <summary>
        /// Null means undefined; Commit clears the stored value for a null field.
        /// </summary>
        private Int64? m_uid;
        private String m_shell;
        private String m_homeDirectory;
        private Int64? m_gid;
        private String m_gecos;
        private UserProfileState? m_profileState;

        private string m_path;

        //
        // Effective properties that are able to be inherited
        //
        private string m_effectiveName;
        /// <summary>
        /// Effective copies: they start as the own values and take inherited ones wherever still
        /// null.
        /// </summary>
        private Int64? m_effectiveUid;
        private Int64? m_effectiveGid;
        private string m_effectiveHome;
        private string m_effectiveShell;
        private string m_effectiveGecos;
        private UserProfileState? m_effectiveProfileState;

        //
        // Zone for effective properties
        //
        private IHierarchicalZone m_effNameZone;
        /// <summary>
        /// Zone each effective value was taken from.
        /// </summary>
        private IHierarchicalZone m_effUidZone;
        private IHierarchicalZone m_effGidZone;
        private IHierarchicalZone m_effGecosZone;
        private IHierarchicalZone m_effHomeZone;
        private IHierarchicalZone m_effShellZone;
        private IHierarchicalZone m_effProfileStateZone;

        /// <summary>
        /// Role assignments can be created and modified "as if" the local user profile has been joined to a zone.
        /// These two variables support the (simulated) joined zone or (simulated) joined computer.
        /// </summary>
        private IHierarchicalZone m_effectiveRightZone;
        private IHierarchicalZoneComputer m_effectiveRightComputer;

        /// <summary>
        /// Cache variables to help resolve effective profile 
        /// </summary>
        private bool m_hasGotFirstLookupZone;
        /// <summary>
        /// Next zone for FindEffectiveValue, meaningful only while m_hasGotFirstLookupZone is true.
        /// </summary>
        private IHierarchicalZone m_lookupZone;

        /// <summary>
        /// Signature of the clear delegates passed to SetIsPropertyDefined.
        /// </summary>
        private delegate void PropertyClear();
    }
}
