using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util;
using Impl = Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.API.Properties;
// Support the Trace in Cfw library
using Trace = Zalmevik.SolraFen.Util.Trace;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// Group Unix Profile implementation
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GroupUnixProfile : IHierarchicalGroup, IGroupUnixProfile
    {
        #region Member variables
        // Cims
        private Cims m_cims = null;

        // Directory entry of current object
        private DirectoryEntry m_de = null;
        private string m_id = null;

        // Core properties
        private string m_name = null;
        private long? m_gid = null;
        private bool? m_isMembershipRequired = null;

        // Effective Values
        private string m_effectiveName = null;
        private long? m_effectiveGid = null;
        private bool? m_effectiveIsMembershipRequired = null;

        // Others
        private bool m_isMarkedDelete = false;
        private bool m_isDirty = false;
        private bool m_isForeign = false;

        // Zone, computer and group
        private IHierarchicalZone m_zone = null;
        private IHierarchicalZoneComputer m_computer = null;
        private IGroup m_group = null;

        // Lazy loading
        private string m_path = null;
        private string m_parentLink = null;

        // Effective lookup
        private bool m_hasGotFirstLookupZone = false;
        private IHierarchicalZone m_lookupZone = null;
        #endregion  // Member variables

        #region AD Information and Keys

        // Static members
        internal const string CURRENT_STD_VERSION_STRING = "$CimsGroupVersion4";
        internal const string CURRENT_RFC_VERSION_STRING = "$CimsGroupVersion5";
        internal const int CURRENT_STD_VERSION = 4;
        internal const int CURRENT_RFC_VERSION = 5;

        //serviceConnectionPoint
        internal const string ADOBJECT_SCHEMA_CLASS = "serviceConnectionPoint";

        internal const string ADOBJECT_SCHMEA_CLASS_AUXILIARY = "posixGroup";

        // Scenario 9 checking using attributes
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_READ = "allowedAttributes";
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_WRITE = "allowedAttributesEffective";
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_CREATE = "allowedChildClassesEffective";

        // Version properties
        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";

        // Group object properties
        internal const string ADOBJECT_ATTRIBUTE_GROUP_OBJECT = "managedBy";

        // Data properties
        internal const string ADOBJECT_ATTRIBUTE_DATA = "keywords";

        // Guid properties
        internal const string ADOBJECT_ATTRIBUTE_OBJECTGUID = "objectGUID";

        // RFC 2307 schema properties
        internal const string ADOBJECT_ATTRIBUTE_GROUP_NAME = "cn";
        internal const string ADOBJECT_ATTRIBUTE_GROUP_GID = "gidNumber";

        // User configuration in cims file cibermetadata
        internal const string ATTRIBUTE_GID = "gid";
        internal const string ATTRIBUTE_LOGIN = "login";

        // Attributes only in cims file cibermetadata
        internal const string ATTRIBUTE_GROUP_OBJECT = "parentLink";
        internal const string ATTRIBUTE_GROUP_REQUIRED = "required";
        #endregion  // AD Information

        #region Construction
        /// <summary>
        /// Initialize a new instance GroupUnixProfile from DirectoryEntry and group
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="zone">Zone which this object belongs to</param>
        /// <param name="group">Which group this Unix profile used for</param>
        /// <param name="de">The DirectoryEntry of group Unix profile</param>
        internal GroupUnixProfile(Cims cims, IHierarchicalZone zone, IGroup group,
                                    SearchResult result)
        {
            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_group = group;
            // Global catalog paths are turned into LDAP paths so that a later bind reaches a
            // writable, complete copy of the object.
            m_path = cims.GcToLdap(result.Path);
            m_isMarkedDelete = false;
            m_isDirty = false;

            CimsData data = new CimsData(result.GetProperties(ADOBJECT_ATTRIBUTE_DATA));

            // Get guid
            var resultPropertyValueCollection = result.GetProperties(ADOBJECT_ATTRIBUTE_OBJECTGUID);
            if (resultPropertyValueCollection != null && resultPropertyValueCollection.Count > 0)
            {
                // objectGUID comes back as raw bytes; the "B" format gives the braced form that
                // the ID property also uses.
                Guid guid = new Guid((byte[])resultPropertyValueCollection[0]);
                m_id = guid.ToString("B");
            }
            GetNssProperty(result, out m_name, out m_gid, out m_isMembershipRequired);
            m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);

            m_parentLink = data[ATTRIBUTE_GROUP_OBJECT].Value as string;

            // Effective values start as the local values; inherited values are filled in only by
            // ResolveEffectiveProfile.
            InitializeEffective();
        }

        /// <summary>
        /// Initialize a new instance GroupUnixProfile from DirectoryEntry and group
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="computer">Computer which this object belongs to</param>
        /// <param name="group">Which group this Unix profile used for</param>
        /// <param name="de">The DirectoryEntry of group Unix profile</param>
        internal GroupUnixProfile(Cims cims, IHierarchicalZoneComputer computer, IGroup group,
                                    SearchResult result)
        {
            m_cims = cims;
            m_de = null;
            m_computer = computer;
            m_zone = computer.Zone;
            m_group = group;
            m_path = cims.GcToLdap(result.Path);
            m_isMarkedDelete = false;
            m_isDirty = false;

            CimsData data = new CimsData(result.GetProperties(ADOBJECT_ATTRIBUTE_DATA));

            // Get guid
            var resultPropertyValueCollection = result.GetProperties(ADOBJECT_ATTRIBUTE_OBJECTGUID);
            if (resultPropertyValueCollection != null && resultPropertyValueCollection.Count > 0)
            {
                Guid guid = new Guid((byte[])resultPropertyValueCollection[0]);
                m_id = guid.ToString("B");
            }
            GetNssProperty(result, out m_name, out m_gid, out m_isMembershipRequired);
            m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);

            m_parentLink = data[ATTRIBUTE_GROUP_OBJECT].Value as string;

            InitializeEffective();
        }

        /// <summary>
        /// Initialize a new instance GroupUnixProfile for given external path
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="zone">Which zone current user belongs to</param>
        /// <param name="path">Native ldap path for group Unix profile</param>
        internal GroupUnixProfile(Cims cims, IHierarchicalZone zone, string path)
            : this(cims, zone, null, 
                  DirectoryServices.GetDirectoryEntry(path, 
                                                                cims.UserName,
                                                                cims.Password,
                                                                REQUIRED_ATTRIBUTES))
        {
        }

        /// <summary>
        /// Initialize a new instance GroupUnixProfile for given external path
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="computer">Which computer the group profile used for</param>
        /// <param name="path">Native ldap path for group Unix profile</param>
        internal GroupUnixProfile(Cims cims, IHierarchicalZoneComputer computer, string path)
            : this(cims, computer, null,
                  DirectoryServices.GetDirectoryEntry(path,
                                                                cims.UserName,
                                                                cims.Password,
                                                                REQUIRED_ATTRIBUTES))
        {
        }

        /// <summary>
        /// Initialize a new instance GroupUnixProfile from DirectoryEntry and group
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="zone">Zone which this object belongs to</param>
        /// <param name="group">Which group this Unix profile used for</param>
        /// <param name="de">The DirectoryEntry of group Unix profile</param>
        internal GroupUnixProfile(Cims cims, IHierarchicalZone zone, IGroup group,
                                    DirectoryEntry de)
        {
            m_cims = cims;
            m_de = de;
            m_zone = zone;
            m_group = group;
            m_isMarkedDelete = false;
            m_isDirty = false;
            m_id = null;

            // No objectGUID is read here; ID derives it from the bound entry the first time it is
            // needed.
            CimsData data = new CimsData(m_de.GetProperties(ADOBJECT_ATTRIBUTE_DATA));
            GetNssProperty(de, out m_name, out m_gid, out m_isMembershipRequired);
            m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);
            InitializeEffective();
        }

        /// <summary>
        /// Initialize a new instance GroupUnixProfile from DirectoryEntry and group
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="computer">Computer which this object belongs to</param>
        /// <param name="group">Which group this Unix profile used for</param>
        /// <param name="de">The DirectoryEntry of group Unix profile</param>
        internal GroupUnixProfile(Cims cims, IHierarchicalZoneComputer computer, IGroup group,
                                    DirectoryEntry de)
        {
            m_cims = cims;
            m_de = de;
            m_computer = computer;
            m_zone = computer.Zone;
            m_group = group;
            m_isMarkedDelete = false;
            m_isDirty = false;
            m_id = null;

            CimsData data = new CimsData(m_de.GetProperties(ADOBJECT_ATTRIBUTE_DATA));
            GetNssProperty(de, out m_name, out m_gid, out m_isMembershipRequired);
            m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);
            InitializeEffective();
        }

        /// <summary>
        /// Initialize a new instance of GroupUnixProfile as empty profile
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="zone">Zone which this object belongs to</param>
        /// <param name="group">Which group this Unix profile used for</param>
        public GroupUnixProfile(Cims cims,
                                IHierarchicalZone zone,
                                IGroup group)
        {
            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_group = group;
            m_isMarkedDelete = false;
            m_isDirty = false;
            m_isForeign = false;
            m_id = null;
            m_gid = null;
            m_isMembershipRequired = null;
            m_name = null;
            InitializeEffective();
        }

        /// <summary>
        /// Initialize a new instance of GroupUnixProfile as empty profile
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="computer">Computer which the empty group profile to be created on</param>
        /// <param name="group">Which group this Unix profile used for</param>
        public GroupUnixProfile(Cims cims,
                                IHierarchicalZoneComputer computer,
                                IGroup group)
        {
            m_cims = cims;
            m_de = null;
            m_computer = computer;
            m_zone = computer.Zone;
            m_group = group;
            m_isMarkedDelete = false;
            m_isDirty = false;
            m_isForeign = false;
            m_id = null;
            m_gid = null;
            m_isMembershipRequired = null;
            m_name = null;
            InitializeEffective();
        }
        #endregion // Construction

        #region Static members

        // Default properties to load from AD
        internal static readonly string[] REQUIRED_ATTRIBUTES =
        {
            ADOBJECT_ATTRIBUTE_SCHEMA_VERSION,
            ADOBJECT_ATTRIBUTE_GROUP_NAME,
            ADOBJECT_ATTRIBUTE_GROUP_GID,
            ADOBJECT_ATTRIBUTE_GROUP_OBJECT,
            ADOBJECT_ATTRIBUTE_DATA,
            ADOBJECT_ATTRIBUTE_OBJECTGUID
        };

        /// <summary>
        /// Used to get all group in the given zone
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="zone">Which zone to list group profile</param>
        internal static IList Get(Cims cims,
                                    IHierarchicalZone zone,
                                    ISearchFilter filter)
        {
            ArrayList groups = new ArrayList();

            DirectoryEntry entry = zone.GetGroupsContainer();
            if (entry != null)
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(entry))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                    searcher.SearchFilter = filter;
                    using (SearchResultCollection sresults = searcher.FindAll())
                    {
                        foreach (SearchResult result in sresults)
                        {
                            // This binds a DirectoryEntry for every result, so the lazy path-only
                            // constructor is not used here.
                            groups.Add(new GroupUnixProfile(cims, zone, null, (DirectoryEntry)result.GetDirectoryEntry()));
                        }
                    }
                }
            }

            return groups;
        }

        /// <summary>
        /// Used to get all group in the given computer
        /// </summary>
        /// <param name="cims">Current cims</param>
        /// <param name="zone">Which zone to list group profile</param>
        internal static IList Get(Cims cims,
                                    HierarchicalZoneComputer computer,
                                    ISearchFilter filter)
        {
            ArrayList groups = new ArrayList();

            // The container entry is disposed after the search here, while the zone overload above
            // leaves it undisposed.
            using (DirectoryEntry entry = computer.GetGroupsContainer())
            {
                if (entry != null)
                {
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(entry))
                    {
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                        searcher.SearchFilter = filter;
                        using (SearchResultCollection sresults = searcher.FindAll())
                        {
                            foreach (SearchResult result in sresults)
                            {
                                groups.Add(new GroupUnixProfile(cims, (IHierarchicalZoneComputer)computer, null, (DirectoryEntry)result.GetDirectoryEntry()));
                            }
                        }
                    }
                }
            }

            return groups;
        }
        #endregion  // Static members

        #region Internal Common
        // Lazy create
        private DirectoryEntry InternalDirectoryEntry
        {
            get
            {
                // The entry is bound only on first use; search-result construction stores just the
                // path so that listing profiles needs no bind per object.
                if (m_de == null && m_path != null)
                {
                    m_de = DirectoryServices.GetDirectoryEntry(m_path,
                                                                m_cims.UserName,
                                                                m_cims.Password,
                                                                REQUIRED_ATTRIBUTES);
                    // Once bound, m_path must be null, because ADsPath, Commit and IsOrphan tell a
                    // path that failed to bind apart from a bound entry by m_path being non-null.
                    if (m_de != null)
                    {
                        // To ensure IsOrphan can find the sid in parent link
                        m_path = null;
                        // After binding, GetGroupSid reads the SID from the entry's data attribute
                        // instead of this cached copy.
                        m_parentLink = null;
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
        /// Used to check whether given DirectoryEntry represents group Unix profile
        /// </summary>
        /// <param name="entry">Directory entry to be checked</param>
        /// <returns>true if the given directory entry represents one user Unix profile</returns>
        internal static bool IsGroupUnixProfile(DirectoryEntry entry)
        {
            PropertyValueCollection version = entry.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
            // Both version markers are accepted whatever the zone schema, so this tells whether an
            // entry is a group profile, not whether it fits a given zone.
            return (version != null
                && (version.Contains(CURRENT_STD_VERSION_STRING)
                    || version.Contains(CURRENT_RFC_VERSION_STRING)));
        }

        /// <summary>
        /// Used to check whether the given path represents group Unix profile
        /// </summary>
        /// <param name="path">LDAP path to be checked</param>
        /// <param name="userName">User name for authentication</param>
        /// <param name="password">Password for authentication</param>
        /// <returns>true if the DirectoryEntry in the given path represents user Unix profile</returns>
        internal static bool IsGroupUnixProfile(string path, string userName, string password)
        {
            using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(path, userName, password))
            {
                return (de != null && IsGroupUnixProfile(de));
            }
        }

        /// <summary>
        /// Get the AD search filter string for searching group Unix profile
        /// </summary>
        internal static ISearchFilter GetSearchFilter(ZoneSchema schema)
        {
            // Any schema other than these two matches both version markers.
            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_RFC_VERSION_STRING);
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                return SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_STD_VERSION_STRING);
            }
            else
            {
                return SearchFilter.Or(
                            SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_RFC_VERSION_STRING),
                            SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_STD_VERSION_STRING));
            }
        }

        /// <summary>
        /// Get ad search filter for given binary sid string
        /// </summary>
        internal static ISearchFilter GetSearchFilter(IGroup group, ZoneSchema schema)
        {
            string groupDn = DirectoryServices.GetDNFromLdapPath(group.ADsPath);
            // The link is matched two ways, by managedBy DN or by the parentLink entry inside the
            // data attribute, because managedBy is not always set.
            string groupSid = string.Format("{0}:{1}", ATTRIBUTE_GROUP_OBJECT,
                                            CimsDataObject.GetDirectoryObjectIdentifier(group.GetDirectoryEntry()));

            ISearchFilter filter = SearchFilter.Or(SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_OBJECT, groupDn),
                                                   SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, groupSid));
            return SearchFilter.And(GetSearchFilter(schema), filter);
        }

        /// <summary>
        /// Get ad search filter for given binary sid
        /// </summary>
        internal static ISearchFilter GetSearchFilter(byte[] sidBytes, ZoneSchema schema)
        {
            string sidStr = string.Format("{0}:{1}", ATTRIBUTE_GROUP_OBJECT, DirectoryServices.GetStringSid(sidBytes));
            // This is an exact match on the data attribute, like the other filters.
            ISearchFilter filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, sidStr);
            return SearchFilter.And(GetSearchFilter(schema), filter);
        }

        /// <summary>
        /// Get ad search filter for given gid value
        /// </summary>
        internal static ISearchFilter GetSearchFilter(long gid, ZoneSchema schema)
        {
            // The data attribute keeps the gid as "gid:<n>", so gid 500 gives "gid:500"; RFC 2307
            // zones search gidNumber instead.
            string gidStr = string.Format("{0}:{1}", ATTRIBUTE_GID, gid);
            ISearchFilter filter;
            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_GID, gid.ToString());
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, gidStr);
            }
            else
            {
                filter = SearchFilter.Or(SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, gidStr),
                                         SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_GID, gid.ToString()));
            }
            return SearchFilter.And(GetSearchFilter(schema), filter);
        }

        /// <summary>
        /// Get ad search filter for given group name
        /// </summary>
        internal static ISearchFilter GetSearchFilter(string name, ZoneSchema schema)
        {
            string login = string.Format("{0}:{1}", ATTRIBUTE_LOGIN, name);
            ISearchFilter filter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, login);
            return SearchFilter.And(GetSearchFilter(schema), filter);
        }

        /// <summary>
        /// Convert string to boolean value
        /// </summary>
        /// <param name="stringValue">String value</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns></returns>
        private bool GetBoolFromString(string stringValue, bool defaultValue)
        {
            bool value = defaultValue;
            // Null or empty input yields the default without a parse; unparsable text is logged
            // and also yields the default.
            if (stringValue != null && stringValue.Length > 0)
            {
                try
                {
                    value = Convert.ToBoolean(stringValue);
                }
                catch (FormatException ex)
                {
                    Trace.Warning(string.Format("Failed parsing string '{0}' to boolean value", stringValue), ex);
                    value = defaultValue;
                }
            }
            return value;
        }

        // Get IGroup from a group DE
        private IGroup GetGroup(DirectoryEntry profile, string[] propertiesToLoad)
        {
            IGroup group = null;
            var managedByprop = profile.GetProperties(ADOBJECT_ATTRIBUTE_GROUP_OBJECT);

            CimsData data = new CimsData(profile.GetProperties(ADOBJECT_ATTRIBUTE_DATA));
            string parentLinkstr = data[ATTRIBUTE_GROUP_OBJECT].Value as string;

            // The parentLink SID is tried first; the managedBy DN is only a fallback when that
            // yields no group.
            DirectoryEntry de = (parentLinkstr != null) ?
                (propertiesToLoad == null) ? CimsDataObject.GetDirectoryEntryFromIdentifier(parentLinkstr, m_cims)
                : CimsDataObject.GetDirectoryEntryFromIdentifier(parentLinkstr, m_cims, propertiesToLoad)
                : null;

            if (de != null)
            {
                group = m_cims.GetGroup(de);
            }

            if (group == null && managedByprop != null && managedByprop.Count > 0)
            {
                // Only the first managedBy value that binds is used; values that are not strings
                // are skipped.
                foreach (object propervalue in managedByprop)
                {
                    if (propervalue is string)
                    {
                        string path = DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), (string)propervalue);

                        DirectoryEntry managedByDe = (propertiesToLoad == null) ?
                            DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password) :
                            DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password, propertiesToLoad);

                        if (managedByDe != null)
                        {
                            group = m_cims.GetGroup(managedByDe);
                            break;
                        }
                    }
                }
            }

            return group;
        }

        private long? GetUidFromCimsDataObject(CimsData data, string attr)
        {
            long? value = null;
            object v = data[attr].Value;
            if (v != null)
            {
                string str = v as string;
                // An invalid value is only logged; long.Parse below still throws on it.
                if (!Validation.IsValidNumber(str))
                {
                    Trace.Warning(string.Format("ID is not defined for user '{0}' in zone '{1}' [Data='{2}']", Name, Zone, str));
                }
                value = long.Parse(str);
            }
            return value;
        }
        #endregion

        // Initialize effective value. Clear both value and zone
        private void InitializeEffective()
        {
            // Resetting the first-lookup flag forces the next resolve to start again from the
            // nearest zone, because the effective values are seeded again from the local ones.
            m_hasGotFirstLookupZone = false;
            m_effectiveName = m_name;
            m_effectiveGid = m_gid;
            m_effectiveIsMembershipRequired = m_isMembershipRequired;
        }

        // Get Nss value from DE
        private void GetNssProperty(SearchResult result, out string name, out long? gid,
                                                                out bool? membership)
        {
            CimsData data = new CimsData(result.GetProperties(ADOBJECT_ATTRIBUTE_DATA));

            // A computer profile follows the schema of its computer; otherwise the schema of the
            // zone applies. Any other schema throws.
            ZoneSchema schema = m_computer != null ? ((HierarchicalZoneComputer)m_computer).Schema
                                                   : Zone.Schema;

            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                // In RFC 2307 zones the gid comes from the gidNumber attribute; the name and
                // required flag always come from the data attribute.
                gid = result.GetUIntFromProperty(ADOBJECT_ATTRIBUTE_GROUP_GID);
                // A missing required entry stays null, meaning undefined and inherited, and is
                // never false.
                membership = data.Contains(ATTRIBUTE_GROUP_REQUIRED) ?
                             GetBoolFromString(data[ATTRIBUTE_GROUP_REQUIRED].Value as string, false) :
                             (bool?)null;
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                gid = GetUidFromCimsDataObject(data, ATTRIBUTE_GID);
                membership = data.Contains(ATTRIBUTE_GROUP_REQUIRED) ?
                             GetBoolFromString(data[ATTRIBUTE_GROUP_REQUIRED].Value as string, false) :
                             (bool?)null;
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        // Get Nss value from DE
        private void GetNssProperty(DirectoryEntry de, out string name, out long? gid,
                                                                out bool? membership)
        {
            CimsData data = new CimsData(de.GetProperties(ADOBJECT_ATTRIBUTE_DATA));

            ZoneSchema schema = m_computer != null ? ((HierarchicalZoneComputer)m_computer).Schema
                                                   : Zone.Schema;

            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                gid = de.GetUIntFromProperty(ADOBJECT_ATTRIBUTE_GROUP_GID);
                membership = data.Contains(ATTRIBUTE_GROUP_REQUIRED) ?
                             GetBoolFromString(data[ATTRIBUTE_GROUP_REQUIRED].Value as string, false) :
                             (bool?)null;
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                name = data[ATTRIBUTE_LOGIN].Value as string;
                gid = GetUidFromCimsDataObject(data, ATTRIBUTE_GID);
                membership = data.Contains(ATTRIBUTE_GROUP_REQUIRED) ?
                             GetBoolFromString(data[ATTRIBUTE_GROUP_REQUIRED].Value as string, false) :
                             (bool?)null;
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Fow write group profile to audit trail log
        /// </summary>
        /// <param name="opType">The operation type</param>
        private void LogSuccessEvent(DcAuditTrail.OpType opType)
        {
            // Audit entries need a zone: a zone profile whose zone cannot be resolved logs
            // nothing.
            if ((m_computer == null) && (Zone != null))
            {
                var op = new DcAuditTrail.ZoneGroupOperation();
                op.Success(opType, Zone.FullName, Name);
            }
            else if (m_computer != null)
            {
                var op = new DcAuditTrail.ComputerGroupOperation();
                op.Success(opType, m_computer.Name, Zone.FullName, Name);
            }
        }

        /// <summary>
        /// Fow write group profile to audit trail log
        /// </summary>
        /// <param name="opType">The operation type </param>
        /// <param name="error">The error message</param>
        private void LogFailureEvent(DcAuditTrail.OpType opType, string error)
        {
            if ((m_computer == null) && (Zone != null))
            {
                var op = new DcAuditTrail.ZoneGroupOperation();
                op.Failure(opType, Zone.FullName, Name, error);
            }
            else if (m_computer != null)
            {
                var op = new DcAuditTrail.ComputerGroupOperation();
                op.Failure(opType, m_computer.Name, Zone.FullName, Name, error);
            }
        }

        #region IGroupUnixProfile properties
        /// <summary>
        /// Get/Set Name of group Unix profile
        /// Can be null if get new value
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
                m_isDirty = true;
            }
        }

        /// <summary>
        /// Get/Set the GID of group Unix profile
        /// </summary>
        public int GID
        {
            get
            {
                // A gid above Int32.MaxValue wraps to a negative value in this int view; an
                // undefined gid throws.
                return (int)(GroupId);
            }
            set
            {
                // A negative int is cast to uint before it is stored, so -1 is stored as
                // 4294967295.
                GroupId = (uint)value;
            }
        }

        /// <summary>
        /// Get/Set the gid of group
        /// </summary>
        public long GroupId
        {
            get
            {
                // An undefined gid throws instead of returning 0; test IsGidDefined first.
                if (m_gid.HasValue == false)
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

        /// <summary>
        /// Get/Set the bool value to represent whether need the user to be in this
        /// group to login as a provisioned user after enabling changed setting
        /// </summary>
        public bool IsMembershipRequired
        {
            get
            {
                if (m_isMembershipRequired.HasValue == false)
                {
                    throw new InvalidOperationException();
                }
                return m_isMembershipRequired.Value;
            }
            set
            {
                m_isMembershipRequired = value;
                m_isDirty = true;
            }
        }

        /// <summary>
        /// Property ProfileState is not applicable to DALRIVIK Unix attributes Group Profile
        /// </summary>
        public GroupProfileState ProfileState
        {
            get
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }

            set
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }

        }

        /// <summary>
        /// Property Members is not applicable to DALRIVIK Unix attributes Group Profile
        /// </summary>
        public string[] Members
        {
            get
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
            set
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Get Cims that current group unix profile belongs to
        /// </summary>
        public Cims Cims
        {
            get { return m_cims; }
        }

        /// <summary>
        /// Get current group unix profile type
        /// </summary>
        public GroupUnixProfileType Type
        {
            get { return GroupUnixProfileType.Zalmevik; }
        }

        /// <summary>
        /// Get whether a group Unix profile is readable
        /// </summary>
        public bool IsReadable
        {
            get
            {
                bool read = true;

                DirectoryEntry de = this.InternalDirectoryEntry;
                if (de != null)
                {
                    // allowedAttributes is constructed by the directory per request, so it must be
                    // refreshed explicitly before it can be read.
                    DirectoryEntryEx.RefreshCache(de, ADOBJECT_ATTRIBUTE_ALLOWED_READ);

                    PropertyValueCollection properties = de.GetProperties(ADOBJECT_ATTRIBUTE_ALLOWED_READ);

                    ZoneSchema schema = m_computer != null ? ((HierarchicalZoneComputer)m_computer).Schema
                                               : m_zone.Schema;

                    if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        // For RFC 2307 the read rights on cn, gidNumber, managedBy and the data
                        // attribute are all needed.
                        read = read && (properties != null);
                        read = read && properties.Contains(ADOBJECT_ATTRIBUTE_GROUP_NAME);
                        read = read && properties.Contains(ADOBJECT_ATTRIBUTE_GROUP_GID);
                        read = read && properties.Contains(ADOBJECT_ATTRIBUTE_GROUP_OBJECT);
                        read = read && properties.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                    else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        read = read && properties.Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                        read = read && properties.Contains(ADOBJECT_ATTRIBUTE_DATA);
                    }
                }

                return read;
            }
        }

        /// <summary>
        /// Get whether a Unix profile is writable
        /// </summary>
        public bool IsWritable
        {
            get
            {
                bool write = true;
                DirectoryEntry de = this.InternalDirectoryEntry;
                if (de == null)
                {
                    // A profile that is not yet stored is writable only if the target container
                    // allows creating serviceConnectionPoint children and is not on a read-only
                    // DC.
                    if (m_zone != null || m_computer != null)
                    {
                        // Scenario 12 for new gp
                        write = write && !DirectoryServices.IsDirectoryEntryOnRodc(m_zone.ADsPath,
                                                    Cims.UserName, Cims.Password);

                        if (write == true)
                        {
                            DirectoryEntry groupsContainer =
                                (m_computer != null)
                                ? ((HierarchicalZoneComputer)m_computer).GetGroupsContainer()
                                : m_zone.GetGroupsContainer();

                            DirectoryEntryEx.RefreshCache(groupsContainer, ADOBJECT_ATTRIBUTE_ALLOWED_CREATE);

                            PropertyValueCollection properties = groupsContainer.GetProperties(ADOBJECT_ATTRIBUTE_ALLOWED_CREATE);
                            write = write && properties.Contains(ADOBJECT_SCHEMA_CLASS);
                        }

                        return write;
                    }
                }

                if (de != null)
                {
                    // Scenario 12 for existing group profile
                    write = write && (!DirectoryServices.IsDirectoryEntryOnRodc(de,
                                                    this.Cims.UserName, this.Cims.Password));

                    if (write == true)
                    {
                        DirectoryEntryEx.RefreshCache(de, ADOBJECT_ATTRIBUTE_ALLOWED_WRITE);

                        PropertyValueCollection properties = de.GetProperties(ADOBJECT_ATTRIBUTE_ALLOWED_WRITE);
                        ZoneSchema schema = (m_computer != null) ? ((HierarchicalZoneComputer)m_computer).Schema
                                                                 : m_zone.Schema;

                        if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            write = write && properties.Contains(ADOBJECT_ATTRIBUTE_GROUP_NAME);
                            write = write && properties.Contains(ADOBJECT_ATTRIBUTE_GROUP_GID);
                        }
                        else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            write = write && properties.Contains(ADOBJECT_ATTRIBUTE_DATA);
                        }
                    }
                }
                else
                {
                    // A profile that has neither an entry nor a zone or computer cannot be
                    // written.
                    write = false;
                }

                return write;
            }
        }

        /// <summary>
        /// Get ID property of current Unix profile
        /// </summary>
        public string ID
        {
            get
            {
                if (m_id == null)
                {
                    DirectoryEntry entry = this.InternalDirectoryEntry;
                    if (entry != null)
                    {
                        m_id = entry.Guid.ToString("B");
                    }
                    // Not work if not in any zone
                    if (m_id == null)
                    {
                        // A profile with no entry gets a "zone/name" ID, so it is unstable until
                        // the object is created.
                        m_id = string.Format("{0}/{1}", m_zone.FullName, m_name);
                    }
                }
                return m_id;
            }
        }

        /// <summary>
        /// Get key property of current Unix profile [Guid@DomainName]
        /// </summary>
        public string Key
        {
            get
            {
                string key = string.Empty;
                DirectoryEntry entry = this.InternalDirectoryEntry;
                if (entry != null)
                {
                    string domainName = DirectoryServices.GetDomainNameFromDN(entry.Path);
                    key = string.Format("{0}@{1}", entry.Guid, domainName);
                }
                return key;
            }
        }

        /// <summary>
        /// Get ADsPath to Unix profile
        /// </summary>
        public string ADsPath
        {
            get
            {
                string path;

                // An unbound path is returned as is, so reading ADsPath never causes a bind.
                if (m_de == null && m_path != null)
                {
                    path = m_path;
                }
                else
                {
                    DirectoryEntry de = this.InternalDirectoryEntry;
                    path = ((de != null) ? de.Path : null);
                }

                return path;
            }
        }

        /// <summary>
        /// For API compatibility reason. Always return true.
        /// </summary>
        public bool UnixEnabled
        {
            get
            {
                return true;
            }

            set
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Get clone of zone that current Unix profile object belong to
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
                        this.m_zone = computer.Zone;
                    }
                    else
                    {
                        DirectoryEntry de = this.InternalDirectoryEntry;
                        if (de != null)
                        {
                            // Zone may have been existed, but not in the cache.
                            DirectoryEntry zoneEntry = de.Parent.Parent;
                            IZone safeZone = m_cims.GetZone(zoneEntry);
                            m_zone = (IHierarchicalZone)safeZone;
                        }
                    }
                }

                // Every read refreshes the zone from the directory, so each Zone access costs a
                // directory round trip.
                m_zone.Refresh();
                return m_zone;
            }
        }

        /// <summary>
        /// Get clone of zone that current Unix profile object belong to
        /// </summary>
        IZone IGroupUnixProfile.Zone
        {
            get
            {
                return this.Zone;
            }
        }

        /// <summary>
        /// Get AD group which corresponding to this Unix profile
        /// </summary>
        public IGroup Group
        {
            get
            {
                if (m_group == null)
                {
                    DirectoryEntry de = this.InternalDirectoryEntry;
                    if (de != null)
                    {
                        m_group = this.GetGroup(de, null);
                    }
                }
                return m_group;
            }
        }

        public int Version
        {
            get
            {
                ZoneSchema schema = m_computer != null ? ((HierarchicalZoneComputer)m_computer).Schema : m_zone.Schema;

                if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    return CURRENT_RFC_VERSION;
                }
                else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    return CURRENT_STD_VERSION;
                }

                return -1;
            }
        }
        #endregion  // IGroupUnixProfile Properties

        #region IGroupUnixProfile Methods
        /// <summary>
        /// Mark to delete the Unix profile
        /// </summary>
        public void Delete()
        {
            // Mark to delete in commit
            m_isMarkedDelete = true;
        }

        /// <summary>
        /// Refresh all attribute properties so that they are synchronized with AD
        /// </summary>
        public void Refresh()
        {
            // Refresh drops a pending delete as well as all unsaved value changes.
            m_isMarkedDelete = false;

            DirectoryEntry entry = this.InternalDirectoryEntry;
            DirectoryEntryEx.RefreshCache(entry, new string[] {ADOBJECT_ATTRIBUTE_DATA,
                                                          ADOBJECT_ATTRIBUTE_GROUP_GID,
                                                          ADOBJECT_ATTRIBUTE_GROUP_NAME,
                                                          ADOBJECT_ATTRIBUTE_GROUP_OBJECT});

            CimsData data = new CimsData(entry.GetProperties(ADOBJECT_ATTRIBUTE_DATA));
            GetNssProperty(entry, out m_name, out m_gid, out m_isMembershipRequired);
            InitializeEffective();
            m_isForeign = GetBoolFromString(data["foreign"].Value as string, false);
            m_isDirty = false;
        }

        /// <summary>
        /// Validates all attributes on a Unix profile
        /// </summary>
        public void Validate()
        {
            //Not check if marked to delete 
            if (m_isMarkedDelete == true)
            {
                return;
            }

            //We only validate properties when the profile is dirty
            if (m_isDirty == true)
            {
                //Check the Name
                if (IsNameDefined == true)
                {
                    if (Validation.IsValidUnixUserName(Name) == false)
                    {
                        string message = string.Format("Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.",
                                        Name, Zone);
                        throw new ApplicationException(message);
                    }
                }
            }

            //Check the attribute duplication
            if (IsNameDefined)
            {
                HierarchicalZoneComputer hierarchicalZoneComputer = GetComputer() as HierarchicalZoneComputer;

                ZoneSchema zoneSchema = hierarchicalZoneComputer != null ? hierarchicalZoneComputer.Schema : this.m_zone.Schema;
                DirectoryEntry entry = hierarchicalZoneComputer != null ? 
                                       hierarchicalZoneComputer.GetGroupsContainer() :
                                       this.Zone.GetGroupsContainer();

                if (entry != null)
                {
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(entry))
                    {
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = GetSearchFilter(Name, zoneSchema);
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            foreach (SearchResult result in results)
                            {
                                DirectoryEntry deFound = result.GetDirectoryEntry();

                                // Current entry should be null or current passwd
                                if (this.InternalDirectoryEntry == null
                                    || !this.InternalDirectoryEntry.Guid.Equals(deFound.Guid))
                                {
                                    throw new ApplicationException(
                                        string.Format("Duplicate group name {0} in zone {1}.",
                                                      Name, this.Zone.FullName));
                                }
                            }
                        }
                    }
                }
            }

            DirectoryEntry currentEntry = this.InternalDirectoryEntry;
            IGroup validateGroup = this.Group;
            // Check if corresponding ad user already have another Unix profile in current zone
            if (currentEntry == null &&            // Current profile is being created
                validateGroup != null)             // Corresponding ad user has been set
            {
                HierarchicalZoneComputer hierarchicalZoneComputer = GetComputer() as HierarchicalZoneComputer;

                ZoneSchema zoneSchema = hierarchicalZoneComputer != null ? hierarchicalZoneComputer.Schema : this.m_zone.Schema;
                DirectoryEntry entry = hierarchicalZoneComputer != null ?
                                       hierarchicalZoneComputer.GetGroupsContainer() :
                                       this.Zone.GetGroupsContainer();

                // Remove managed by property check
                if (entry != null)
                {
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(entry))
                    {
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = GetSearchFilter(validateGroup, zoneSchema);
                        if (searcher.FindOne() != null)
                        {
                            throw new ApplicationException(
                                string.Format(Resources.DupGroupInZone,
                                              DirectoryServices.GetCanonicalNameFromLdapPath(validateGroup.ADsPath)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Commit the group Unix profile. This includes creating it, if it doesn't already exist,
        /// storing it, and deleting it.
        /// </summary>
        public void Commit()
        {
            bool commitCurrentProfile = false;
            // Emptiness is measured before any writes, so the remove, create and update branches
            // below all agree on one snapshot of the local values.
            bool isEmptyProfile = IsEmptyProfile();

            DirectoryEntry de = this.InternalDirectoryEntry;

            // A known path that can no longer be bound means the profile went away or cannot be
            // reached; continuing would create a duplicate instead of updating it.
            if (de == null && m_path != null)
            {
                throw new ApplicationException(
                    "Failed to get DirectoryEntry of group profile: " + m_path);
            }

            // Remove profile if it is empty now
            if (de != null && isEmptyProfile && !m_isMarkedDelete)
            {
                //We will remove a profile if all attributes are set to be not defined 
                DirectoryEntryEx.Remove(de);
                de.Dispose();
                this.InternalDirectoryEntry = null;
                m_path = null;
            }

            // If mark delete is set in this state, only need to commit the delete
            if (m_isMarkedDelete == true)
            {
                try
                {
                    if (de != null)
                    {
                        DirectoryEntryEx.Remove(de);
                        LogSuccessEvent(DcAuditTrail.OpType.Delete);
                        de.Dispose();
                        this.InternalDirectoryEntry = null;
                    }
                }
                catch (Exception exception)
                {
                    this.LogFailureEvent(DcAuditTrail.OpType.Delete, exception.Message);
                    throw;
                }
            }
            else
            {
                // Create the directory entry if it doesn't already exist
                HierarchicalZoneComputer hierarchicalZoneComputer = m_computer as HierarchicalZoneComputer;
                ZoneSchema zoneSchema = hierarchicalZoneComputer != null ? hierarchicalZoneComputer.Schema : this.Zone.Schema;

                // An empty new profile is never created, so clearing every value on an unsaved
                // profile leaves nothing in the directory.
                bool needCreate = (de == null && !isEmptyProfile);
                if (needCreate)
                {
                    if (m_group == null)
                    {
                        throw new ApplicationException("Corresponding IGroup object not found.");
                    }

                    DirectoryEntry groupDE = m_group.GetDirectoryEntry();

                    DirectoryEntry containerDE = (m_computer != null)
                                                     ? ((HierarchicalZoneComputer)m_computer).GetGroupsContainer()
                                                     : m_zone.GetGroupsContainer();

                    // The CN is requested from Cims for the container this profile belongs to, so
                    // creating it does not clash with an existing child name.
                    string cn = (m_computer != null)
                                    ? DirectoryServices.GetCNFromName(
                                        m_cims.GetAvailableUnixGroupCn((HierarchicalZoneComputer)m_computer,
                                                                       groupDE))
                                    : DirectoryServices.GetCNFromName(m_cims.GetAvailableUnixGroupCn(m_zone,
                                                                                                     groupDE));
                    try
                    {
                        DirectoryEntry entry = containerDE.Children.Add(cn, ADOBJECT_SCHEMA_CLASS);
                        // The object is committed once before the attribute writes, so it exists
                        // when the auxiliary class, managedBy and data values are set on it below.
                        DirectoryEntryEx.CommitChanges(entry);
                        LogSuccessEvent(DcAuditTrail.OpType.Create);
                        this.InternalDirectoryEntry = de = entry;
                    }
                    catch (COMException comEx)
                    {
                        // This COM error code maps to ObjectAlreadyExistsException so callers can
                        // tell a name clash apart from other directory failures; the audit failure
                        // is logged before the throw.
                        if (comEx.ErrorCode == unchecked((int)0x80071392))
                        {
                            // Throw an ObjectAlreadyExistsException to work around a Win2k3 bug.
                            string message = string.Format("An attempt was made to add an object to the directory '{0}' with a name '{1}' that is already in use.",
                                DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(containerDE.Path)), Name);

                            // Write audit trail event 'Unable to create '<name>' due to '<error reason>'.'
                            LogFailureEvent(DcAuditTrail.OpType.Create, message);

                            throw new ObjectAlreadyExistsException(Name, message);
                        }
                        //Write audit trail event 'Unable to create '<name>' due to '<error reason>'.'
                        LogFailureEvent(DcAuditTrail.OpType.Create, comEx.Message);

                        throw;
                    }
                    catch (Exception ex)
                    {
                        LogFailureEvent(DcAuditTrail.OpType.Create, ex.Message);
                        throw;
                    }

                    // The posixGroup auxiliary class is added only for RFC 2307 zones when Cims
                    // reports no static RFC2307 zone support; it is committed on its own before
                    // gidNumber is written later.
                    if (zoneSchema == ZoneSchema.DALRIVIK_RFC_2307_3 && m_cims.IsSupportStaticRFC2307Zone() == false)
                    {
                        // Add auxiliary object class when it's not static RFC2307 zone and not windows 2008 domain
                        de.GetProperties("objectClass").Add(ADOBJECT_SCHMEA_CLASS_AUXILIARY);
                        DirectoryEntryEx.CommitChanges(de);
                    }

                    // Set isForeign flag, scenario 10
                    m_isForeign = DirectoryServices.IsOnDifferentForest(groupDE, de, m_zone.Cims.GetConnection());

                    // Backward compatibility issue: set managedBy attribute
                    if ((m_isForeign == false) && (zoneSchema == ZoneSchema.DALRIVIK_RFC_2307))
                    {
                        //To avoid access the Non-supporting domain need check 
                        try
                        {
                            string dn = groupDE.GetProperties("distinguishedName").Value as string;
                            de.GetProperties(ADOBJECT_ATTRIBUTE_GROUP_OBJECT).Value = dn;
                            DirectoryEntryEx.CommitChanges(de);
                        }
                        catch (COMException ex)
                        {
                            // For this COM error code managedBy is cleared and creation goes on,
                            // since the profile still links to the group through parentLink in the
                            // data attribute.
                            if (ex.ErrorCode == unchecked((int)0x8007202F))
                            {
                                Trace.Warning("ManagedBy is not set for {0} : {1}", de.Path, ex);
                                de.GetProperties(ADOBJECT_ATTRIBUTE_GROUP_OBJECT).Clear();
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    // Set group version
                    if (zoneSchema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        de.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value = CURRENT_STD_VERSION_STRING;
                    }
                    else if (zoneSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        de.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value = CURRENT_RFC_VERSION_STRING;
                    }

                    // Set the parentLink property
                    CimsData data = new CimsData(de.GetProperties(ADOBJECT_ATTRIBUTE_DATA));
                    // parentLink in the data attribute always links the profile to its group,
                    // whatever happens with managedBy; the duplicate checks and orphan checks
                    // search on it.
                    data[ATTRIBUTE_GROUP_OBJECT].Value = CimsDataObject.GetDirectoryObjectIdentifier(groupDE);
                    de.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();

                    // Creation always needs a final commit for the version and parentLink values
                    // even when no value is dirty.
                    commitCurrentProfile = true;
                }

                // Check for group role data all defined
                if (m_isDirty && !isEmptyProfile)
                {
                    CimsData data = new CimsData(de.GetProperties(ADOBJECT_ATTRIBUTE_DATA));

                    string adName;
                    long? adGid;
                    bool? adMembership;

                    GetNssProperty(de, out adName, out adGid, out adMembership);

                    // Name
                    if (!String.Equals(adName, m_name))
                    {
                        // name changed
                        data[ATTRIBUTE_LOGIN].Value = m_name;
                        de.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        commitCurrentProfile = true;
                    }

                    // Gid
                    if (adGid != m_gid)
                    {
                        // gid changed
                        if (zoneSchema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            // A null gid stores a null data value here, while RFC 2307 clears
                            // gidNumber instead.
                            data[ATTRIBUTE_GID].Value = m_gid;
                            de.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        }
                        else if (zoneSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            // For RFC2307, we also automatically cleared empty gid
                            if (m_gid.HasValue)
                            {
                                // gidNumber is written as int, so a gid above Int32.MaxValue wraps
                                // to a negative number; 4294967295, for example, is written as -1.
                                de.GetProperties(ADOBJECT_ATTRIBUTE_GROUP_GID).Value = (int)(m_gid.Value);
                            }
                            else
                            {
                                de.GetProperties(ADOBJECT_ATTRIBUTE_GROUP_GID).Clear();
                            }
                        }
                        commitCurrentProfile = true;
                    }

                    // IsMemberRequired
                    if (adMembership != m_isMembershipRequired)
                    {
                        // Clearing the flag turns the nullable's ToString into an empty string,
                        // which GetBoolFromString later reads back as undefined.
                        data[ATTRIBUTE_GROUP_REQUIRED].Value = m_isMembershipRequired.ToString();
                        de.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Value = data.GetData();
                        commitCurrentProfile = true;
                    }
                }

                // Save changes
                if (commitCurrentProfile)
                {
                    try
                    {
                        DirectoryEntryEx.CommitChanges(de);
                        // A new profile already logged Create, so only updates to an existing
                        // profile log Update here.
                        if (!needCreate)
                        {
                            //Write audit trail event 'Updated'
                            LogSuccessEvent(DcAuditTrail.OpType.Update);
                        }
                        // m_isDirty is cleared only after a successful commit, so a failed Commit
                        // can be retried with the same pending values.
                        m_isDirty = false;
                    }
                    catch (Exception ex)
                    {
                        if (!needCreate)
                        {
                            //Write audit trail event 'Unable to update '<name>' due to '<error reason>'.'
                            LogFailureEvent(DcAuditTrail.OpType.Update, ex.Message);
                        }
                        throw;
                    }

                    // Scenario 7 : Increase next gid by one if current gid is identical wtih next gid setting
                    if (IsGidDefined && m_zone.UseNextGid && m_zone.IsWritable && m_zone.NextGID == this.GroupId)
                    {
                        m_zone.NextGID = this.GroupId + 1;
                        m_zone.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Get directory entry of current group unix profile
        /// </summary>
        /// <returns>DirectoryEntry Object</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            DirectoryEntry de = this.InternalDirectoryEntry;
            if (de != null)
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(de))
                {
                    searcher.SearchScope = SearchScope.Base;
                    SearchResult sr = searcher.FindOne();
                    return (sr != null) ? (DirectoryEntry)sr.GetDirectoryEntry() : null;
                }
            }
            return null;
        }
        #endregion  // IGroupUnixProfile Methods

        #region Commonly used by sub classes
        /// <summary>
        /// Check whether the original Unix profile represented by this instance is orphan
        /// </summary>
        /// <returns>ture if the Unix profile is orphan</returns>
        public bool IsOrphan
        {
            get
            {
                bool isOrphan = false;
                if (m_group == null)
                {
                    DirectoryEntry entry = this.InternalDirectoryEntry;

                    // We only check orphan when we know path of the profile
                    if (entry == null && m_path != null)
                    {
                        throw new ApplicationException(
                            "Failed to get DirectoryEntry of group profile: " + m_path);
                    }

                    // A profile that was never stored and has no group counts as an orphan.
                    if (m_de == null)
                    {
                        // A new profile without a group is treated as an orphan
                        return true;
                    }

                    var managedByobj = entry.GetProperties(ADOBJECT_ATTRIBUTE_GROUP_OBJECT).Value;
                    // When managedBy holds a string, the group is taken to exist; only profiles
                    // without managedBy are checked through the parentLink SID.
                    if (managedByobj is string == false)
                    {
                        CimsData data = new CimsData(entry.GetProperties(ADOBJECT_ATTRIBUTE_DATA));
                        string groupSid = data[ATTRIBUTE_GROUP_OBJECT].Value as string;

                        try
                        {
                            isOrphan = (m_cims.SearchBySid(groupSid) == null);
                        }
                        // Grace
                        catch (COMException cex)
                        {
                            Trace.Warning("IsOrphan search for sid error", cex);
                        }
                        catch (ApplicationException ex)
                        {
                            Trace.Warning("IsOrphan search for sid error", ex);
                        }
                    }
                }
                return isOrphan;
            }
        }

        /// <summary>
        /// Get a flag connected user is foreign user or not
        /// </summary>
        public bool IsForeign
        {
            get
            {
                return m_isForeign;
            }
        }

        /// <summary>
        /// It's always false.
        /// </summary>
        public bool IsSFU
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// To check whether unix profile need to be updated
        /// </summary>
        internal bool IsDirty
        {
            get
            {
                return m_isDirty;
            }
        }

        public string PreferredServer
        {
            get
            {
                string host = null;

                if ((m_de != null) && (!String.IsNullOrEmpty(m_de.Path)))
                {
                    host = DirectoryServices.GetServer(m_de.Path);
                }
                else if (!String.IsNullOrEmpty(m_path))
                {
                    host = DirectoryServices.GetServer(m_path);
                }

                return host;
            }
        }

        /// <summary>
        /// Check whether we have got the DirectoryEntry of AD user object
        /// </summary>
        /// <returns></returns>
        internal bool IsAdGroupLoaded()
        {
            return (m_group != null);
        }

        /// <summary>
        /// AssignGroupGet group object from given group
        /// </summary>
        internal void AssignGroup(IGroup group)
        {
            m_group = group;
        }

        /// <summary>
        /// Get Sid of Group object from Unix Profile attribute
        /// </summary>
        internal string GetGroupSid()
        {
            string groupObjSid;

            // Get sid from parent link if present
            if (!String.IsNullOrEmpty(m_parentLink))
            {
                groupObjSid = m_parentLink;
            }
            else
            {
                CimsData data = new CimsData(InternalDirectoryEntry.GetProperties(ADOBJECT_ATTRIBUTE_DATA));
                groupObjSid = data[ATTRIBUTE_GROUP_OBJECT].Value as string;
            }

            return groupObjSid;
        }

        /// <summary>
        /// Bind group from LDAP
        /// </summary>
        /// <param name="propertiesToLoad">Properties need to load</param>
        internal void BindGroup(string[] propertiesToLoad)
        {
            if (m_group == null)
            {
                // Backup initialize
                List<String> props = new List<string>(Zalmevik.SolraFen.API.Group.RequiredAttributes);
                if (propertiesToLoad != null)
                {
                    foreach (string prop in propertiesToLoad)
                    {
                        if (props.Contains(prop) == false)
                        {
                            props.Add(prop);
                        }
                    }
                }

                // Backup initialize
                DirectoryEntry deTmp = this.InternalDirectoryEntry;
                if (deTmp != null)
                {
                    m_group = this.GetGroup(deTmp, props.ToArray());
                }
            }
            else
            {
                ((Zalmevik.SolraFen.API.Group)m_group).BindDirectoryEntry(propertiesToLoad);
            }
        }

        /// <summary>
        /// Scenario 5
        /// </summary>
        /// <returns>Whether the directory profile entry has any value to be set or not</returns>
        private bool IsEmptyProfile()
        {
            // An empty name counts as undefined, the same way as IsNameDefined.
            return (String.IsNullOrEmpty(Name) &&
                    m_gid == null &&
                    m_isMembershipRequired == null);
        }

        #endregion

        #region IHierarchicalGroup and IHierarchcalUser implementation

        /// <summary>
        /// Get zone or computer when Zone is used the specified type won't be specified here.
        /// </summary>
        public IHierarchicalZoneComputer GetComputer()
        {
            if (m_computer == null)
            {
                DirectoryEntry entry = this.InternalDirectoryEntry;
                if (entry != null)
                {
                    // A computer profile's groups container sits below a computer zone, two levels
                    // above the entry.
                    DirectoryEntry containerEntry = entry.Parent.Parent;
                    if (HierarchicalZoneComputer.IsComputerZone(containerEntry))
                    {
                        m_computer = HierarchicalZoneComputer.GetComputerByComputerZone(m_cims, containerEntry);
                    }
                }
            }

            return m_computer;
        }

        /// <summary>
        /// Get zone that current unix profile object belong to
        /// </summary>
        IHierarchicalZone IHierarchicalGroup.Zone
        {
            get
            {
                return this.Zone;
            }
        }

        /// <summary>
        /// Define the delegate to clear different properties
        /// </summary>
        delegate void PropertyClear();

        private void SetIsPropertyDefined(bool isDefined, PropertyClear clean)
        {
            // These setters can only mark a value undefined; assigning true throws, and a value is
            // defined by setting it.
            if (isDefined)
            {
                throw new InvalidOperationException();
            }
            else if (clean != null)
            {
                clean();
                m_isDirty = true;
            }
        }
        /// <summary>
        /// Determine if Name is really defined
        /// </summary>
        public bool IsNameDefined
        {
            get
            {
                return !String.IsNullOrEmpty(m_name);
            }
            set
            {
                SetIsPropertyDefined(value, delegate() { m_name = null; } );
            }
        }

        /// <summary>
        /// Determine if gid is really defined
        /// </summary>
        public bool IsGidDefined
        {
            get
            {
                return m_gid.HasValue;
            }
            set
            {
                SetIsPropertyDefined(value, delegate() { m_gid = null; });
            }
        }

        /// <summary>
        /// Determine if IsMembershipRequired is really defined
        /// </summary>
        public bool IsMembershipRequiredDefined
        {
            get
            {
                return m_isMembershipRequired.HasValue;
            }
            set
            {
                SetIsPropertyDefined(value, delegate() { m_isMembershipRequired = null; });
            }
        }

        /// <summary>
        /// Determine if ProfileState is really defined
        /// Not applicable to DALRIVIK Unix attributes Group Profile
        /// </summary>
        public bool IsProfileStateDefined
        {
            get
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
            set
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Determine if Members is really defined
        /// Not applicable to DALRIVIK Unix attributes Group Profile
        /// </summary>
        public bool IsMembersDefined
        {
            get
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
            set
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Inherit defined value from parent
        /// </summary>
        public void InheritFromParent()
        {
            // All local values are cleared, so after Commit the profile is empty and gets removed,
            // and the parent values apply again.
            m_name = null;
            m_gid = null;
            m_isMembershipRequired = null;
            m_isDirty = true;
        }

        /// <summary>
        /// Inherit defined value from profile
        /// </summary>
        /// <param name="profile">Profile to inherit value from</param>
        internal void InheritFromProfile(IHierarchicalGroup profile)
        {
            // Only empty effective slots are filled, so the nearest zone that defines a value wins
            // and more distant ancestors never overwrite it.
            if (m_effectiveName == null && profile.IsNameDefined)
            {
                m_effectiveName = profile.Name;
            }

            if (m_effectiveGid == null && profile.IsGidDefined)
            {
                m_effectiveGid = profile.GroupId;
            }

            if (m_effectiveIsMembershipRequired == null && profile.IsMembershipRequiredDefined)
            {
                m_effectiveIsMembershipRequired = profile.IsMembershipRequired;
            }
        }

        /// <summary>
        /// Resolve effective values of unset attributes
        /// </summary>
        public void ResolveEffectiveProfile()
        {
            // Walk the tree to find the effective values, based on the current position
            FindEffectiveValue();
        }

        /// <summary>
        /// Get effective name of this group
        /// Will have local name if name was set. Or it will return
        /// inherited value from parent(s).
        /// </summary>
        public string EffectiveName
        {
            get
            {
                // An empty local name counts as undefined here and falls back to the inherited
                // name, unlike IsEffectiveNameDefined, which only tests for null.
                return String.IsNullOrEmpty(m_name) ? m_effectiveName : m_name;
            }
        }

        /// <summary>
        /// Get effective gid of current group
        /// Will have local value if name was set. Or it will return
        /// inherited value from parent(s).
        /// </summary>
        public long EffectiveGid
        {
            get
            {
                // A local gid takes precedence over an inherited one; with neither set, reading
                // throws instead of returning 0.
                long? effectiveGid = m_gid ?? m_effectiveGid;

                if (effectiveGid.HasValue == false)
                {
                    throw new InvalidOperationException();
                }
                return effectiveGid.Value;
            }
        }

        /// <summary>
        /// Get effective  of IsMembershipRequired
        /// Will have local value if this setting was set. Or it will return
        /// inherited value from parent(s).
        /// </summary>
        public bool EffectiveIsMembershipRequired
        {
            get
            {
                bool? isMemberRequired = m_isMembershipRequired ?? m_effectiveIsMembershipRequired;

                if (isMemberRequired.HasValue == false)
                {
                    throw new InvalidOperationException();
                }
                return isMemberRequired.Value;
            }
        }

        /// <summary>
        /// Property ProfileState is not applicable to DALRIVIK Unix attributes Group Profile
        /// </summary>
        public GroupProfileState EffectiveProfileState
        {
            get
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
            set
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Property EffectiveMembers is not applicable to DALRIVIK Unix attributes Group Profile
        /// </summary>
        public string[] EffectiveMembers
        {
            get
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
            set
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// "Effective" *Defined property
        /// Determine if Name is really defined
        /// </summary>
        public bool IsEffectiveNameDefined
        {
            get
            {
                // This tests for null only, so an empty local name still counts as defined here
                // even though EffectiveName would ignore it.
                return m_name != null || m_effectiveName != null;
            }
        }

        /// <summary>
        /// "Effective" *Defined property
        /// Determine if Gid is really defined
        /// </summary>
        public bool IsEffectiveGidDefined
        {
            get
            {
                return m_gid.HasValue || m_effectiveGid.HasValue;
            }
        }

        /// <summary>
        /// "Effective" *Defined property
        /// Determine if IsMembershipRequired is really defined
        /// </summary>
        public bool IsEffectiveIsMembershipRequiredDefined
        {
            get
            {
                return m_isMembershipRequired.HasValue || m_effectiveIsMembershipRequired.HasValue;
            }
        }

        /// <summary>
        /// "Effective" *Defined property
        /// Determine if EffectiveProfileState is really defined
        /// Not applicable to DALRIVIK Unix attributes Group Profile
        /// </summary>
        public bool IsEffectiveProfileStateDefined
        {
            get
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// "Effective" *Defined property
        /// Determine if EffectiveMembers is really defined
        /// Not applicable to DALRIVIK Unix attributes Group Profile
        /// </summary>
        public bool IsEffectiveMembersDefined
        {
            get
            {
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Get the first zone (parent or computer zone) from current profile's perspective
        /// </summary>
        /// <returns>Zone found at first time or null if not found</returns>
        private IHierarchicalZone GetFirstLookupZone()
        {
            // A zone profile inherits from the parent zone; a computer-specific profile first
            // inherits from the zone of its computer, and that zone's own parents follow through
            // the walk in FindEffectiveValue.
            return (m_computer == null) ? this.Zone.Parent : m_computer.Zone;
        }

        /// <summary>
        /// Retrieve effective values from heirarchical profile
        /// </summary>
        /// <param name="zone">Zone to search</param>
        private void RetrieveEffective(IHierarchicalZone zone)
        {
            // Find out the effective value we could
            IHierarchicalGroup hierarchicalProfile =
                zone.GetGroupUnixProfile(Group) as IHierarchicalGroup;

            if (hierarchicalProfile == null)
            {
                return;
            }

            InheritFromProfile(hierarchicalProfile);
        }

        /// <summary>
        /// Check whether all "Effective" properties are determined
        /// </summary>
        private bool IsEffectiveCompleted()
        {
            // The walk may stop early only when all three values are known; one missing value
            // keeps it climbing the zone chain.
            return m_effectiveName != null
                && m_effectiveGid != null
                && m_effectiveIsMembershipRequired != null;
        }

        /// <summary>
        /// Find out effective values of requested properties.
        /// Supports finding values on parent zone and computer zone.
        /// </summary>
        private void FindEffectiveValue()
        {
            // Lazy search zone effective settings
            m_lookupZone =
                        m_hasGotFirstLookupZone
                            ? m_lookupZone
                            : GetFirstLookupZone();

            m_hasGotFirstLookupZone = true;

            // Stop search if orphan
            if (IsOrphan)
            {
                return;
            }

            // Profile of parent zone can be null
            if (m_lookupZone == null)
            {
                return;
            }

            RetrieveEffective(m_lookupZone);

            // Stop search process if finished
            if (IsEffectiveCompleted())
            {
                return;
            }

            // The lookup zone is kept in a field, so a later ResolveEffectiveProfile call resumes
            // from the next ancestor instead of restarting at the first lookup zone.
            IHierarchicalZone parent = m_lookupZone.Parent;
            m_lookupZone = parent;
            FindEffectiveValue();
        }
        #endregion  // IHierarchicalUser and IHierarchcalGroup implementation
    }
}
