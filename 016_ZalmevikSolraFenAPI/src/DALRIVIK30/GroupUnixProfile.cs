/*
 * Wraps one Unix group profile kept in Active Directory as a serviceConnectionPoint object under a
 * zone's groups container, marked by a version string in displayName. A profile comes from a
 * search result (kept as a path and bound on demand), from a DirectoryEntry, or as a new unsaved
 * profile built from a name. Many members reach the directory object through the lazy
 * InternalDirectoryEntry binding. Setters only change fields and raise a dirty flag. Validate
 * checks the name, the GID and duplicates. Commit then creates, updates or deletes the object,
 * writes audit events and may advance the zone's next GID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util;

namespace Zalmevik.SolraFen.API.DALRIVIK30
{
    //
    // Summary:
    //     Represents cims group profile, the object is available if the underlying computer
    //     is joined to a domain.
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GroupUnixProfile :
        IGroupUnixProfile
    {
        /// <summary>
        /// Written to displayName on create and used as an equality filter by GetSearchFilter and
        /// Validate, so only objects carrying exactly this value count as profiles of this version.
        /// </summary>
        internal const string CURRENT_VERSION_STRING = @"$CimsGroupVersion3";
        internal const int CURRENT_VERSION = 3;
        /// <summary>
        /// Object class passed to Children.Add when Commit creates a profile, and the child class
        /// IsWritable looks for in the groups container's allowedChildClassesEffective.
        /// </summary>
        internal const string ADOBJECT_SCHEMA_CLASS = @"serviceConnectionPoint";
        /// <summary>
        /// Added to objectClass after creation only when the Cims instance reports no static RFC
        /// 2307 zone support.
        /// </summary>
        internal const string ADOBJECT_SCHMEA_CLASS_AUXILIARY = @"posixGroup";

        /// <summary>
        /// These three are constructed attributes; they are fetched explicitly through RefreshCache
        /// in IsReadable and IsWritable before they are read.
        /// </summary>
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_READ = @"allowedAttributes";
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_WRITE = @"allowedAttributesEffective";
        private const string ADOBJECT_ATTRIBUTE_ALLOWED_CREATE = @"allowedChildClassesEffective";
        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = @"displayName";
        internal const string ADOBJECT_ATTRIBUTE_GROUP_NAME = @"cn";
        internal const string ADOBJECT_ATTRIBUTE_GROUP_GID = @"gidNumber";
        internal const string ADOBJECT_ATTRIBUTE_GROUP_OBJECT = @"managedBy";
        /// <summary>
        /// The keywords attribute holds a CimsData blob; the ATTRIBUTE_* keys below ("parentLink",
        /// "required") and the literal "foreign" are entries inside it, not directory attributes.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_DATA = @"keywords";
        internal const string ADOBJECT_ATTRIBUTE_OBJECTGUID = @"objectGUID";
        /// <summary>
        /// Key inside the keywords data whose value identifies the linked AD group; GetGroupSid and
        /// IsOrphan treat it as a SID.
        /// </summary>
        internal const string ATTRIBUTE_GROUP_OBJECT = @"parentLink";
        internal const string ATTRIBUTE_GROUP_REQUIRED = @"required";

        private Cims m_cims;
        private string m_id;
        private string m_name;
        /// <summary>
        /// Group id; -1 means not defined, which Validate rejects when the profile is dirty.
        /// </summary>
        private long m_gid;
        private bool m_isMembershipRequired;

        /// <summary>
        /// Set by Delete and cleared by Refresh; Commit removes the object while it is set.
        /// </summary>
        private bool m_isMarkedDelete = false;
        private bool m_isDirty = false;
        private bool m_isForeign = false;
        /// <summary>
        /// Bound directory entry, possibly null until InternalDirectoryEntry binds it from m_path.
        /// </summary>
        private DirectoryEntry m_de;
        private IZone m_zone = null;
        private IGroup m_group = null;
        /// <summary>
        /// LDAP path of an unbound profile, set only by the search-result constructor and cleared
        /// once a bind succeeds.
        /// </summary>
        private string m_path;
        /// <summary>
        /// parentLink value cached from the search result's keywords; cleared on bind, after which
        /// GetGroupSid reads the keywords from the entry instead.
        /// </summary>
        private string m_parentLink;

        /// <summary>
        /// Builds a profile from a search result without binding: fields are read from the result's
        /// loaded properties and the path is kept for a later lazy bind.
        /// </summary>
        internal GroupUnixProfile(Cims cims, IZone zone, IGroup group, SearchResult result)
        {
            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_group = group;
            // Converts the result path (which may be a global catalog path) to an LDAP path so the
            // later bind goes to a domain controller.
            m_path = cims.GcToLdap(result.Path);
            m_isMarkedDelete = false;
            m_isDirty = false;

            CimsData cimsData;
            ResultPropertyValueCollection optionals;

            cimsData = new CimsData(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_DATA));

            // AD roaming: for SFU, the profile created locally don't know the guid until it is committed.
            optionals = DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_OBJECTGUID);
            // The GUID is taken only when the search loaded objectGUID; otherwise m_id stays null
            // and the ID getter computes it later.
            if (optionals != null && optionals.Count > 0)
            {
                Guid guid = new Guid((byte[])optionals[0]);
                // "B" format gives the braced form, e.g. {00112233-4455-6677-8899-aabbccddeeff}.
                m_id = guid.ToString("B");
            }
            m_name = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_GROUP_NAME), null);
            // An absent gidNumber yields the default -1.
            m_gid = DirectoryServices.GetUnsignedNumberFromIntProperty((ICollection)DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_GROUP_GID), -1);
            m_isMembershipRequired = GetBoolFromString(cimsData[ATTRIBUTE_GROUP_REQUIRED].Value as string, false);
            m_isForeign = GetBoolFromString(cimsData["foreign"].Value as string, false);
            m_parentLink = cimsData[ATTRIBUTE_GROUP_OBJECT].Value as string;
        }

        /// <summary>
        /// Binds the entry by path with the Cims credentials and passes a null group, so Group
        /// resolves it lazily.
        /// </summary>
        internal GroupUnixProfile(Cims cims, IZone zone, string path)
            :
            this(
            cims,
            zone,
            (IGroup)null, // group
            DirectoryServices.GetDirectoryEntry(path, cims.UserName, cims.Password)
            )
        { }

        /// <summary>
        /// Builds a profile around an already bound entry; m_path stays null, so ADsPath and
        /// PreferredServer read from m_de.
        /// </summary>
        internal GroupUnixProfile(Cims cims, IZone zone, IGroup group, DirectoryEntry de)
        {
            m_cims = cims;
            m_de = de;
            m_zone = zone;
            m_group = group;
            m_isMarkedDelete = false;
            m_isDirty = false;
            // Left null so the ID getter derives it from the entry GUID on first use.
            m_id = null;

            // populate properties/fields
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));
            m_name = GetStringFromProperty(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_GROUP_NAME), null);
            m_gid = (long)DirectoryServices.GetUnsignedNumberFromIntProperty((ICollection)DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_GROUP_GID), -1);
            m_isMembershipRequired = GetBoolFromString(cimsData[ATTRIBUTE_GROUP_REQUIRED].Value as string, false);
            m_isForeign = GetBoolFromString(cimsData["foreign"].Value as string, false);
        }

        /// <summary>
        /// Create a new SFU group which do not exist in AD
        /// </summary>
        public GroupUnixProfile(Cims cims, IZone zone, IGroup group, string name)
        {
            m_cims = cims;
            m_de = null;
            m_zone = zone;
            m_group = group;
            m_isMarkedDelete = false;
            m_isDirty = false;
            m_isForeign = false;

            m_id = null;
            m_gid = -1;
            m_isMembershipRequired = false;
            m_name = name;
        }

        /// <summary>
        /// Searches cims group which exist in specified zone and its container/subcontainer
        /// </summary>
        /// <param name="zone">zone instance</param>
        /// <param name="filter">ISearchFilter instance or string</param>
        /// <returns>Empty list is returned if no group profiles are found in specified zone and its container/subcontainer</returns>
        internal static IList Get(Cims cims, IZone zone, ISearchFilter filter)
        {
            DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer());
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);

            searcher.SearchFilter = filter;
            ArrayList groups = new ArrayList();
            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    // Goes through the DirectoryEntry constructor, which reads fields from the
                    // bound entry rather than from the search result.
                    groups.Add(new GroupUnixProfile(cims, zone, null, result.GetDirectoryEntry()));
                }
            }
            return groups;
        }

        #region internal methods
        /// <summary>
        /// Lazily binds m_path with the required attributes on first access; after a successful
        /// bind the path and cached parentLink are dropped so later reads use the entry. Returns
        /// null for unsaved profiles and when the bind fails.
        /// </summary>
        private DirectoryEntry InternalDirectoryEntry
        {
            get
            {
                if (m_de == null)
                {
                    if (m_path != null)
                    {
                        m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password, REQUIRED_ATTRIBUTES);
                        if (m_de != null)
                        {
                            // Clearing m_path also makes ADsPath and PreferredServer switch to the
                            // bound entry's path.
                            m_path = null;
                            m_parentLink = null;
                        }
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
        /// Attributes preloaded by Get and by the lazy bind; the constructors and Refresh read from
        /// this set.
        /// </summary>
        internal static readonly string[] REQUIRED_ATTRIBUTES = new string[]{
            ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, ADOBJECT_ATTRIBUTE_GROUP_NAME, ADOBJECT_ATTRIBUTE_GROUP_GID,
            ADOBJECT_ATTRIBUTE_GROUP_OBJECT, ADOBJECT_ATTRIBUTE_DATA, ADOBJECT_ATTRIBUTE_OBJECTGUID};

        /// <summary>
        /// Base filter matching any profile of the current version:
        /// (displayName=$CimsGroupVersion3).
        /// </summary>
        internal static ISearchFilter GetSearchFilter()
        {
            ISearchFilter filterType = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING);
            return filterType;
        }
        /// <summary>
        /// Matches profiles linked to the given group either by managedBy holding the group's DN or
        /// by a keywords value of the form "parentLink:&lt;identifier&gt;", where the identifier
        /// comes from CimsDataObject for the group's entry; both forms are needed because managedBy
        /// is not always written.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(IGroup group)
        {
            string dn = DirectoryServices.GetDNFromLdapPath(group.ADsPath);
            string identifier = String.Format("{0}:{1}", ATTRIBUTE_GROUP_OBJECT, CimsDataObject.GetDirectoryObjectIdentifier(
                group.GetDirectoryEntry()));
            ISearchFilter filteredGroup = SearchFilter.Or(
                new ISearchFilter[]
                {
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_OBJECT, dn),
                    SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, identifier)
                });
            return SearchFilter.And(new ISearchFilter[] { GroupUnixProfile.GetSearchFilter(), filteredGroup });
        }
        /// <summary>
        /// gid is rendered in decimal, e.g. 10005 becomes (gidNumber=10005), and combined with the
        /// version filter.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(long gid)
        {
            ISearchFilter filterGid = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_GID, gid.ToString());
            return SearchFilter.And(new ISearchFilter[] { GroupUnixProfile.GetSearchFilter(), filterGid });
        }
        /// <summary>
        /// name goes into the filter as given.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(string name)
        {
            ISearchFilter filterName = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_NAME, name);
            return SearchFilter.And(new ISearchFilter[] { GroupUnixProfile.GetSearchFilter(), filterName });
        }

        /// <summary>
        /// Returns the first string value in the collection, skipping values of other types; null
        /// or empty collections give the default.
        /// </summary>
        private string GetStringFromProperty(ICollection property, String defaultValue)
        {
            string value = defaultValue;
            if (property != null && property.Count > 0)
            {
                foreach (object optional in property)
                {
                    if (optional is string)
                    {
                        value = (string)optional;
                        break;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Null or empty input gives the default. Convert.ToBoolean accepts "True" or "false" in
        /// any case; other text such as "yes" throws FormatException, which is logged as a warning
        /// and also gives the default.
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
                catch (FormatException e)
                {
                    Zalmevik.SolraFen.Util.Trace.Warning(String.Format("Failed parsing string '{0}' to boolean value", stringValue), e);
                    value = defaultValue;
                }
            }
            return value;
        }

        // If propertiesToLoad is null, GetGroup will reload the entry.
        private IGroup GetGroup(DirectoryEntry profile, string[] propertiesToLoad)
        {
            IGroup group = null;
            PropertyValueCollection sids = DirectoryEntryEx.GetProperties(profile, ADOBJECT_ATTRIBUTE_GROUP_OBJECT);
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(profile, ADOBJECT_ATTRIBUTE_DATA));
            string primaryKey = cimsData[ATTRIBUTE_GROUP_OBJECT].Value as string;
            // No parentLink entry in the keywords data skips this lookup, leaving only the
            // managedBy fallback.
            DirectoryEntry groupEntry = (null == primaryKey) ? null :
                (propertiesToLoad == null) ? CimsDataObject.GetDirectoryEntryFromIdentifier(primaryKey, m_cims) :
                CimsDataObject.GetDirectoryEntryFromIdentifier(primaryKey, m_cims, propertiesToLoad);
            if (groupEntry != null)
            {
                group = m_cims.GetGroup(groupEntry);
            }
            if (group == null && sids != null && sids.Count > 0)
            {
                foreach (object sid in sids)
                {
                    if (sid is string)
                    {
                        // Each managedBy string is treated as a DN and turned into an LDAP path on
                        // the Cims connection before binding.
                        string adsPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), (string)sid);
                        DirectoryEntry entry = (propertiesToLoad == null) ?
                        DirectoryServices.GetDirectoryEntry(adsPath, m_cims.UserName, m_cims.Password) :
                        DirectoryServices.GetDirectoryEntry(adsPath, m_cims.UserName, m_cims.Password, propertiesToLoad);
                        if (entry != null)
                        {
                            group = m_cims.GetGroup(entry);
                            break;
                        }
                    }
                }
            }
            return group;
        }
        #endregion

        #region IGroupUnixProfile

        // Summary:
        //     Gets or sets the group name.
        //
        // Returns:
        //     The group name.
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

        // Summary:
        //     Gets or sets the group id.
        //
        // Returns:
        //     The group id, negative value if not available.
        public int GID
        {
            get
            {
                return (int)GroupId;
            }
            set
            {
                GroupId = (uint)value;
            }
        }

        // Summary:
        //     Gets or sets the group id.
        //
        // Returns:
        //     The group id, negative value if not available.
        public long GroupId
        {
            get
            {
                return m_gid;
            }
            set
            {
                m_gid = value;
                m_isDirty = true;
            }
        }

        // Summary:
        //     Gets or sets if group membership is required.
        //
        // Returns:
        //     Gets or sets if group membership is required.
        public bool IsMembershipRequired
        {
            get
            {
                return m_isMembershipRequired;
            }
            set
            {
                m_isMembershipRequired = value;
                m_isDirty = true;
            }
        }

        // Summary:
        //     Gets or sets the state of group profile.
        //
        // Exceptions:
        //   T:System.InvalidOperationException:
        //     Always thrown, the property is not applicable to this group profile.
        public GroupProfileState ProfileState
        {
            get
            {
                throw new System.InvalidOperationException(string.Format("This property is not applicable to {0} group", Type));
            }
            set
            {
                throw new System.InvalidOperationException(string.Format("This property is not applicable to {0} group", Type));
            }
        }

        // Summary:
        //     Gets or sets group members.
        //
        // Exceptions:
        //   T:System.InvalidOperationException:
        //     Always thrown, the property is not applicable to this group profile.
        public string[] Members
        {
            get
            {
                throw new System.InvalidOperationException(string.Format("This property is not applicable to {0} group", Type));
            }
            set
            {
                throw new System.InvalidOperationException(string.Format("This property is not applicable to {0} group", Type));
            }
        }

        // Summary:
        //     Gets Cims instance.
        //
        //
        // Returns:
        //     The Cims iinstance.
        public Cims Cims
        {
            get
            {
                return m_cims;
            }
        }

        // Summary:
        //     Gets the zone of the group profile.
        public IZone Zone
        {
            get
            {
                if (m_zone == null)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (de != null)
                    {
                        // The path of "de" is like {Dn of cn=groups,{zoneDN}}/cn={groupName}
                        DirectoryEntry parentEntry = de.Parent.Parent;
                        m_zone = m_cims.GetZone(parentEntry);
                    }
                }
                return m_zone;
            }
        }

        // Summary:
        //     Get the read content of group profile.
        //
        // Returns:
        //     true if the group is readable.
        public bool IsReadable
        {
            get
            {
                bool result = true;

                DirectoryEntry entry = InternalDirectoryEntry;
                if (entry != null)
                {
                    // Gather the privilege information.
                    DirectoryEntryEx.RefreshCache(entry, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_READ });
                    PropertyValueCollection allowedReadItems = DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_ALLOWED_READ);
                    result = result && (allowedReadItems != null);
                    result = result && allowedReadItems.Contains(ADOBJECT_ATTRIBUTE_GROUP_NAME);
                    result = result && allowedReadItems.Contains(ADOBJECT_ATTRIBUTE_GROUP_GID);
                    result = result && allowedReadItems.Contains(ADOBJECT_ATTRIBUTE_GROUP_OBJECT);
                    result = result && allowedReadItems.Contains(ADOBJECT_ATTRIBUTE_DATA);
                }
                return result;
            }
        }

        // Summary:
        //     Get the write permission of non-committed group profile, which is not bound
        //     to an existing one yet. The write/create permission can be checked with a
        //     zone directory entry.
        //
        // Returns:
        //     true if the group is writable.
        public bool IsWritable
        {
            get
            {
                bool result = true;

                DirectoryEntry entry = InternalDirectoryEntry;

                // Local Zone does not need privilege gathering
                if (entry == null && m_zone != null)
                {
                    // Gather the privilege information
                    result = result && !DirectoryServices.IsDirectoryEntryOnRodc(m_zone.ADsPath, this.Cims.UserName, this.Cims.Password);
                    if (result)
                    {
                        DirectoryEntry zoneGroupsContainer = m_zone.GetGroupsContainer();
                        DirectoryEntryEx.RefreshCache(zoneGroupsContainer, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_CREATE });
                        PropertyValueCollection allowedCreateItems = DirectoryEntryEx.GetProperties(zoneGroupsContainer, ADOBJECT_ATTRIBUTE_ALLOWED_CREATE);
                        result = result && allowedCreateItems.Contains(ADOBJECT_SCHEMA_CLASS);
                    }
                }
                else if (entry != null)
                {
                    // Gather the privilege information
                    result = result && !DirectoryServices.IsDirectoryEntryOnRodc((DirectoryEntry)entry, this.Cims.UserName, this.Cims.Password);
                    if (result)
                    {
                        DirectoryEntryEx.RefreshCache(entry, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_WRITE });
                        PropertyValueCollection allowedWriteItems = DirectoryEntryEx.GetProperties(entry, ADOBJECT_ATTRIBUTE_ALLOWED_WRITE);
                        result = result && allowedWriteItems.Contains(ADOBJECT_ATTRIBUTE_GROUP_NAME);
                        result = result && allowedWriteItems.Contains(ADOBJECT_ATTRIBUTE_GROUP_GID);
                    }
                }
                else
                {
                    result = false;
                }

                return result;
            }
        }
        // Summary:
        //     Gets cims group id.
        //
        // Returns:
        //     The cims group id.
        public string ID
        {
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

        // Summary:
        //     Gets cims key, which is guaranteed to be unique in the domain forest.
        //
        // Returns:
        //     The cims key
        public string Key
        {
            get
            {
                string key = String.Empty;
                DirectoryEntry de = InternalDirectoryEntry;
                if (de != null)
                {
                    string domain;

                    domain = DirectoryServices.GetDomainNameFromDN(de.Path);
                    key = String.Format("{0}@{1}", de.Guid, domain);
                }
                return key;
            }
        }

        // Summary:
        //     Gets the ADsPath of group profile.
        //
        // Returns:
        //     The ADsPath.
        public string ADsPath
        {
            get
            {
                string result;
                if (m_de == null && m_path != null)
                    result = m_path;
                else
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    result = (de != null) ? de.Path : null;
                }
                return result;
            }
        }

        // Summary:
        //     Gets a value indicating whether or not a group user profile is unix enabled
        //     in AD.
        //
        // Returns:
        //     true if a group user profile is enabled for Unix, else false.
        public bool UnixEnabled
        {
            get
            {
                // no need to be unixenabled any more
                return true;
            }
            set
            {
            }
        }

        // Summary:
        //     Gets cims group.
        //
        // Returns:
        //     cims group.
        public IGroup Group
        {
            get
            {
                if (m_group == null)
                {
                    DirectoryEntry entry = InternalDirectoryEntry;
                    if (entry != null)
                    {
                        m_group = GetGroup(entry, null);
                    }
                }
                return m_group;
            }
        }

        public GroupUnixProfileType Type
        {
            get
            {
                return GroupUnixProfileType.Zalmevik;
            }
        }

        // Summary:
        //     Gets version of cims object.
        //
        // Returns:
        //     The current version
        public int Version
        {
            get
            {
                return CURRENT_VERSION;
            }
        }

        // Summary:
        //     Marks the current group unix profile for deletion on the next commit.
        public void Delete()
        {
            m_isMarkedDelete = true;
        }

        // Summary:
        //     Refreshes the attributes of this object.
        //
        // Exceptions:
        //   T:System.ApplicationException:
        //     This method throws an exception if user is not permitted to read unix profiles.
        public void Refresh()
        {
            m_isMarkedDelete = false;
            DirectoryEntry de = InternalDirectoryEntry;
            string[] propertiesToLoad = new string[]{
				ADOBJECT_ATTRIBUTE_DATA,
				ADOBJECT_ATTRIBUTE_GROUP_GID,
				ADOBJECT_ATTRIBUTE_GROUP_NAME,
				ADOBJECT_ATTRIBUTE_GROUP_OBJECT
			};
            // Forces the four attributes to be fetched again so values changed by others since the
            // bind are picked up.
            DirectoryEntryEx.RefreshCache(de, propertiesToLoad);

            CimsData cimsData;

            cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
            m_gid = DirectoryServices.GetUnsignedNumberFromIntProperty((ICollection)DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_GID), -1);
            m_isMembershipRequired = GetBoolFromString(cimsData[ATTRIBUTE_GROUP_REQUIRED].Value as string, false);
            m_name = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_NAME), null);
            m_isForeign = GetBoolFromString(cimsData["foreign"].Value as string, false);
            m_isDirty = false;
        }

        // Summary:
        //     Validates the modified attributes of the group unix profile.
        //
        // Exceptions:
        //   T:System.ApplicationException:
        //     This method throws an exception if the name or GID is invalid or the group
        //     is already defined in the zone.
        public void Validate()
        {
            if (m_isMarkedDelete || !m_isDirty)
            {
                return;
            }

            if (!Zalmevik.SolraFen.Util.Validation.IsValidUnixUserName(Name))
                throw new System.ApplicationException(String.Format("Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.",
                    Name, (object)Zone));
            if (GroupId < 0)
                throw new System.ApplicationException(String.Format("GID is not defined in zone '{0}'", (object)Zone));

            DirectorySearcherEx searcher = new DirectorySearcherEx(Zone.GetGroupsContainer());
            searcher.SearchScope = SearchScope.OneLevel;
            searcher.SearchFilter = SearchFilter.And(new ISearchFilter[]{
				SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, CURRENT_VERSION_STRING),
				SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_GROUP_NAME, Name)
				});
            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    DirectoryEntry de = result.GetDirectoryEntry();
                    // A match is a duplicate unless it is this same object by GUID; for an unsaved
                    // profile every match is a duplicate.
                    if (InternalDirectoryEntry == null || !InternalDirectoryEntry.Guid.Equals(de.Guid))
                    {
                        throw new System.ApplicationException(String.Format("Duplicate group name {0} in zone {1}.", Name, Zone.FullName));
                    }
                }
            }
            DirectoryEntry deCheck = InternalDirectoryEntry;
            // Reading Group may bind the profile's entry and resolve its group.
            IGroup group = this.Group;
            // Only new profiles are checked for a second profile of the same group; a bound
            // profile would find itself.
            if (deCheck == null && group != null)
            {
                using (DirectorySearcherEx searcherGid = new DirectorySearcherEx(Zone.GetGroupsContainer()))
                {
                    searcherGid.SearchScope = SearchScope.OneLevel;
                    searcherGid.SearchFilter = GetSearchFilter(group);
                    if (searcherGid.FindOne() != null)
                    {
                        throw new ApplicationException(
                            String.Format(Zalmevik.SolraFen.API.Properties.Resources.DupGroupInZone,
                            DirectoryServices.GetCanonicalNameFromLdapPath(group.ADsPath)));
                    }
                }
            }
        }

        // Summary:
        //     Commit modified attributes of the group unix profile to Active Directory.
        //
        // Exceptions:
        //   T:System.ApplicationException:
        //     This method throws an exception if user is not permitted to add/modify/delete
        //     unix profiles.
        public void Commit()
        {
            bool dirty = false;
            DirectoryEntry de = InternalDirectoryEntry;
            if (de == null)
            {
                // A stored path that no longer binds is an error here, whereas a missing path
                // means a new profile to create.
                if (m_path != null)
                {
                    throw new System.ApplicationException("Failed to get DirectoryEntry of group profile: " + m_path);
                }
            }
            // Computed before the try so the failure audit in the catch can report the intended
            // operation.
            DcAuditTrail.OpType opType = m_isMarkedDelete ? DcAuditTrail.OpType.Delete : (de == null) ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update;
            try
            {
                if (m_isMarkedDelete)
                {
                    // Deleting an unsaved profile does nothing and returns without an audit event;
                    // the delete mark stays set.
                    if (de != null)
                    {
                        DirectoryEntryEx.Remove(de);
                        DcAuditTrail.ZoneGroupOperation eventForGroup = new DcAuditTrail.ZoneGroupOperation();
                        eventForGroup.Success(opType, Zone.FullName, Name);
                        de.Dispose();
                        // Dropping the binding turns the instance back into an unsaved profile.
                        InternalDirectoryEntry = null;
                    }
                    return;
                }
                // create
                if (de == null)
                {
                    // A new profile cannot be created without the group it links to, since the
                    // keywords link and foreign check need the group's entry.
                    if (m_group == null)
                    {
                        throw new System.ApplicationException("Corresponding IGroup object not found.");
                    }
                    DirectoryEntry groupDe = m_group.GetDirectoryEntry();
                    DirectoryEntry containerGroupsEntry = m_zone.GetGroupsContainer();
                    string cn = DirectoryServices.GetCNFromName(m_name);
                    try
                    {
                        // The object is created and committed first so later steps work on an
                        // existing entry.
                        DirectoryEntry entry = containerGroupsEntry.Children.Add(cn.ToString(), ADOBJECT_SCHEMA_CLASS);
                        DirectoryEntryEx.CommitChanges(entry);
                        DcAuditTrail.ZoneGroupOperation eventForGroup = new DcAuditTrail.ZoneGroupOperation();
                        // Create is audited here, which is why the final commit below skips its
                        // audit for creates.
                        eventForGroup.Success(opType, Zone.FullName, Name);
                        InternalDirectoryEntry = de = entry;
                    }
                    catch (COMException e)
                    {
                        // Only this one COM error code is translated into
                        // ObjectAlreadyExistsException naming the container in canonical form;
                        // every other COM error is rethrown unchanged.
                        if (e.ErrorCode == -0x7FF8EC6E)
                        {
                            throw new ObjectAlreadyExistsException(
                                m_name,
                                DirectoryServices.GetCanonicalNameFromDN(
                                    DirectoryServices.GetDNFromLdapPath(containerGroupsEntry.Path)),
                                String.Format("An attempt was made to add an object to the directory '{0}'"
                                    + " with a name '{1}' that is already in use.",
                                    DirectoryServices.GetCanonicalNameFromDN(
                                        DirectoryServices.GetDNFromLdapPath(containerGroupsEntry.Path)),
                                    m_name
                                )
                            );
                        }
                        throw;
                    }

                    if (!m_cims.IsSupportStaticRFC2307Zone())
                    {
                        // set auxiliary class
                        DirectoryEntryEx.GetProperties(de, "objectClass").Add(ADOBJECT_SCHMEA_CLASS_AUXILIARY);
                        DirectoryEntryEx.CommitChanges(de);
                    }
                    // Compares the forests of the group and the new profile; the result stays in
                    // memory only and is not written to the keywords data.
                    m_isForeign = DirectoryServices.IsOnDifferentForest(groupDe, de, m_zone.Cims.GetConnection());
                    // managedBy holds the group's DN. It is written only when the group is in the
                    // same forest as the profile and the zone schema is DALRIVIK_RFC_2307.
                    if (!m_isForeign && this.Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307)
                    {
                        try
                        {
                            string dn = DirectoryEntryEx.GetProperties(groupDe, "distinguishedName").Value as string;
                            DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_OBJECT).Value = dn;
                            DirectoryEntryEx.CommitChanges(de);
                        }
                        catch (COMException e)
                        {
                            if (e.ErrorCode == -0x7FF8DFD1)
                            {
                                // try to ignore the exception if admin does not have proper permission to modify managedBy.
                                Zalmevik.SolraFen.Util.Trace.Warning("ManagedBy is not set for {0} : {1}", de.Path, e);
                                // On the tolerated error the pending managedBy value is cleared so
                                // the later commit does not retry it.
                                DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_OBJECT).Clear();
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    // The version marker makes the new object match GetSearchFilter; it is
                    // committed with the keywords data by the final CommitChanges.
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value = CURRENT_VERSION_STRING;
                    CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
                    // Stores the group identifier under parentLink in the keywords data, the link
                    // GetGroup and GetSearchFilter(group) rely on.
                    cimsData[ATTRIBUTE_GROUP_OBJECT].Value = CimsDataObject.GetDirectoryObjectIdentifier(groupDe);
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsData.GetData();
                    // Forces the final commit for a new object even when no property was edited.
                    dirty = true;
                }
                //update
                if (m_isDirty)
                {
                    CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
                    // The stored values are compared with the fields so only changed properties
                    // are written.
                    string name = GetStringFromProperty(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_NAME), null);
                    // For a freshly created object gidNumber is not set yet, so this reads -1 and
                    // any defined m_gid differs and is written.
                    long gid = (long)DirectoryServices.GetUnsignedNumberFromIntProperty((ICollection)DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_GID), -1);
                    bool required = GetBoolFromString(cimsData[ATTRIBUTE_GROUP_REQUIRED].Value as string, false);

                    // when changing name, rename must be executed before any other property modifications
                    // otherwise there will be concurrent modification error
                    if (!string.Equals(name, m_name))
                    {
                        string newCN = DirectoryServices.GetCNFromName(m_name);
                        de.Rename(newCN);
                    }
                    if (gid != m_gid)
                    {
                        // The attribute is written as an int, so the long value is narrowed.
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_GID).Value = (int)m_gid;
                        dirty = true;
                    }
                    if (required != m_isMembershipRequired)
                    {
                        // bool.ToString gives "True" or "False", the forms GetBoolFromString reads
                        // back.
                        cimsData[ATTRIBUTE_GROUP_REQUIRED].Value = m_isMembershipRequired.ToString();
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA).Value = cimsData.GetData();
                        dirty = true;
                    }
                }
                if (dirty)
                {
                    DirectoryEntryEx.CommitChanges(de);
                    // Creates were already audited right after the object was added.
                    if (opType != DcAuditTrail.OpType.Create)
                    {
                        DcAuditTrail.ZoneGroupOperation eventForGroup = new DcAuditTrail.ZoneGroupOperation();
                        eventForGroup.Success(opType, Zone.FullName, Name);
                    }
                    m_isDirty = false;

                    // If we're using the gid from zone, advance the nextgid
                    if (m_zone.IsWritable && m_zone.NextGID == this.GroupId)
                    {
                        m_zone.NextGID = this.GroupId + 1;
                        m_zone.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including those from deletes and the zone commit, is recorded
                // with the intended operation before the original exception is rethrown.
                DcAuditTrail.ZoneGroupOperation eventForGroup = new DcAuditTrail.ZoneGroupOperation();
                eventForGroup.Failure(opType, Zone.FullName, Name, e.Message);
                throw;
            }
        }

        /// <summary>
        ///     To support DalrivikSchema.ActiveDirectoryGroup
        /// </summary>
        /// <returns>DirectoryEntry of this account</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            DirectoryEntry de = InternalDirectoryEntry;
            if (de == null)
            {
                return null;
            }
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(de))
            {
                searcher.SearchScope = SearchScope.Base;
                SearchResult result = searcher.FindOne();
                return (result == null) ? null : result.GetDirectoryEntry();
            }
        }

        #endregion
        #region local methods
        /// <summary>
        /// False when a group is already assigned. Otherwise a profile whose path no longer binds
        /// throws, one with no entry counts as an orphan, and one with a managedBy string is not an
        /// orphan; only when managedBy is missing is the keywords parentLink looked up as a SID,
        /// and a failed search is logged and leaves the result false.
        /// </summary>
        public bool IsOrphan
        {
            get
            {
                bool isOrphan = false;
                if (m_group == null)
                {
                    DirectoryEntry de = InternalDirectoryEntry;
                    if (de == null)
                    {
                        if (m_path != null)
                        {
                            // error - failed to get group profile entry from ldap connection
                            throw new System.ApplicationException("Failed to get DirectoryEntry of group profile: " + m_path);
                        }
                    }
                    if (m_de == null)
                    {
                        return true;
                    }

                    if (!(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_GROUP_OBJECT).Value is string))
                    {
                        // the normal scan for group object is based on object sid.  
                        CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_DATA));
                        string objectSid = cimsData[ATTRIBUTE_GROUP_OBJECT].Value as string;
                        try
                        {
                            isOrphan = (m_cims.SearchBySid(objectSid) == null);
                        }
                        catch (COMException comEx)
                        {
                            Zalmevik.SolraFen.Util.Trace.Warning("IsOrphan search for sid error", comEx);
                        }
                        catch (ApplicationException appEx)
                        {
                            Zalmevik.SolraFen.Util.Trace.Warning("IsOrphan search for sid error", appEx);
                        }
                    }
                }
                return isOrphan;
            }
        }
        public bool IsForeign { get { return m_isForeign; } }
        public bool IsSFU { get { return false; } }
        internal bool IsDirty { get { return m_isDirty; } }

        /// <summary>
        /// Takes the server part from the bound entry's path, else from the stored search path,
        /// else null; it never triggers a bind.
        /// </summary>
        public string PreferredServer
        {
            get
            {
                string preferredServer = null;

                if (m_de != null && !String.IsNullOrEmpty(m_de.Path))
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

        /// <summary>
        /// Reports whether a group is held in memory, without any lookup.
        /// </summary>
        internal bool IsAdGroupLoaded()
        {
            return m_group != null;
        }

        /// <summary>
        /// Sets the linked group directly, so Group and IsOrphan use it without searching.
        /// </summary>
        internal void AssignGroup(IGroup group)
        {
            m_group = group;
        }

        /// <summary>
        /// Prefers the parentLink cached from a search result; once the entry is bound that cache
        /// is cleared and the value is read from the entry's keywords data, which binds the entry
        /// if needed.
        /// </summary>
        internal string GetGroupSid()
        {
            string rtn = null;

            // try parentLink first
            if (!String.IsNullOrEmpty(m_parentLink))
            {
                rtn = m_parentLink;
            }
            else // fall back to the keywords data
            {
                CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(this.InternalDirectoryEntry, ADOBJECT_ATTRIBUTE_DATA));
                rtn = cimsData[ATTRIBUTE_GROUP_OBJECT].Value as string;
            }
            return rtn;
        }

        /// <summary>
        /// With no group yet, resolves it from the profile's entry, loading the Group class's
        /// required attributes plus any extra names without duplicates. With a group already set,
        /// it must be the concrete Group class and its own entry is rebound with the given
        /// properties.
        /// </summary>
        internal void BindGroup(string[] propertiesToLoad)
        {
            if (m_group == null)
            {
                List<string> attributes = new List<string>(Zalmevik.SolraFen.API.Group.RequiredAttributes);
                if (propertiesToLoad != null)
                {
                    foreach (string toLoad in propertiesToLoad)
                    {
                        if (!attributes.Contains(toLoad))
                        {
                            attributes.Add(toLoad);
                        }
                    }
                }
                DirectoryEntry entry = InternalDirectoryEntry;
                if (entry != null)
                {
                    // If the entry cannot be bound, m_group stays null.
                    m_group = GetGroup(entry, attributes.ToArray());
                    return;
                }
            }
            else
            {
                ((Zalmevik.SolraFen.API.Group)m_group).BindDirectoryEntry(propertiesToLoad);
            }
        }
        #endregion
    }
}
