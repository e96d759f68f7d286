/*
 * Loads, checks and writes a Unix group profile that is stored as a directory object under a
 * zone's or a computer's local groups container. It also fills in any values the profile leaves
 * undefined from same-named profiles in ancestor zones. A profile is built from a search result
 * (keeping only an LDAP path and binding to it later), from a bound DirectoryEntry, or from a bare
 * name for a new object; the entry-based constructors read the stored fields through
 * GetNssProperty, and every constructor then seeds the effective fields from the profile's own.
 * Setters change only in-memory fields and raise a dirty flag, and Delete only marks the object.
 * Commit then creates, updates or removes the directory object, stamps the container's last update
 * time and writes an audit record. ResolveEffectiveProfile climbs parent zones until every
 * effective field is filled or the root is passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LocalGroupUnixProfile : IHierarchicalGroup, IGroupUnixProfile
    {
        /// <summary>
        /// Stored in displayName to tag an object as a dynamic-schema local group;
        /// IsLocalGroupUnixProfile and GetSearchFilter match on this exact text.
        /// </summary>
        internal const string CURRENT_STD_VERSION_STRING = "$CimsLocalGroupVersion1";
        /// <summary>
        /// Stored in displayName to tag an object as an RFC 2307 schema local group; Version
        /// reports 2 for that schema.
        /// </summary>
        internal const string CURRENT_RFC_VERSION_STRING = "$CimsLocalGroupVersion2";
        internal const int CURRENT_STD_VERSION = 1;
        internal const int CURRENT_RFC_VERSION = 2;
        /// <summary>
        /// Object class used when Commit creates a new group object, and the child class IsWritable
        /// expects the groups container to allow.
        /// </summary>
        internal const string ADOBJECT_SCHEMA_CLASS = "serviceConnectionPoint";
        /// <summary>
        /// Auxiliary class added on RFC 2307 zones when static RFC 2307 zones are not supported, so
        /// that gidNumber can be set on the object.
        /// </summary>
        internal const string ADOBJECT_SCHMEA_CLASS_AUXILIARY = "posixGroup";

        /// <summary>
        /// Constructed attribute listing the attributes the bound account may read; IsReadable
        /// refreshes it before checking.
        /// </summary>
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_READ = "allowedAttributes";
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_WRITE = "allowedAttributesEffective";
        /// <summary>
        /// Constructed attribute on the groups container listing the child classes the account may
        /// create; IsWritable uses it for profiles with no object yet.
        /// </summary>
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_CREATE = "allowedChildClassesEffective";

        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
        /// <summary>
        /// Multi-valued attribute holding the profile fields as key:value text, for example
        /// login:staff or gid:1000, read and written through CimsData.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_DATA = "keywords";
        internal const string ADOBJECT_ATTRIBUTE_OBJECTGUID = "objectGUID";
        internal const string ADOBJECT_ATTRIBUTE_GROUP_NAME = "cn";
        internal const string ADOBJECT_ATTRIBUTE_GROUP_GID = "gidNumber";

        /// <summary>
        /// Loaded on every bind and search so that GetNssProperty and the GUID lookup find their
        /// values already in the property cache.
        /// </summary>
        internal static readonly string[] REQUIRED_ATTRIBUTES = new string[] {
            ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
            ADOBJECT_ATTRIBUTE_GROUP_NAME,
            ADOBJECT_ATTRIBUTE_GROUP_GID,
            ADOBJECT_ATTRIBUTE_DATA,
            ADOBJECT_ATTRIBUTE_OBJECTGUID
        };

        /// <summary>
        /// Keys inside the keywords data; the login and gid keys are also used to build search
        /// filters as key:value text.
        /// </summary>
        internal const string ATTRIBUTE_GID = "gid";
        internal const string ATTRIBUTE_LOGIN = "login";
        internal const string ATTRIBUTE_PROFILE_FLAG = "profileflag";
        internal const string ATTRIBUTE_MEMBER = "member";
        internal const string ATTRIBUTE_GROUP_REQUIRED = "required";

        /// <summary>
        /// Key written into the container's description data by UpdateTimeStamp after each change.
        /// </summary>
        private const string ATTRIBUTE_LAST_UPDATE_TIME = "lastupdatetime";

        private const string CONTAINER_ATTRIBUTE_DATA = "description";

        /// <summary>
        /// Connection context whose user name and password are passed to every directory bind.
        /// </summary>
        private Cims m_cims;
        /// <summary>
        /// Braced GUID string, filled from objectGUID when built from a search result, or else
        /// later by the ID getter.
        /// </summary>
        private string m_id;

        // Data from directory. Note that reference to data "owned" by parent profiles\zones is absolutely prohibited!
        // This is by design.
        private string m_name;
        /// <summary>
        /// Own stored values; null means undefined at this level, which lets the effective values
        /// come from a parent zone.
        /// </summary>
        private long? m_gid;
        private bool? m_isMembershipRequired;
        private GroupProfileState? m_profileState;
        private string[] m_members;

        // Resolve data from parent profiles\zones.
        private string m_effectiveName;
        /// <summary>
        /// Effective values start as copies of the own values and are filled only where still null
        /// by InheritFromProfile.
        /// </summary>
        private long? m_effectiveGid;
        private bool? m_effectiveIsMembershipRequired;
        private GroupProfileState? m_effectiveProfileState;
        private string[] m_effectiveMembers;

        /// <summary>
        /// Set by Delete and cleared by Refresh; Commit removes the object only while this is set.
        /// </summary>
        private bool m_isMarkedDelete;
        /// <summary>
        /// Raised by setters and by the IsXxxDefined setters; Commit writes fields only when it is
        /// set and clears it after a successful write.
        /// </summary>
        private bool m_isDirty;

        /// <summary>
        /// Bound entry, or null until InternalDirectoryEntry binds it from m_path, or for a new
        /// profile until Commit creates it.
        /// </summary>
        private DirectoryEntry m_de;

        /// <summary>
        /// Owning zone; for a computer profile the constructors take it from the computer, and the
        /// Zone getter can derive it from the entry's grandparent.
        /// </summary>
        private IHierarchicalZone m_zone;
        private IHierarchicalZoneComputer m_computer;
        /// <summary>
        /// LDAP path kept by the search-result constructor; it is cleared once
        /// InternalDirectoryEntry has bound it.
        /// </summary>
        private string m_path;

        // Used to cache the parent info to avoid fetching the same zone or computer repeatedly.
        // For example, if group A does not have all attributes defined, then we need retrieve all
        // attributes from parent zone or parotn computer (cache hit, if we start loading group A
        // in a computer), or parent zone (cache hit, if we start loading group A in a zone).
        // In the next run, if we start loading group B also in the compter, then we could avoid
        // passing the top zone again.
        private bool m_hasGotFirstLookupZone;
        /// <summary>
        /// Zone where the parent lookup stopped, reused by the next FindEffectiveValue call while
        /// m_hasGotFirstLookupZone is set.
        /// </summary>
        private IHierarchicalZone m_lookupZone;
        #region Methods

        // Constructors
        //
        internal LocalGroupUnixProfile(Cims cims, IHierarchicalZone zone, SearchResult result)
            : this(cims, result, zone, null)
        { }

        /// <summary>
        /// Computer-level profile from a search result; the zone is taken from the computer.
        /// </summary>
        internal LocalGroupUnixProfile(Cims cims, IHierarchicalZoneComputer computer, SearchResult result)
            : this(cims, result, null, computer)
        { }

        /// <summary>
        /// m_path must be set before GetNssProperty, because schema detection goes through
        /// InternalComputer, which may bind the entry from that path when no computer was given.
        /// </summary>
        private LocalGroupUnixProfile(Cims cims, SearchResult result, IHierarchicalZone zone,
                                      IHierarchicalZoneComputer computer)
        {
            m_cims = cims;
            m_de = null;
            m_zone = (zone != null) ? zone : ((computer != null) ? computer.Zone : null);
            m_computer = computer;
            // Search results may carry a global catalog path; it is turned into an LDAP path so
            // that a later bind reaches a writable copy.
            m_path = cims.GcToLdap(result.Path);
            m_isMarkedDelete = false;
            m_isDirty = false;
            ResultPropertyValueCollection parameter =
                DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_OBJECTGUID);
            if (parameter != null && parameter.Count > 0)
            {
                // objectGUID is returned as raw bytes; the "B" format gives the braced form, the
                // same form the ID getter produces from a bound entry.
                Guid guid = new Guid((byte[])parameter[0]);
                m_id = guid.ToString("B");
            }
            GetNssProperty(result, ref m_name, ref m_gid,
                           ref m_isMembershipRequired, ref m_members, ref m_profileState);
            // Must run after GetNssProperty so that the effective fields start from the values
            // just read.
            InitializeEffective();
        }

        internal LocalGroupUnixProfile(Cims cims, IHierarchicalZone zone, DirectoryEntry de)
            : this(cims, de, zone, null)
        { }

        internal LocalGroupUnixProfile(Cims cims, IHierarchicalZoneComputer computer, DirectoryEntry de)
            : this(cims, de, null, computer)
        { }

        /// <summary>
        /// Wraps an already bound entry; m_id stays null and is read from the entry's Guid by the
        /// ID getter when first asked.
        /// </summary>
        private LocalGroupUnixProfile(Cims cims, DirectoryEntry de, IHierarchicalZone zone,
                                      IHierarchicalZoneComputer computer)
        {
            m_cims = cims;
            m_de = de;
            m_zone = (zone != null) ? zone : ((computer != null) ? computer.Zone : null);
            m_computer = computer;
            m_isMarkedDelete = false;
            m_isDirty = false;
            m_id = null;
            GetNssProperty(de, ref m_name, ref m_gid,
                           ref m_isMembershipRequired, ref m_members, ref m_profileState);
            InitializeEffective();
        }

        internal LocalGroupUnixProfile(Cims cims, IHierarchicalZone zone, string name)
            : this(cims, name, zone, null)
        { }

        internal LocalGroupUnixProfile(Cims cims, IHierarchicalZoneComputer computer, string name)
            : this(cims, name, null, computer)
        { }
        /// <summary>
        /// Builds an unsaved profile with only a name; all other fields stay undefined until set,
        /// and Commit creates the directory object.
        /// </summary>
        private LocalGroupUnixProfile(Cims cims, string name, IHierarchicalZone zone, IHierarchicalZoneComputer computer)
        {
            m_cims = cims;
            m_de = null;
            m_zone = (zone != null) ? zone : ((computer != null) ? computer.Zone : null);
            m_computer = computer;
            m_isMarkedDelete = false;
            m_isDirty = false;
            m_id = null;
            m_gid = null;
            m_isMembershipRequired = null;
            m_name = name;
            m_members = null;
            m_profileState = null;
            InitializeEffective();
        }

        internal static LocalGroupUnixProfile Get(Cims cims, IHierarchicalZone zone, string path)
        {
            // Binds the object at the given path with the context credentials and the required
            // attributes, then wraps it as a zone-level profile.
            DirectoryEntry de = DirectoryServices.GetDirectoryEntry(path, cims.UserName, cims.Password, REQUIRED_ATTRIBUTES);
            return new LocalGroupUnixProfile(cims, zone, de);
        }

        internal static LocalGroupUnixProfile Get(Cims cims, HierarchicalZoneComputer computer, string path)
        {
            DirectoryEntry de = DirectoryServices.GetDirectoryEntry(path, cims.UserName, cims.Password, REQUIRED_ATTRIBUTES);
            return new LocalGroupUnixProfile(cims, (IHierarchicalZoneComputer)computer, de);
        }

        /// <summary>
        /// Returns every match among the direct children of the zone's local groups container, or
        /// an empty list when the zone has no such container.
        /// </summary>
        internal static IList Get(Cims cims, IHierarchicalZone zone, ISearchFilter filter)
        {
            ArrayList list = new ArrayList();

            DirectoryEntry groups = zone.GetLocalGroupsContainer();
            if (groups == null)
                return list;
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(groups))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                searcher.SearchFilter = filter;
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        // Each match is wrapped through its own DirectoryEntry, so the profile
                        // keeps a bound entry rather than a stored path.
                        list.Add(new LocalGroupUnixProfile(cims, zone, result.GetDirectoryEntry()));
                    }
                }
            }
            return list;
        }

        internal static IList Get(Cims cims, HierarchicalZoneComputer computer, ISearchFilter filter)
        {
            ArrayList list = new ArrayList();

            // Here the groups container is disposed after the search, unlike the zone overload;
            // each profile keeps its own entry taken from the result.
            using (DirectoryEntry groups = computer.GetLocalGroupsContainer()) {
                if (groups == null)
                    return list;
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(groups))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = filter;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            list.Add(new LocalGroupUnixProfile(cims, (IHierarchicalZoneComputer)computer, result.GetDirectoryEntry()));
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Binds the entry lazily from m_path on first use; while the bind fails, the path is kept
        /// and later calls try again.
        /// </summary>
        private DirectoryEntry InternalDirectoryEntry
        {
            get
            {
                if ((m_de == null) && (m_path != null))
                {
                    // The entry is created lazily from the stored path when it is first needed.
                    m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password, REQUIRED_ATTRIBUTES);
                    if (m_de != null)
                    {
                        m_path = null;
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
        /// True when displayName holds either version marker, so objects of both schemas are
        /// recognised.
        /// </summary>
        internal static bool IsLocalGroupUnixProfile(DirectoryEntry entry)
        {
            PropertyValueCollection values = DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
            return values != null && (values.Contains(CURRENT_STD_VERSION_STRING) || values.Contains(CURRENT_RFC_VERSION_STRING));
        }

        internal static bool IsLocalGroupUnixProfile(string path, string userName, string password)
        {
            using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, userName, password))
            {
                return entry != null && IsLocalGroupUnixProfile(entry);
            }
        }
        /// <summary>
        /// The RFC 2307 schema matches only the version 2 marker and the dynamic schema only the
        /// version 1 marker; any other schema matches either marker.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(ZoneSchema schema)
        {
            switch (schema)
            {
                case ZoneSchema.DALRIVIK_RFC_2307_3:
                    return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_RFC_VERSION_STRING);
                case ZoneSchema.Dynamic_Schema_5_0:
                    return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_STD_VERSION_STRING);
            }
            return SearchFilter.Or(new ISearchFilter[]
                {
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_RFC_VERSION_STRING),
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_STD_VERSION_STRING)
                });
        }

        /// <summary>
        /// For gid 1000 the dynamic schema searches keywords for gid:1000, the RFC 2307 schema
        /// searches gidNumber for 1000, and any other schema accepts either; the result is ANDed
        /// with the schema's marker filter.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(long gid, ZoneSchema schema)
        {
            string gidToSearch = string.Format("{0}:{1}", ATTRIBUTE_GID, gid);
            ISearchFilter gidFilter;
            switch (schema)
            {
                case ZoneSchema.DALRIVIK_RFC_2307_3:
                    gidFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_GID, gid.ToString());
                    break;
                case ZoneSchema.Dynamic_Schema_5_0:
                    gidFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, gidToSearch);
                    break;
                default:
                    gidFilter = SearchFilter.Or(new ISearchFilter[]
                    {
                        SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, gidToSearch),
                        SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_GID, gid.ToString())
                    });
                    break;
            }
            return SearchFilter.And(new ISearchFilter[] {  GetSearchFilter(schema), gidFilter });
        }

        /// <summary>
        /// Both schemas keep the name as login:name in keywords, so one filter serves both; for
        /// example, staff gives keywords=login:staff ANDed with the marker filter.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(string name, ZoneSchema schema)
        {
            string loginToSearch = string.Format("{0}:{1}", ATTRIBUTE_LOGIN, name);
            ISearchFilter loginFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, loginToSearch);
            return SearchFilter.And(new ISearchFilter[] { GetSearchFilter(schema), loginFilter });
        }

        /// <summary>
        /// Returns the default for null or empty text and for text Convert.ToBoolean rejects;
        /// "True" or "false" parse in any case, while "yes" logs a warning and gives the default.
        /// </summary>
        private bool GetBoolFromString(string stringValue, bool defaultValue)
        {
            bool value = defaultValue;

            if (stringValue != null && stringValue.Length > 0)
            {
                try
                {
                    value = Convert.ToBoolean(stringValue);
                }
                catch (FormatException ex)
                {
                    Trace.Warning(String.Format("Failed parsing string '{0}' to boolean value", stringValue), ex);
                    // just to be safe
                    value = defaultValue;
                }
            }
            return value;
        }

        /// <summary>
        /// Returns null when the key has no value; otherwise the text is parsed as a long, so
        /// "1000" gives 1000, and a warning is logged first when the text is not a valid number.
        /// </summary>
        private long? GetUidFromCimsDataObject(CimsData data, string attr)
        {
            long? value = null;
            object v = data[attr].Value;
            if (null != v)
            {
                string s = v as string;
                if (! Validation.IsValidNumber(s)) {
                    Trace.Warning(String.Format(
                        "ID is not defined for user '{0}' in zone '{1}' [Data='{2}']", 
                        Name, 
                        Zone,
                        s));
                }
                value = long.Parse(s);
            };
            return value;

        }

        /// <summary>
        /// Enum.Parse accepts either a member name or a numeric string, and Commit writes the
        /// numeric form; an overflowing number is logged and leaves the result null.
        /// </summary>
        private GroupProfileState? GetProfileStateFromCimsDataObject(CimsData data, string attr)
        {
            GroupProfileState? value = null;
            object v = data[attr].Value;
            if (null != v)
            {
                string s = v as string;
                try
                {
                    value = (GroupProfileState)
                    Enum.Parse(typeof(GroupProfileState), s);
                }
                catch (OverflowException)
                {
                    Trace.Warning(String.Format("Failed parsing string '{0}' to profile state", s));
                }
            };
            return value;

        }

        /// <summary>
        /// Distinguishes an absent key (null) from an empty member list: a list is copied,
        /// non-blank text becomes a one-element array, and blank text becomes an empty array.
        /// </summary>
        private string[] GetStringArrayFromCimsDataObject(CimsData data, string attr)
        {
            string[] value = null;
            object v = data[attr].Value;
            if (null != v)
            {
                IList list = v as IList;
                if (list != null && list.Count > 0)
                {
                    value = new string[list.Count];
                    list.CopyTo(value, 0);
                }
                else
                {
                    string s = v as string;
                    if (s != null)
                    {
                        if (s.Trim() != string.Empty)
                        {
                            value = new string[] { s };
                        }
                        else
                        {
                            // An empty string was returned but the attribute exists.
                            value = new string[0];
                        }

                    }
                }

            };
            return value;
        }

        // Initialize all effective values.
        private void InitializeEffective () {
            // "Got" flag is reset because a new derived profile is going to be read.
            // It maybe need to get more parent attributes.
            m_hasGotFirstLookupZone = false;

            // Own values seed the effective ones, so IsEffectiveCompleted counts a field as done
            // when this level already defines it.
            m_effectiveName = m_name;
            m_effectiveGid = m_gid;
            m_effectiveIsMembershipRequired = m_isMembershipRequired;
            m_effectiveProfileState = m_profileState;
            m_effectiveMembers = m_members;
        }

        // Retrieve attributes from two acceptable sources: search result or directory entry
        private void GetNssProperty(SearchResult result,
                                    ref string name, ref long? gid,
                                    ref bool? membership, ref string[] members, ref GroupProfileState? state)
        {
            // The schema comes from the computer when this is a computer profile, and otherwise
            // from the zone; any other schema throws InvalidOperationException.
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_DATA));
            IHierarchicalZoneComputer computer = InternalComputer as HierarchicalZoneComputer;
            ZoneSchema schema = (computer != null) ? ((HierarchicalZoneComputer)computer).Schema : this.Zone.Schema;

            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                // In the RFC 2307 schema the GID lives in the gidNumber attribute, while every
                // other field is read from the keywords data exactly as in the dynamic schema.
                gid = DirectoryServices.GetUIntFromProperty(result, ADOBJECT_ATTRIBUTE_GROUP_GID);
                // Membership stays null when the key is absent, and becomes false when the key is
                // present but its text is empty or not a boolean.
                membership = data.Contains(ATTRIBUTE_GROUP_REQUIRED) ?
                            GetBoolFromString(data[ATTRIBUTE_GROUP_REQUIRED].Value as string, false) : (bool?)null;
                state = GetProfileStateFromCimsDataObject(data, ATTRIBUTE_PROFILE_FLAG);
                members = GetStringArrayFromCimsDataObject(data, ATTRIBUTE_MEMBER);
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                gid = GetUidFromCimsDataObject(data, ATTRIBUTE_GID);
                membership = data.Contains(ATTRIBUTE_GROUP_REQUIRED) ?
                            GetBoolFromString(data[ATTRIBUTE_GROUP_REQUIRED].Value as string, false) : (bool?)null;
                state = GetProfileStateFromCimsDataObject(data, ATTRIBUTE_PROFILE_FLAG);
                members = GetStringArrayFromCimsDataObject(data, ATTRIBUTE_MEMBER);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Same reading as the search-result overload, but from an entry's property cache; Commit
        /// also calls it to get the currently stored values for comparison.
        /// </summary>
        private void GetNssProperty(DirectoryEntry de,
                                    ref string name, ref long? gid,
                                    ref bool? membership, ref string[] members, ref GroupProfileState? state)
        {
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
            IHierarchicalZoneComputer computer = InternalComputer as HierarchicalZoneComputer;
            ZoneSchema schema = (computer != null) ? ((HierarchicalZoneComputer)computer).Schema : this.Zone.Schema;

            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                gid = DirectoryServices.GetUIntFromProperty(de, ADOBJECT_ATTRIBUTE_GROUP_GID);
                membership = data.Contains(ATTRIBUTE_GROUP_REQUIRED) ?
                            GetBoolFromString(data[ATTRIBUTE_GROUP_REQUIRED].Value as string, false) : (bool?)null;
                state = GetProfileStateFromCimsDataObject(data, ATTRIBUTE_PROFILE_FLAG);
                members = GetStringArrayFromCimsDataObject(data, ATTRIBUTE_MEMBER);
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                gid = GetUidFromCimsDataObject(data, ATTRIBUTE_GID);
                membership = data.Contains(ATTRIBUTE_GROUP_REQUIRED) ?
                            GetBoolFromString(data[ATTRIBUTE_GROUP_REQUIRED].Value as string, false) : (bool?)null;
                state = GetProfileStateFromCimsDataObject(data, ATTRIBUTE_PROFILE_FLAG);
                members = GetStringArrayFromCimsDataObject(data, ATTRIBUTE_MEMBER);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        #region Native Audit trail
        /// <summary>
        /// Writes a zone-level audit record for a zone profile and a computer-level one, which also
        /// carries the zone name, for a computer profile; nothing is logged when neither is known.
        /// </summary>
        private void LogSuccessEvent(DcAuditTrail.OpType opType)
        {
            if (InternalComputer == null && Zone != null)
            {
                var ztgop = new DcAuditTrail.ZoneLocalGroupOperation();
                ztgop.Success(opType, Zone.FullName, this.Name);
            }
            else if (InternalComputer != null)
            {
                var ctgop = new DcAuditTrail.ComputerLocalGroupOperation();
                ctgop.Success(opType, InternalComputer.Name, Zone.FullName, this.Name);
            }
        }
        private void LogFailureEvent(DcAuditTrail.OpType opType, string error)
        {
            if (InternalComputer == null && Zone != null)
            {
                var ztgop = new DcAuditTrail.ZoneLocalGroupOperation();
                ztgop.Failure(opType, Zone.FullName, this.Name, error);
            }
            else if (InternalComputer != null)
            {
                var ctgop = new DcAuditTrail.ComputerLocalGroupOperation();
                ctgop.Failure(opType, InternalComputer.Name, Zone.FullName, this.Name, error);
            }
        }
        #endregion

        // IGroupUnixProfile
        //
        public string Name
        {
            get { return m_name; }
            // The name is fixed after construction; it can only change through InheritFromParent
            // or Refresh.
            set { throw new InvalidOperationException("Name cannot be modified."); }
        }

        public int GID
        {
            // Narrows the long GID to int and widens back through uint, so the setter keeps the
            // bit pattern: in an unchecked context, -1 is stored as 4294967295.
            get { return ((int)GroupId); }
            set { GroupId = (uint)value; }
        }

        public long GroupId
        {
            get
            {
                // Throws while the GID is undefined at this level; IsGidDefined, or EffectiveGid
                // for inherited values, must be checked first.
                if (m_gid == null)
                {
                    throw new InvalidOperationException();
                }
                return m_gid.Value;
            }
            set
            {
                m_gid = value;
                m_isDirty = true;
            }
        }

        public bool IsMembershipRequired
        {
            // Returns false whatever the stored or inherited membership flag holds, and the setter
            // ignores the value, so m_isMembershipRequired changes only through loading,
            // InheritFromParent or IsMembershipRequiredDefined.
            get
            {
                // Property is deprecated.
                return false;
            }
            set
            {
                // Property is deprecated.
            }
        }

        public GroupProfileState ProfileState
        {
            get
            {
                // Throws while no state is defined at this level; IsProfileStateDefined tells
                // whether reading is allowed.
                if (m_profileState == null)
                {
                    throw new InvalidOperationException();
                }
                return m_profileState.Value;
            }
            set
            {
                m_profileState = value;
                m_isDirty = true;
            }
        }

        public string[] Members
        {
            // Returns the stored array itself, so callers should assign a new array through the
            // setter to raise the dirty flag rather than change elements in place.
            get { return m_members; }
            set
            {
                m_members = value;
                m_isDirty = true;
            }
        }

        public Cims Cims
        {
            get { return m_cims; }
        }

        public GroupUnixProfileType Type
        {
            get { return GroupUnixProfileType.Local; }
        }

        /// <summary>
        /// With no bound entry this reports true; otherwise the schema decides which attributes
        /// must appear in allowedAttributes, and any other schema also reports true.
        /// </summary>
        public bool IsReadable
        {
            get
            {
                bool readable = true;
                DirectoryEntry de = InternalDirectoryEntry;
                if (de != null)
                {
                    // Caching is not set in the directory entry, so refresh explicitly.
                    DirectoryEntryEx.RefreshCache(de, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_READ });

                    PropertyValueCollection attributes = DirectoryEntryEx.GetProperties(
                                                                    de, ADOBJECT_ATTRIBUTE_ALLOWED_READ);
                    IHierarchicalZoneComputer computer = InternalComputer as HierarchicalZoneComputer;
                    ZoneSchema schema = (computer != null) ? ((HierarchicalZoneComputer)computer).Schema : m_zone.Schema;

                    if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        readable = readable && (attributes != null);
                        readable = readable && attributes.Contains(ADOBJECT_ATTRIBUTE_GROUP_NAME);
                        readable = readable && attributes.Contains(ADOBJECT_ATTRIBUTE_GROUP_GID);
                        readable = readable && attributes.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                    else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        readable = readable && attributes.Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                        readable = readable && attributes.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                }
                return readable;
            }
        }

        /// <summary>
        /// An existing object needs a writable domain controller and write access to the schema's
        /// key attributes; a new one needs the groups container to allow creating
        /// serviceConnectionPoint children; with neither entry, zone nor computer the result is
        /// false.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                bool writable = true;
                DirectoryEntry de = InternalDirectoryEntry;
                HierarchicalZoneComputer computer = InternalComputer as HierarchicalZoneComputer;
                if (de != null)
                {
                    // An entry served by a read-only domain controller cannot be changed, so the
                    // attribute check is skipped in that case.
                    writable = writable && (!DirectoryServices.IsDirectoryEntryOnRodc(de, Cims.UserName, Cims.Password));
                    // Writability checked by Controller usually
                    if (writable)
                    {
                        DirectoryEntryEx.RefreshCache(de, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_WRITE });
                        PropertyValueCollection attributes =
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_ALLOWED_WRITE);
                        ZoneSchema schema = (computer != null) ? ((HierarchicalZoneComputer)computer).Schema : m_zone.Schema;
                        {
                            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                writable = writable &&
                                           attributes.Contains(ADOBJECT_ATTRIBUTE_GROUP_NAME);
                                writable = writable &&
                                           attributes.Contains(ADOBJECT_ATTRIBUTE_GROUP_GID);
                            }
                            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                writable = writable &&
                                           attributes.Contains(ADOBJECT_ATTRIBUTE_DATA);
                            }
                        }
                    }
                }
                else if (m_zone != null || computer != null)
                {
                    // Now local group needs to be auto-created, so need to check whether we have 
                    // the permission to create child entry against groups container
                    writable = writable && (!DirectoryServices.IsDirectoryEntryOnRodc(m_zone.ADsPath, Cims.UserName, Cims.Password));
                    if (!writable)
                    {
                        return writable;
                    }
                    DirectoryEntry groups = computer != null ? computer.GetLocalGroupsContainer() : m_zone.GetLocalGroupsContainer();
                    DirectoryEntryEx.RefreshCache(groups, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_CREATE });
                    PropertyValueCollection attributes =
                        DirectoryEntryEx.GetProperties(groups, ADOBJECT_ATTRIBUTE_ALLOWED_CREATE);
                    writable = writable && attributes.Contains(ADOBJECT_SCHEMA_CLASS);                                                   
                }
                else
                {
                    writable = false;
                }
                return writable;
            }
        }

        public string ID
        {
            get
            {
                // Computed once and cached: the GUID from objectGUID or the bound entry, or for an
                // unsaved profile zone/name, for example Z/staff for zone Z and name staff.
                if (m_id == null)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (de != null)
                    {
                        m_id = de.Guid.ToString("B");
                    }

                    if (m_id == null)
                    {
                        m_id = string.Format("{0}/{1}", m_zone.FullName, m_name);
                    }
                }
                return m_id;
            }
        }

        /// <summary>
        /// Guid@domain
        /// </summary>
        public string Key
        {
            get
            {
                // Empty string rather than null when the profile has no directory object yet.
                string key = string.Empty;
                DirectoryEntry de = InternalDirectoryEntry;
                if (de != null)
                {
                    string domainName = DirectoryServices.GetDomainNameFromDN(de.Path);
                    key = string.Format("{0}@{1}", de.Guid, domainName);
                }
                return key;
            }
        }

        public string ADsPath
        {
            get
            {
                string adspath = null;
                // Before the first bind the stored path is returned without binding; afterwards
                // the bound entry's path is used.
                if (m_de == null && null != m_path)
                {
                    adspath = m_path;
                }
                else
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (null != de)
                    {
                        adspath = de.Path;
                    }
                }
                return adspath;
            }
        }

        /// <summary>
        /// Both accessors throw InvalidOperationException for every call.
        /// </summary>
        public bool UnixEnabled
        {
            get { throw new InvalidOperationException("UnixEnabled is not support in hierarchical zone user"); }
            set { throw new InvalidOperationException("UnixEnabled is not support in hierarchical zone user"); }
        }

        public IHierarchicalZone Zone
        {
            get
            {
                // A computer profile takes the computer's zone; otherwise the zone is looked up
                // from the entry's grandparent, the object above the local groups container.
                if (m_zone == null)
                {
                    // Computer zone looking for parent
                    IHierarchicalZoneComputer computer = InternalComputer;
                    if (computer != null)
                    {
                        m_zone = computer.Zone;
                    }
                    else
                    {
                        DirectoryEntry de = InternalDirectoryEntry;
                        if (de != null)
                        {
                            DirectoryEntry entry = de.Parent.Parent;
                            IZone zone = m_cims.GetZone(entry);
                            m_zone = (IHierarchicalZone)zone;
                        }
                    }
                }
                // The zone is refreshed on each read, so every access to Zone costs a directory
                // round trip.
                m_zone.Refresh();
                return m_zone;
            }
        }

        IZone IGroupUnixProfile.Zone
        {
            get { return Zone; }
        }

        public IGroup Group
        {
            get { return null; }
        }

        /// <summary>
        /// Reports 2 for the RFC 2307 schema, 1 for the dynamic schema and -1 for any other schema,
        /// matching the marker constants.
        /// </summary>
        public int Version
        {
            get
            {
                IHierarchicalZoneComputer computer = InternalComputer as HierarchicalZoneComputer;
                ZoneSchema schema = (computer != null) ? ((HierarchicalZoneComputer)computer).Schema : m_zone.Schema;

                switch (schema)
                {
                    case ZoneSchema.DALRIVIK_RFC_2307_3:
                        return CURRENT_RFC_VERSION;
                    case ZoneSchema.Dynamic_Schema_5_0:
                        return CURRENT_STD_VERSION;
                }
                return -1;
            }
        }

        public void Delete()
        {
            // Only marks the profile; the object is removed by the next Commit, and Refresh clears
            // the mark.
            m_isMarkedDelete = true;
        }

        /// <summary>
        /// Discards pending changes: it clears the delete mark, reloads the mutable attributes,
        /// resets the effective values and clears the dirty flag.
        /// </summary>
        public void Refresh()
        {
            m_isMarkedDelete = false;
            DirectoryEntry de = InternalDirectoryEntry;
            // leave attributes out that do not change
            string[] attributes = new string[]
            {
                ADOBJECT_ATTRIBUTE_DATA,
                ADOBJECT_ATTRIBUTE_GROUP_GID,
                ADOBJECT_ATTRIBUTE_GROUP_NAME,
            };
            // Only keywords, gidNumber and cn are reloaded, since the version marker and GUID do
            // not change once the object exists.
            DirectoryEntryEx.RefreshCache(de, attributes);
            GetNssProperty(de, ref m_name, ref m_gid, ref m_isMembershipRequired, ref m_members, ref m_profileState);
            InitializeEffective();
            m_isDirty = false;
        }

        /// <summary>
        /// Skips every check for a profile marked for deletion; name and member formats are checked
        /// only when there are unsaved changes, but duplicates are always checked.
        /// </summary>
        public void Validate()
        {
            if (m_isMarkedDelete)
            {
                return;
            }

            //name must be defined
            if (!IsNameDefined)
            {
                throw new ApplicationException("Group name must be defined.");
            }

            if (m_isDirty)
            {
                if (!Validation.IsValidUnixUserName(Name))
                {
                    throw new ApplicationException(String.Format("Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.", Name, Zone));
                }
            }

            //check for dupl
            if (IsNameDefined || IsGidDefined)
            {
                // The search runs among the direct children of the same groups container, with the
                // schema's filters, so two objects clash only within one zone or one computer.
                IHierarchicalZoneComputer computer = InternalComputer as HierarchicalZoneComputer;
                ZoneSchema schema = (computer != null) ? ((HierarchicalZoneComputer)computer).Schema : m_zone.Schema;

                DirectoryEntry groupsContainer = (computer != null) ? 
                        ((HierarchicalZoneComputer)computer).GetLocalGroupsContainer() : Zone.GetLocalGroupsContainer();

                if (groupsContainer != null)
                {
                    if (IsNameDefined && HasDuplicatedEntry(groupsContainer, GetSearchFilter(Name, schema)))
                    {
                        throw new ApplicationException(String.Format("Duplicate group name '{0}' in zone {1}.", Name, Zone.FullName));
                    }
                    // GroupId is safe to read here because IsGidDefined guarantees a stored value.
                    if (IsGidDefined && HasDuplicatedEntry(groupsContainer, GetSearchFilter(GroupId, schema)))
                    {
                        throw new ApplicationException(String.Format("Duplicate GID '{0}' in zone {1}.", GroupId, Zone.FullName));
                    }
                }
            }
            // Member validation
            if(m_isDirty && IsMembersDefined)
            {
                // Each member must pass the same Unix name rule as the group name; an empty
                // members array passes with nothing to check.
                foreach(string member in Members)
                {
                    if (!Validation.IsValidUnixUserName(member))
                        throw new ApplicationException(String.Format("Illegal group member name '{0}. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.", member));
                }
            }
        }

        // checks if there is a duplicate - that 'this' is not found in the first result. If it matches something else, then it is a dup
        private bool HasDuplicatedEntry(DirectoryEntry groupsContainer, ISearchFilter filter)
        {
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(groupsContainer))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = filter;
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        // For an unsaved profile every match counts as a duplicate; otherwise only
                        // a match with a different GUID does.
                        DirectoryEntry found = result.GetDirectoryEntry();
                        if (InternalDirectoryEntry == null || InternalDirectoryEntry.Guid != found.Guid)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// In one pass it removes a marked object, or creates a missing one and writes only the
        /// fields that differ from what is stored, with one final CommitChanges for the field
        /// changes.
        /// </summary>
        public void Commit()
        {
            bool needsCommit = false;

            DirectoryEntry de = InternalDirectoryEntry;
            // Newly Profiles probably just will work in opposite direction resolve
            // as there is no assciation to other types, except DEs in directory
            if (de == null && null != m_path)
            {
                // A stored path that still cannot be bound fails here instead of creating a second
                // object.
                throw new ApplicationException("Failed to get DirectoryEntry of group profile: " + m_path);
            }

            if (null != de && m_isMarkedDelete)
            {
                try
                {
                    // After removal the entry is disposed and cleared, so later calls see no
                    // directory object.
                    DirectoryEntryEx.Remove(de);
                    de.Dispose();
                    InternalDirectoryEntry = null;
                    UpdateTimeStamp();
                    LogSuccessEvent(DcAuditTrail.OpType.Delete);
                }
                catch (Exception ex)
                {
                    LogFailureEvent(DcAuditTrail.OpType.Delete, ex.Message);
                    throw;
                }
            }

            else
            {
                IHierarchicalZoneComputer computer = InternalComputer as HierarchicalZoneComputer;
                ZoneSchema schema = (computer != null) ? ((HierarchicalZoneComputer)computer).Schema : this.Zone.Schema;
                bool isNewEntry = (de == null);

                if (de == null)
                {
                    // New objects go into the computer's groups container for a computer profile,
                    // and into the zone's otherwise.
                    DirectoryEntry groups = (computer != null) ? ((HierarchicalZoneComputer)computer).GetLocalGroupsContainer() : m_zone.GetLocalGroupsContainer();
                    //no need to escape initial hashes or spaces since root dse is not allowed to be the parent
                    //there is no possibility of an initial space (leading zones are not allowed)
                    //first hash is included so need to escape initial ones after the first one
                    string escapedName = DirectoryServices.GetCNFromName(m_name);
                    try
                    {
                        DirectoryEntry entry = groups.Children.Add(escapedName, ADOBJECT_SCHEMA_CLASS);
                        // This must be commited to the directory before anything else is done
                        DirectoryEntryEx.CommitChanges(entry);
                        InternalDirectoryEntry = de = entry;
                        UpdateTimeStamp();
                        LogSuccessEvent(DcAuditTrail.OpType.Create);

                    }
                    catch (COMException cex)
                    {
                        // The code treats this COM error code as a name that is already in use and
                        // turns it into ObjectAlreadyExistsException with the container's
                        // canonical name.
                        if (-2147019886 == cex.ErrorCode) //already exists
                        {
                            string errMsg = String.Format(
                                    "An attempt was made to add an object to the directory '{0}' with a name '{1}' that is already in use.",
                                    Zalmevik.SolraFen.Util.AD.DirectoryServices.GetCanonicalNameFromDN(Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDNFromLdapPath(groups.Path)), m_name);
                            LogFailureEvent(DcAuditTrail.OpType.Create, errMsg);
                            throw new ObjectAlreadyExistsException(m_name, errMsg);
                        }
                        else
                        {
                            LogFailureEvent(DcAuditTrail.OpType.Create, cex.Message);
                            throw;
                        }
                    }
                    catch (Exception e)
                    {
                        LogFailureEvent(DcAuditTrail.OpType.Create, e.Message);
                        throw;
                    }
                    // posixGroup is added as its own commit before gidNumber is set, because
                    // gidNumber belongs to that class.
                    if (schema == ZoneSchema.DALRIVIK_RFC_2307_3 && !m_cims.IsSupportStaticRFC2307Zone())
                    {
                        DirectoryEntryEx.GetProperties(de, "objectClass").Add(ADOBJECT_SCHMEA_CLASS_AUXILIARY);
                        DirectoryEntryEx.CommitChanges(de);
                    }
                    if (schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        // The version marker is set on the new object but only saved by the final
                        // CommitChanges, which needsCommit forces.
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value = CURRENT_STD_VERSION_STRING;
                    }
                    else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value = CURRENT_RFC_VERSION_STRING;
                    }
                    needsCommit = true;
                }
                if (m_isDirty)
                {
                    // The current keywords data is parsed once; each changed field updates it and
                    // writes the whole serialized data back to keywords.
                    CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
                    string dataName = null;
                    long? dataGid = null;
                    bool? dataMembership = null;
                    GroupProfileState? dataState = null;
                    string[] dataMembers = null;
                    // Reads what is stored now, so only fields whose in-memory value differs get
                    // written; for a just-created object every defined field differs from null.
                    GetNssProperty(de, ref dataName, ref dataGid, ref dataMembership, ref dataMembers, ref dataState);
                    if (!string.Equals(dataName, m_name))
                    {
                        data[ATTRIBUTE_LOGIN].Value = m_name;
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        needsCommit = true;
                    }

                    if (dataGid != m_gid) // may be confused only because non-unix entity may have id set
                    {
                        if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            data[ATTRIBUTE_GID].Value = m_gid;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        }
                        else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            if (m_gid != null)
                            {
                                // gidNumber takes a signed int, so the GID is reinterpreted
                                // through uint: in an unchecked context 3000000000 is stored as
                                // -1294967296.
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_GID).Value = (int)((uint)m_gid);
                            }
                            else
                            {
                                // A null GID clears gidNumber instead of writing a value.
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_GID).Clear();
                            }
                        }
                        needsCommit = true;
                    }

                    if (dataMembership != m_isMembershipRequired)
                    {
                        // A null flag becomes an empty string, which GetBoolFromString reads back
                        // as false.
                        data[ATTRIBUTE_GROUP_REQUIRED].Value = m_isMembershipRequired.ToString();
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        needsCommit = true;
                    }

                    if (dataState != m_profileState)
                    {
                        if (m_profileState != null)
                        {
                            // The state is stored as its number, which
                            // GetProfileStateFromCimsDataObject parses back through Enum.Parse.
                            data[ATTRIBUTE_PROFILE_FLAG].Value = (int)m_profileState;
                        }
                        else
                        {
                            data[ATTRIBUTE_PROFILE_FLAG].Value = null;
                        }
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        needsCommit = true;
                    }
                    if (dataMembers != m_members)
                    {
                        // Must be careful to serialize empty arrays as [], not as missing
                        data[ATTRIBUTE_MEMBER].Value = m_members == null ? null : (m_members.Length == 0 ? new string[] { String.Empty } : m_members);
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        needsCommit = true;
                    }
                }
                if (needsCommit)
                {
                    try
                    {
                        DirectoryEntryEx.CommitChanges(de);
                        m_isDirty = false;
                        UpdateTimeStamp();
                        // Only updates are logged here; a new object was already logged as a
                        // create.
                        if (!isNewEntry)
                        {
                            LogSuccessEvent(DcAuditTrail.OpType.Update);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!isNewEntry)
                        {
                            LogFailureEvent(DcAuditTrail.OpType.Update, ex.Message);
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the current UTC file time as text under lastupdatetime in the description data of
        /// the groups container that holds this profile, and commits it at once.
        /// </summary>
        private void UpdateTimeStamp()
        {
            DirectoryEntry localGroups = (m_computer == null) ? m_zone.GetLocalGroupsContainer() : ((HierarchicalZoneComputer)m_computer).GetLocalGroupsContainer();
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(localGroups, CONTAINER_ATTRIBUTE_DATA));
            data[ATTRIBUTE_LAST_UPDATE_TIME].Value = DateTime.Now.ToFileTimeUtc().ToString();
            DirectoryEntryEx.GetProperties(localGroups, CONTAINER_ATTRIBUTE_DATA).Value = data.GetData();
            DirectoryEntryEx.CommitChanges(localGroups);
        }
        /// <summary>
        /// Retrieves a fresh DirectoryEntry for this profile.
        /// </summary>
        /// <returns>
        /// An instance of the directory entry.
        /// Null if the profile is not associated with any directory entry. 
        /// </returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            // Performs a base-scope search on the object itself, returning an entry from the
            // search result, or null when the object is not found.
            DirectoryEntry de = InternalDirectoryEntry;
            if (null == de)
            {
                return null;
            }

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(de))
            {
                searcher.SearchScope = SearchScope.Base;
                SearchResult result = searcher.FindOne();                
                return null == result ? null : result.GetDirectoryEntry();
            }
        }

        // IHierarchical
        //
        public bool IsOrphan
        {
            get { return false; }
        }

        public bool IsForeign
        {
            get { return false; }
        }

        public bool IsSFU
        {
            get { return false; }
        }

        internal bool IsDirty
        {
            get { return m_isDirty; }
        }

        public string PreferredServer
        {
            get
            {
                string server = null;

                // The server name is taken from the bound entry's path when there is one, and
                // otherwise from the stored path.
                if ((m_de != null) && (!String.IsNullOrEmpty(m_de.Path)))
                {
                    server = DirectoryServices.GetServer(m_de.Path);
                }
                else if (!String.IsNullOrEmpty(m_path))
                {
                    server = DirectoryServices.GetServer(m_path);
                }

                return server;
            }
        }

        #region IProfileElement implementation

        /// <summary>
        /// For a zone-constructed profile the computer is found from the entry's grandparent; it is
        /// set only when that object is a computer zone.
        /// </summary>
        private IHierarchicalZoneComputer InternalComputer
        {
            get
            {
                if (m_computer == null)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (null != de)
                    {
                        DirectoryEntry parent = de.Parent.Parent;
                        if (HierarchicalZoneComputer.IsComputerZone(parent))
                            m_computer = HierarchicalZoneComputer.GetComputerByComputerZone(m_cims, parent);
                    }
                }
                return m_computer;
            }
        }

        public IHierarchicalZoneComputer GetComputer()
        {
            return InternalComputer;
        }

        IHierarchicalZone IHierarchicalGroup.Zone
        {
            get { return Zone; }
        }

        private delegate void PropertyClear();

        /// <summary>
        /// Only false may be assigned to an IsXxxDefined property: true throws, while false clears
        /// the field and marks the profile dirty.
        /// </summary>
        private void SetIsPropertyDefined(bool isDefined, PropertyClear clean)
        {
            if (isDefined)
                throw new InvalidOperationException();

            if (clean != null)
            {
                clean();
                m_isDirty = true;
            }
        }

        public bool IsNameDefined
        {
            get { return !String.IsNullOrEmpty(m_name); }
            // Every assignment throws, because a profile cannot exist without a name.
            set { throw new InvalidOperationException("Name must be defined."); }
        }

        public bool IsGidDefined
        {
            get { return m_gid.HasValue; }
            set
            {
                SetIsPropertyDefined(value, delegate
                                                {
                                                    m_gid = null;
                                                });
            }
        }

        public bool IsMembershipRequiredDefined
        {
            get { return m_isMembershipRequired.HasValue; }
            set
            {
                SetIsPropertyDefined(value, delegate
                                                {
                                                    m_isMembershipRequired = null;
                                                });
            }
        }

        public bool IsProfileStateDefined
        {
            get { return m_profileState.HasValue; }
            set
            {
                SetIsPropertyDefined(value, delegate
                                                {
                                                    m_profileState = null;
                                                });
            }
        }

        public bool IsMembersDefined
        {
            get { return (m_members != null); }
            set
            {
                SetIsPropertyDefined(value, delegate
                                                {
                                                    m_members = null;
                                                });
            }
        }

        /// <summary>
        /// Clears all own values so that every field comes from parent zones, and marks the profile
        /// dirty so that Commit removes them from the directory.
        /// </summary>
        public void InheritFromParent()
        {
            m_name = null;
            m_gid = null;
            m_isMembershipRequired = null;
            m_profileState = null;
            m_members = null;
            m_isDirty = true;
        }

        /// <summary>
        /// Fills only effective fields that are still null, so the nearest profile visited first
        /// wins; for example, a GID defined both in the parent and the root zone comes from the
        /// parent.
        /// </summary>
        internal void InheritFromProfile(IHierarchicalGroup profile)
        {
            if (m_effectiveName == null && profile.IsNameDefined)
                m_effectiveName = profile.Name;
            if (m_effectiveGid == null && profile.IsGidDefined)
                m_effectiveGid = profile.GroupId;
            if (m_effectiveIsMembershipRequired == null && profile.IsMembershipRequiredDefined)
                m_effectiveIsMembershipRequired = profile.IsMembershipRequired;
            if (m_effectiveProfileState == null && profile.IsProfileStateDefined)
                m_effectiveProfileState = profile.ProfileState;
            if (m_effectiveMembers == null && profile.IsMembersDefined)
                m_effectiveMembers = profile.Members;
        }

        public void ResolveEffectiveProfile()
        {
            FindEffectiveValue();
        }

        /// <summary>
        /// An empty own name falls back to the inherited name.
        /// </summary>
        public string EffectiveName
        {
            get
            {
                if (String.IsNullOrEmpty(m_name))
                {
                    return m_effectiveName;
                }
                return m_name;
            }
        }

        public long EffectiveGid
        {
            get
            {
                // The own value wins over the inherited one; with neither defined the getter
                // throws, so IsEffectiveGidDefined should be checked first.
                long? value = (m_gid != null) ? m_gid : ((m_effectiveGid != null) ? m_effectiveGid : null);
                if (value == null)
                    throw new InvalidOperationException();
                return value.Value;
            }
        }

        public bool EffectiveIsMembershipRequired
        {
            get
            {
                bool? value = (m_isMembershipRequired != null) ? m_isMembershipRequired : ((m_effectiveIsMembershipRequired != null) ? m_effectiveIsMembershipRequired : null);
                if (value == null)
                    throw new InvalidOperationException();
                return value.Value;
            }
        }

        public GroupProfileState EffectiveProfileState
        {
            get
            {
                GroupProfileState? value = (m_profileState != null) ? m_profileState : ((m_effectiveProfileState != null) ? m_effectiveProfileState : null);
                if (value == null)
                    throw new InvalidOperationException();
                return value.Value;
            }
        }

        public string[] EffectiveMembers
        {
            get
            {
                string[] value = (m_members != null) ? m_members : ((m_effectiveMembers != null) ? m_effectiveMembers : null);
                if (value == null)
                    throw new InvalidOperationException();
                return value;
            }
        }

        public bool IsEffectiveNameDefined
        {
            get { return ((m_name != null) || (m_effectiveName != null)); }
        }

        public bool IsEffectiveGidDefined
        {
            get { return ((m_gid != null) || (m_effectiveGid != null)); }
        }

        public bool IsEffectiveIsMembershipRequiredDefined
        {
            get { return ((m_isMembershipRequired != null) || (m_effectiveIsMembershipRequired != null)); }
        }

        public bool IsEffectiveProfileStateDefined
        {
            get { return ((m_profileState != null) || (m_effectiveProfileState != null)); }
        }

        public bool IsEffectiveMembersDefined
        {
            get { return ((m_members != null) || (m_effectiveMembers != null)); }
        }

        /// <summary>
        /// A zone profile starts at the parent zone, since its own zone holds this profile; a
        /// computer profile starts at the computer's zone.
        /// </summary>
        private IHierarchicalZone GetFirstLookupZone()
        {
            if (InternalComputer == null)
            {
                return Zone.Parent;
            }
            return InternalComputer.Zone;
        }

        /// <summary>
        /// The parent profile is matched by this profile's own Name, and SFU zones are passed over
        /// without lookup.
        /// </summary>
        private void RetrieveEffective(IHierarchicalZone zone)
        {
            IHierarchicalGroup profile = null;
            if (!zone.IsSFU)
            {
                // zone profile current not supported SFU
                profile = zone.GetLocalGroupUnixProfile(Name) as IHierarchicalGroup;
            }
            if (profile == null)
            {
                return;
            }
            InheritFromProfile(profile);
        }

        private bool IsEffectiveCompleted()
        {
            // True only when all five effective fields are non-null, whether they came from this
            // level or from parents.
            return m_effectiveName != null &&
                   m_effectiveGid != null &&
                   m_effectiveIsMembershipRequired != null &&
                   m_effectiveProfileState != null &&
                   m_effectiveMembers != null;
        }

        /// <summary>
        /// Recursively climbs the zone chain one parent per call until all fields are filled or the
        /// root's null parent is reached; for a computer in zone C under B under A, it visits C,
        /// then B, then A.
        /// </summary>
        private void FindEffectiveValue()
        {
            m_lookupZone = m_hasGotFirstLookupZone ? m_lookupZone : GetFirstLookupZone();

            // Either the computer zone or its parent zone is the first zone to look up.
            m_hasGotFirstLookupZone = true;

            // Reach the root zone, exit.
            if (m_lookupZone == null)
            {
                return;
            }

            RetrieveEffective(m_lookupZone);

            if (IsEffectiveCompleted())
            {
                return;
            }
            
            m_lookupZone = m_lookupZone.Parent;
            FindEffectiveValue();
        }

        #endregion


        #endregion
    }
}
