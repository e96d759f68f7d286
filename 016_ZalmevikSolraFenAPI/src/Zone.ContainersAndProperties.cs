/*
 * Exposes a zone's Active Directory containers and settings: the NIS servers group, the child
 * containers for users, groups, computers and local accounts, the authorization-store containers,
 * and the zone attributes held in Data. Directory entries are loaded on first use and cached in m_
 * fields, so later calls return the same object without going back to the directory. Several
 * getters create a missing container or group and commit it at once. The container getters,
 * IsReadable, IsWritable, Key and AdsiInterface all start from GetDirectoryEntry, which binds
 * m_path with the Cims credentials. Attribute properties read and write through the Data indexer,
 * and the UID/GID counters are kept clear of the reserved ranges.
 */
using Zalmevik.SolraFen.Interface;
using SchemaGuids = Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids;
namespace Zalmevik.SolraFen.API
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.DirectoryServices;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text;
    using Zalmevik.SolraFen.Interface;
    using Zalmevik.SolraFen.Util;
    using Zalmevik.SolraFen.Util.AD;
    using Zalmevik.SolraFen.API.Azman;
    using Zalmevik.SolraFen.API.DALRIVIK20;
    using Zalmevik.SolraFen.API.DALRIVIK30;
    using Zalmevik.SolraFen.API.DALRIVIK50;

    public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
    {
        /// <summary>
        /// Adds two allow entries to the ACL of groupEntry through the Cims connection. The first
        /// grants generic write with ContainerInherit | InheritOnly, so under Windows ACL rules it
        /// applies to child containers and not to groupEntry itself. The second grants property
        /// read and write limited to the member attribute (SchemaGuids.MEMBER) and is not
        /// inherited.
        /// </summary>
        private void SetDefaultPermissionForOwner(DirectoryEntry groupEntry)
        {
            // Get write permission for owner.
            AclUIAdapter.SetPermission(this.Cims.GetConnection(), groupEntry.Path,
                AccessMask.Generic_Write,
                AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));

            // Get read/write member and allow add/remove self as member for owner
            AclUIAdapter.SetPermission(this.Cims.GetConnection(), groupEntry.Path,
                AccessMask.Property_Read | AccessMask.Property_Write,
                AccessMode.Allow,
                SchemaGuids.MEMBER,
                InheritFlags.None,
                Guid.Empty);
        }

        /// <summary>
        /// Get the &apos;LDAP:Computer/zone_nis_servers&apos; group.
        /// </summary>
        /// <returns>The object of the group</returns>
        public DirectoryEntry GetNisServersGroup()
        {
            // The lookup runs only while the field is null; once found, the cached entry is
            // returned even if the group later changes in the directory. CreateNisServersGroup
            // fills and reads the same field.
            if (m_nisServersGroup == null)
            {
                // Getting the computers container can itself create and commit that container when
                // it is missing, so even this read can write to the directory.
                DirectoryEntry computersEntry = GetComputersContainer();
                // The following statement is to load the entry from Active Directory if the group created previously by old version of Zalmevik SolraFen.
                // MUST NOT add ObjectCategory of Group, the original group created previously doesn't has ObjectCategory as Group.
                m_nisServersGroup = DirectoryServices.GetDirectoryEntry(computersEntry, DirectoryServices.GetCNFromName(NIS_SERVERS_GROUP_NAME));
            }
            // If the lookup yields no entry the field stays null, so the next call searches again.
            return m_nisServersGroup;
        }

        public DirectoryEntry CreateNisServersGroup()
        {
            // Defaults to a global group; the overload adds the security-enabled flag.
            return CreateNisServersGroup(ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_GLOBAL_GROUP);
        }

        /// <summary>
        /// The branch is chosen from the cached field alone: the upgrade path is taken only once
        /// GetNisServersGroup or an earlier create has filled m_nisServersGroup, and with an empty
        /// field CreateGroup is called even when the group already exists in the directory. Either
        /// way the field ends up holding the group that is returned.
        /// </summary>
        public DirectoryEntry CreateNisServersGroup(ADS_GROUP_TYPE_ENUM groupType)
        {
            if (m_nisServersGroup == null)
            {
                // Create group 'zone_nis_servers' if the group doesn't exist, not depends on the option.
                Trace.Information("Creating {0} of zone '{1}': {2}", NIS_SERVERS_GROUP_NAME, this.m_path, groupType.ToString());
                // The requested scope bit is ORed with the security-enabled flag; with the ADSI
                // values, a global group gives 0x2 | 0x80000000 = 0x80000002, which is negative as
                // an int.
                m_nisServersGroup = CreateGroup(NIS_SERVERS_GROUP_NAME, (int)groupType | (int)ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED);
            }
            else if (m_nisServersGroup != null)
            {
                // groupType is read back as an int so its bits can be tested against the requested
                // scope.
                int existedGType = (int)DirectoryEntryEx.GetProperties(m_nisServersGroup, GROUP_TYPE).Value;
                // Only the requested scope bit is tested. An existing 0x80000002 asked for global
                // gives 0x2 & 0x80000002 = 2 and is left alone; asked for universal (0x8) it gives
                // 0, so the group is rewritten.
                if ((existedGType & (int)groupType) == 0)
                {
                    Trace.Information("Upgrading {0} of zone '{1}': {2} -> {3}", NIS_SERVERS_GROUP_NAME, this.m_path, existedGType.ToString(), groupType.ToString());
                    // The whole groupType is replaced, not merged, so other bits on the old value
                    // are dropped; the commit that follows writes it to the directory.
                    DirectoryEntryEx.GetProperties(m_nisServersGroup, GROUP_TYPE).Value = (int)groupType | (int)ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED;
                    DirectoryEntryEx.CommitChanges(m_nisServersGroup);
                }
            }

            return m_nisServersGroup;
        }

        public string FullName
        {
            get
            {
                // Computed on every read: the ADsPath is reduced to its distinguished name and
                // then turned into canonical form; nothing is cached.
                return DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(ADsPath));
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                // A rejected name throws before the field changes, so m_name keeps its last valid
                // value. Only the field is set; Data is not touched here.
                if (false == Validation.IsValidZoneName(value))
                    throw new ArgumentException("Invalid zone name.");

                m_name = value;
            }
        }

        public string Description
        {
            get
            {
                // The 'as' cast yields null when the attribute is unset or not a string; the same
                // holds for the other string properties read from Data.
                return Data["description"].Value as string;
            }
            set
            {
                Data["description"].Value = value;
            }
        }

        public bool IsSFU
        {
            get
            {
                // Compares the stored schema string with the enum name of SFU_3_0; the static
                // Equals returns false, not an exception, when the attribute is null.
                return Equals(Data[ATTRIBUTE_SCHEMA].Value, ZoneSchema.SFU_3_0.ToString());
            }
        }

        public string SFUDomain
        {
            get
            {
                return Data[ATTRIBUTE_SFU_DOMAIN].Value as string;
            }

            set
            {
                Data[ATTRIBUTE_SFU_DOMAIN].Value = value;
            }
        }

        public string NISDomain
        {
            get
            {
                return Data[ATTRIBUTE_NISDOMAIN].Value as string;
            }

            set
            {
                Data[ATTRIBUTE_NISDOMAIN].Value = value;
            }
        }

        public string MasterDomainController
        {
            get
            {
                return Data[ATTRIBUTE_MASTER_DC].Value as string;
            }

            set
            {
                Data[ATTRIBUTE_MASTER_DC].Value = value;
            }
        }

        public ZoneSchema Schema
        {
            get
            {
                // The schema is worked out from both the stored schema string and SchemaVersion,
                // not from the attribute alone.
                return GetZoneSchema(Data[ATTRIBUTE_SCHEMA].Value as string, SchemaVersion);
            }
        }

        public bool GroupAutoProvisioningEnabled
        {
            get
            {
                // The raw string is parsed by CimsData.ParseBool, which also receives the
                // attribute name; UserAutoProvisioningEnabled below does the same for its own
                // attribute.
                return CimsData.ParseBool(Data[ATTRIBUTE_PROVISIONING_GROUP_ENABLED].Value as string,
                    ATTRIBUTE_PROVISIONING_GROUP_ENABLED);
            }
        }

        public bool UserAutoProvisioningEnabled
        {
            get
            {
                return CimsData.ParseBool(Data[ATTRIBUTE_PROVISIONING_USER_ENABLED].Value as string,
                    ATTRIBUTE_PROVISIONING_USER_ENABLED);
            }
        }

        /// <summary>
        /// get the entry under which the local group resides in AD
        /// </summary>
        /// <returns>object for the local group</returns>
        public DirectoryEntry GetLocalGroupsContainer()
        {
            // The zone entry is fetched before the cache test and inside the try, so a
            // COMException from binding the zone itself is also wrapped. The four container
            // getters below follow the same load-or-create pattern with their own name and field.
            try
            {
                DirectoryEntry zoneEntry = GetDirectoryEntry();

                if (m_localGroupsContainer == null)
                {
                    // A null result means no such child exists yet, which leads to the creation
                    // branch.
                    m_localGroupsContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, LOCAL_GROUPS_CONTAINER_NAME);
                }

                if (m_localGroupsContainer == null)
                {
                    // Creates the child as an object of class 'container' and commits it at once,
                    // so it exists in the directory before it is cached and returned.
                    m_localGroupsContainer = zoneEntry.Children.Add(LOCAL_GROUPS_CONTAINER_NAME, "container");
                    DirectoryEntryEx.CommitChanges(m_localGroupsContainer);
                }
            }
            catch (COMException e)
            {
                // COM failures are rethrown as ApplicationException with the original as inner
                // exception; other exception types pass through unchanged.
                throw new ApplicationException(
                    "Failed to load or create local group container",
                    e);
            }

            return m_localGroupsContainer;
        }

        public DirectoryEntry GetLocalUsersContainer()
        {
            try
            {
                // Same load-or-create as the local groups container, cached in
                // m_localUsersContainer.
                DirectoryEntry zoneEntry = GetDirectoryEntry();

                if (m_localUsersContainer == null)
                {
                    m_localUsersContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, LOCAL_USERS_CONTAINER_NAME);
                }

                if (m_localUsersContainer == null)
                {
                    m_localUsersContainer = zoneEntry.Children.Add(LOCAL_USERS_CONTAINER_NAME, "container");
                    DirectoryEntryEx.CommitChanges(m_localUsersContainer);
                }
            }
            catch (COMException e)
            {
                throw new ApplicationException(
                    "Failed to load or create local user container",
                    e);
            }

            return m_localUsersContainer;
        }

        public DirectoryEntry GetComputersContainer()
        {
            try
            {
                // Same load-or-create pattern; GetNisServersGroup goes through this container, so
                // a lookup of that group can create it.
                DirectoryEntry zoneEntry = GetDirectoryEntry();
                if (m_computersContainer == null)
                {
                    m_computersContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, COMPUTERS_CONTAINER_NAME);
                }

                if (m_computersContainer == null)
                {
                    m_computersContainer = zoneEntry.Children.Add(COMPUTERS_CONTAINER_NAME, "container");
                    DirectoryEntryEx.CommitChanges(m_computersContainer);
                }
            }
            catch (COMException e)
            {
                throw new ApplicationException(
                    "Failed to load or create computer container",
                    e);
            }

            return m_computersContainer;
        }

        public DirectoryEntry GetGroupsContainer()
        {
            try
            {
                // Same load-or-create pattern for the groups container, cached in
                // m_groupsContainer.
                DirectoryEntry zoneEntry = GetDirectoryEntry();
                if (m_groupsContainer == null)
                {
                    m_groupsContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, GROUPS_CONTAINER_NAME);
                }

                if (m_groupsContainer == null)
                {
                    m_groupsContainer = zoneEntry.Children.Add(GROUPS_CONTAINER_NAME, "container");
                    DirectoryEntryEx.CommitChanges(m_groupsContainer);

                }
            }
            catch (COMException e)
            {
                throw new ApplicationException(
                    "Failed to load or create group container",
                    e);
            }

            return m_groupsContainer;
        }

        public DirectoryEntry GetUsersContainer()
        {
            try
            {
                // Same load-or-create pattern for the users container, cached in m_usersContainer.
                DirectoryEntry zoneEntry = GetDirectoryEntry();
                if (m_usersContainer == null)
                {
                    m_usersContainer = DirectoryServices.GetDirectoryEntry(zoneEntry, USERS_CONTAINER_NAME);
                }

                if (m_usersContainer == null)
                {
                    m_usersContainer = zoneEntry.Children.Add(USERS_CONTAINER_NAME, "container");
                    DirectoryEntryEx.CommitChanges(m_usersContainer);
                }
            }
            catch (COMException e)
            {
                throw new ApplicationException(
                    "Failed to load or create user container",
                    e);
            }

            return m_usersContainer;
        }

        public DirectoryEntry GetDzStoreContainer()
        {
            // Cached after the first call; the store comes from GetDzStore(true) and its own entry
            // serves as the container.
            if (m_dzStoreContainer == null)
            {
                Store dzStore = GetDzStore(true);
                m_dzStoreContainer = dzStore.GetStoreEntry();
            }

            return m_dzStoreContainer;
        }
        public DirectoryEntry GetDzApplicationContainer()
        {
            if (m_dzApplicationContainer == null)
            {
                SearchResult applicationEntry = GetDzStore(true).GetApplicationEntry();
                // When the store has no application entry the field stays null and the store is
                // asked again on the next call.
                if (applicationEntry != null)
                {
                    m_dzApplicationContainer = applicationEntry.GetDirectoryEntry();
                }
            }
            return m_dzApplicationContainer;
        }

        public DirectoryEntry GetDzTasksContainer()
        {
            if (m_dzTasksContainer == null)
            {
                Store dzStore = GetDzStore(true);
                // The tasks, roles and operations getters differ only in the container name prefix
                // passed to the store and the field they cache; a null result is not kept, so it
                // is retried on the next call.
                m_dzTasksContainer = dzStore.GetContainer("AzTaskObjectContainer-", false);
            }

            return m_dzTasksContainer;
        }

        public DirectoryEntry GetDzRolesContainer()
        {
            if (m_dzRolesContainer == null)
            {
                Store dzStore = GetDzStore(true);
                m_dzRolesContainer = dzStore.GetContainer("AzRoleObjectContainer-", false);
            }

            return m_dzRolesContainer;
        }

        public DirectoryEntry GetDzOperationsContainer()
        {
            if (m_dzOperationsContainer == null)
            {
                Store dzStore = GetDzStore(true);
                m_dzOperationsContainer = dzStore.GetContainer("AzOpObjectContainer-", false);
            }

            return m_dzOperationsContainer;
        }

        public bool IsReadable
        {
            get
            {
                // Need to get the DirectoryEntry anyway
                DirectoryEntry entry = GetDirectoryEntry();
                // allowedAttributes is a constructed attribute, which the directory returns only
                // when asked for by name, so it is refreshed into the cache before being read.
                DirectoryEntryEx.RefreshCache(entry, new string[] { "allowedAttributes" });

                // The leading 'true' only lines up the conditions. The zone counts as readable
                // only when both description and the schema version attribute are listed as
                // allowed.
                return true
                    && DirectoryEntryEx.GetProperties(entry, "allowedAttributes").Contains("description")
                    && DirectoryEntryEx.GetProperties(entry, "allowedAttributes").Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
            }
        }

        public bool IsWritable
        {
            get
            {
                // Need to get the DirectoryEntry anyway
                DirectoryEntry entry = GetDirectoryEntry();
                // Refreshes ALLOWED_ATTRIBUTES_EFF by name for the same reason as in IsReadable.
                DirectoryEntryEx.RefreshCache(entry, new string[] { ALLOWED_ATTRIBUTES_EFF });

                // Check whether connecting-DC is read-only
                string server = DirectoryServices.GetServer(entry.Path);
                // A read-only domain controller rules out writing whatever the permissions say, so
                // this check comes first and skips the attribute test.
                if (m_cims.Session.GetDomainController(server).IsReadOnly) return false;

                // Check whether description is writable
                return DirectoryEntryEx.GetProperties(
                    entry, ALLOWED_ATTRIBUTES_EFF).Contains("description");
            }
        }

        public Cims Cims
        {
            get
            {
                return m_cims;
            }
        }

        public string ID
        {
            get
            {
                // Returns the part of Key before the first '@'; Split with a count of 2 leaves any
                // later '@' in the discarded half. For Key 'g@d' the ID is 'g'; a null or empty
                // Key gives null.
                string id = null;
                string key = Key;
                if (!String.IsNullOrEmpty(key))
                {
                    id = key.Split(new char[] { '@' }, 2)[0];
                }

                return id;
            }
        }

        public string Key
        {
            get
            {
                // Built once from the entry's GUID in its default hyphenated form, an '@' and the
                // domain name taken from the path, then cached in m_id. If no entry is available
                // the field stays null and the next read tries again.
                if (m_id == null)
                {
                    DirectoryEntry de = GetDirectoryEntry();
                    if (de != null)
                    {
                        string DomainName = DirectoryServices.GetDomainNameFromDN(de.Path);
                        m_id = string.Format("{0}@{1}", de.Guid, DomainName);
                    }
                }

                return m_id;
            }
        }

        public int Version
        {
            get
            {
                int version = -1;
                string version_raw = m_schemaVersion;
                try
                {
                    // Every occurrence of VERSION_STRING_PREFIX is removed before parsing with the
                    // invariant culture, so the prefix followed by '3' yields 3.
                    version = Int32.Parse(version_raw.Replace(VERSION_STRING_PREFIX, String.Empty), CultureInfo.InvariantCulture);
                }
                catch (FormatException ex)
                {
                    // Format and overflow errors are logged and the property returns -1 instead of
                    // throwing; other exception types are not caught here.
                    Trace.Error("Failed to parse the zone schema version: {0}\n{1}", version_raw, ex.Message);
                }
                catch (OverflowException)
                {
                    Trace.Error("Zone schema version is too large than int: {0}", version_raw);
                }

                return version;
            }
        }

        public IADs AdsiInterface
        {
            get
            {
                // The 'as' cast gives null rather than an exception when the native object does
                // not implement IADs.
                return GetDirectoryEntry().NativeObject as IADs;
            }
        }

        public string ADsPath
        {
            get
            {
                return m_path;
            }
        }

        public bool MustMaintainADGroupMembership
        {
            get
            {
                // Values round-trip as strings: the setter stores bool.ToString(), that is 'True'
                // or 'False', which the getter parses back.
                return CimsData.ParseBool(Data[ATTRIBUTE_MAINTAIN_GROUP_MEMBERSHIP].Value as string,
                    "MaintainGroupMembership");
            }
            set
            {
                Data[ATTRIBUTE_MAINTAIN_GROUP_MEMBERSHIP].Value = value.ToString();
            }
        }

        public string AgentlessAttribute
        {
            get
            {
                // Null or empty is accepted as is. Otherwise the value must match an entry of
                // ADOBJECT_ATTRIBUTES_AGENTLESS ignoring case, and the list's own spelling is
                // returned, so a stored value differing only in case comes back in the list's
                // casing. Any other value throws ApplicationException on read.
                string attr = Data[ATTRIBUTE_AGENTLESS_PWSYNC].Value as string;
                bool isAttrValid = false;
                // empty or null is valid value which means do not store password.
                isAttrValid = String.IsNullOrEmpty(attr);
                if (isAttrValid == false)
                {
                    foreach (string attrValid in ADOBJECT_ATTRIBUTES_AGENTLESS)
                    {
                        isAttrValid = attr.Equals(attrValid, StringComparison.OrdinalIgnoreCase);
                        if (isAttrValid)
                        {
                            attr = attrValid;
                            break;
                        }
                    }
                }
                if (isAttrValid == false)
                {
                    throw new ApplicationException(string.Format("The attribute '{0}' is not supported for storing password hash.", attr));
                }
                return attr;
            }
            set
            {
                // The value is stored without checking it against the list, so an unsupported
                // value is reported only when the getter is next used.
                Data[ATTRIBUTE_AGENTLESS_PWSYNC].Value = value;
            }
        }

        public string PreferredServer
        {
            get
            {
                string preferredServer = null;
                // Null when the zone has no path; otherwise the server part is taken from ADsPath.
                if (!String.IsNullOrEmpty(ADsPath))
                {
                    preferredServer = DirectoryServices.GetServer(ADsPath);
                }

                return preferredServer;
            }
        }

        public IZone DefaultValueZone
        {
            get
            {
                // The guard runs first in both accessors, before any cached state or Data is
                // touched.
                AssertNonNGZone("Default Value Zone");

                string oldGuid = null;
                if (m_defaultValueZone != null)
                {
                    // The cached zone's GUID is formatted with 'N' (32 hex digits, no hyphens),
                    // the form the setter stores, so the comparison below matches only when the
                    // attribute was written in that form.
                    oldGuid = m_defaultValueZone.GetDirectoryEntry().Guid.ToString("N");
                }

                // default value zone property is changed
                if (!Equals(oldGuid, Data[ATTRIBUTE_DEFAULT_VALUE_ZONE].Value))
                {
                    // The cache is dropped when the stored GUID differs from the cached zone's,
                    // including when the attribute was cleared. With nothing cached and the
                    // attribute null, Equals(null, null) is true and no search runs.
                    m_defaultValueZone = null;

                    // need to get the new instance
                    string newGuid = (string)Data[ATTRIBUTE_DEFAULT_VALUE_ZONE].Value;
                    // A null or empty attribute leaves the property null without searching.
                    if (!String.IsNullOrEmpty(newGuid))
                    {
                        DirectorySearcherEx deSearcher = null;
                        SearchResultCollection resCollection = null;

                        try
                        {
                            // new Guid throws FormatException for a malformed string, caught
                            // below. ToByteArray gives the byte order of the binary objectGUID
                            // attribute, so the equality filter compares raw bytes.
                            Guid guidZone = new Guid(newGuid);
                            deSearcher = new DirectorySearcherEx(m_cims.Server,
                                m_cims.UserName,
                                m_cims.Password);
                            deSearcher.Target = DirectorySearcherEx.TargetType.DC;
                            deSearcher.SearchFilter = SearchFilter.EqualityMatch("objectGuid", guidZone.ToByteArray());
                            deSearcher.Gc = m_cims.Gc;

                            resCollection = deSearcher.FindAll();
                            // Only the first hit is used. When nothing is found the field stays
                            // null while the attribute is still set, so every later read repeats
                            // the search.
                            if (resCollection.Count > 0)
                                m_defaultValueZone = this.Cims.GetZone(resCollection[0].GetDirectoryEntry());
                        }
                        catch (FormatException ex)
                        {
                            Trace.Warning("Failed to parse the default value zone: " + newGuid, ex);
                        }
                        catch (OverflowException ex)
                        {
                            Trace.Warning("Failed to parse the default value zone: " + newGuid, ex);
                        }
                        catch (COMException ex)
                        {
                            Trace.Warning("Failed to retrieve the default value zone: " + newGuid, ex);
                        }
                        finally
                        {
                            // Searcher and results are disposed on every path, including after a
                            // caught exception.
                            if (deSearcher != null)
                                deSearcher.Dispose();
                            if (resCollection != null)
                                resCollection.Dispose();
                        }
                    }
                }

                return m_defaultValueZone;
            }
            set
            {
                AssertNonNGZone("Default Value Zone");

                // Caches the given zone and stores its GUID in 'N' form so the getter's comparison
                // matches; null clears the attribute.
                m_defaultValueZone = value;
                string guid = null;
                if (m_defaultValueZone != null)
                {
                    guid = m_defaultValueZone.GetDirectoryEntry().Guid.ToString("N");
                }
                Data[ATTRIBUTE_DEFAULT_VALUE_ZONE].Value = guid;
            }
        }

        public string DefaultHomeDirectory
        {
            get
            {
                return Data[ATTRIBUTE_DEFAULT_HOME_DIRECTORY].Value as string;
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_HOME_DIRECTORY].Value = value;
            }
        }

        public IGroupUnixProfile DefaultGroup
        {
            get
            {
                AssertNonNGZone("Default Group");

                // Only a positive GID is looked up; zero or a negative value gives null. The raw
                // string goes to CimsData.ParseInt with 'DefaultGroup' passed alongside.
                long gid = CimsData.ParseInt(Data[ATTRIBUTE_DEFAULT_GID].Value as string,
                    "DefaultGroup");

                IGroupUnixProfile group = null;
                if (gid > 0)
                {
                    group = GetGroupUnixProfileByGid(gid);
                }

                return group;
            }

            set
            {
                AssertNonNGZone("Default Group");

                if (value == null)
                {
                    Data[ATTRIBUTE_DEFAULT_GID].Value = null;
                }
                else
                {
                    // Stored as the group's GID in invariant-culture digits; null clears the
                    // attribute.
                    Data[ATTRIBUTE_DEFAULT_GID].Value = value.GroupId.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        public string DefaultShell
        {
            get
            {
                return Data[ATTRIBUTE_DEFAULT_SHELL].Value as string;
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_SHELL].Value = value;
            }
        }

        public string[] AvailableShells
        {
            get
            {
                // The stored list is split on ':', empty pieces and repeats are dropped with
                // first-seen order kept, and the default shell is appended when missing. For
                // '/bin/sh::/bin/bash:/bin/sh' with default '/bin/zsh' the result is /bin/sh,
                // /bin/bash, /bin/zsh.
                ArrayList shells = new ArrayList();
                string shellsString = Data[ATTRIBUTE_AVAILABLE_SHELLS].Value as string;

                if (shellsString != null && shellsString.Length > 0)
                {
                    foreach (string s in shellsString.Split(':'))
                    {
                        if (s != null && s.Length > 0 && !shells.Contains(s))
                        {
                            shells.Add(s);
                        }
                    }
                }
                if (DefaultShell != null && DefaultShell.Length > 0 && !shells.Contains(DefaultShell))
                {
                    shells.Add(DefaultShell);
                }

                return (string[])shells.ToArray(typeof(string));
            }
            set
            {
                // Joins the array with ':' as given, keeping repeats and empties; a null array
                // clears the attribute. Because the getter adds the default shell, reading back
                // can return one more entry than was written.
                string shellsString = value != null ? string.Join(":", value) : null;
                Data[ATTRIBUTE_AVAILABLE_SHELLS].Value = shellsString;
            }
        }

        /// <summary>
        /// Get/Set reserved zone UID ranges in "x:x-y:y" format.
        /// </summary>
        public string[] ReservedUID
        {
            get
            {
                // Splits the stored ranges on ':' and keeps only pieces that pass
                // Validation.IsValidNumberRange.
                string reservedUIDString = Data[ATTRIBUTE_UID_RESERVED].Value as string;
                string[] reservedUIDRanges = new string[] { };

                if (reservedUIDString != null)
                {
                    ArrayList reservedUIDRangesList = new ArrayList();
                    foreach (string range in reservedUIDString.Split(':'))
                    {
                        if (Validation.IsValidNumberRange(range))
                        {
                            reservedUIDRangesList.Add(range);
                        }
                    }

                    reservedUIDRanges = (string[])reservedUIDRangesList.ToArray(typeof(string));
                }

                // switch for old Cims: mkdir emptyZone; cd emptyZone; mkdir CN=users; cimscli set uidnext 99; cimscli select $(pwd)
                if (!Data.Contains(ATTRIBUTE_UID_RESERVED))
                {
                    // Only when Data has no such attribute at all is the default range 0-99
                    // returned; an attribute that is present but null gives an empty array, so no
                    // range is reserved.
                    return new string[] { "0-99" };
                }
                else
                {
                    return reservedUIDRanges;
                }
            }

            set
            {
                StringBuilder reservedUIDString = new StringBuilder();
                // Invalid entries are skipped and valid ones joined with ':'. For { "0-99", "x",
                // "500-600" } the stored string is '0-99:500-600'. A null or empty array stores an
                // empty string rather than clearing the attribute.
                if ((value != null) && (value.Length > 0) && Validation.IsValidNumberRange(value[0]))
                {
                    reservedUIDString.Append(value[0]);
                }

                for (int i = 1; ((value != null) && (i < value.Length)); i++)
                {
                    if (Validation.IsValidNumberRange(value[i]))
                    {
                        reservedUIDString.Append(':');
                        reservedUIDString.Append(value[i]);
                    }
                }

                Data[ATTRIBUTE_UID_RESERVED].Value = reservedUIDString.ToString();
            }
        }

        //LEGACY
        public int NextAvailableUID
        {
            get
            {
                // Narrows the long to int; in an unchecked context values above Int32.MaxValue
                // come out negative.
                return (int)NextUID;
            }
            set
            {
                // Casts through uint, so in an unchecked context -1 becomes 4294967295 before
                // NextUID adjusts it.
                NextUID = (uint)value;
            }
        }

        public bool IsTruncateName
        {
            get
            {
                // An unset value (not a string) counts as true; only a stored string is parsed.
                // The setter stores 'True' or 'False'.
                return !(Data[ATTRIBUTE_TRUNCATE_NAME].Value is string) ||
                    CimsData.ParseBool(Data[ATTRIBUTE_TRUNCATE_NAME].Value as string,
                    ATTRIBUTE_TRUNCATE_NAME);
            }
            set
            {
                Data[ATTRIBUTE_TRUNCATE_NAME].Value = value.ToString();
            }
        }

        /// <summary>
        /// Get/Set next available UID (always adjust to proper value).
        /// </summary>
        public long NextUID
        {
            get
            {
                // Negative stored values are clamped to 0, then GetValueOutOfNumberRange adjusts
                // the value against the ReservedUID ranges.
                long nextUID = CimsData.ParseInt(Data[ATTRIBUTE_UID_NEXT].Value as string,
                    "NextUID");

                nextUID = nextUID < 0 ? 0 : nextUID;
                nextUID = DirectoryServices.GetValueOutOfNumberRange(ReservedUID, nextUID);

                // If the adjusted value no longer fits in 32 bits, the adjustment is redone from
                // 0; if even that overflows, the result is 0.
                if (nextUID > UInt32.MaxValue)
                {
                    nextUID = DirectoryServices.GetValueOutOfNumberRange(ReservedUID, 0);
                    if (nextUID > UInt32.MaxValue)
                    {
                        nextUID = 0;
                    }
                }

                return nextUID;
            }

            set
            {
                long uidValue = value;
                // The setter applies the same adjustment but on overflow stores 0 directly without
                // redoing it from 0; that stored 0 still passes through the reserved-range check
                // in the getter before it is handed out.
                uidValue = DirectoryServices.GetValueOutOfNumberRange(ReservedUID, uidValue);
                if (uidValue > UInt32.MaxValue)
                {
                    uidValue = 0;
                }

                Data[ATTRIBUTE_UID_NEXT].Value = uidValue.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string[] ReservedGID
        {
            get
            {
                // Same parsing as ReservedUID, with the same 0-99 default when the attribute is
                // missing from Data.
                string reservedGIDString = Data[ATTRIBUTE_GID_RESERVED].Value as string;
                string[] reservedGIDRanges = new string[] { };

                if (reservedGIDString != null)
                {
                    ArrayList reservedGIDRangesList = new ArrayList();
                    foreach (string range in reservedGIDString.Split(':'))
                    {
                        if (Validation.IsValidNumberRange(range))
                        {
                            reservedGIDRangesList.Add(range);
                        }
                    }

                    reservedGIDRanges = (string[])reservedGIDRangesList.ToArray(typeof(string));
                }

                // For old Cims
                if (!Data.Contains(ATTRIBUTE_GID_RESERVED))
                {
                    return new string[] { "0-99" };
                }
                else
                {
                    return reservedGIDRanges;
                }
            }

            set
            {
                // Same filtering and ':' join as the ReservedUID setter.
                StringBuilder reservedGIDString = new StringBuilder();
                if ((value != null) && (value.Length > 0) && Validation.IsValidNumberRange(value[0]))
                {
                    reservedGIDString.Append(value[0]);
                }

                for (int i = 1; ((value != null) && (i < value.Length)); i++)
                {
                    if (Validation.IsValidNumberRange(value[i]))
                    {
                        reservedGIDString.Append(':');
                        reservedGIDString.Append(value[i]);
                    }
                }

                Data[ATTRIBUTE_GID_RESERVED].Value = reservedGIDString.ToString();
            }
        }


        public int NextAvailableGID
        {
            get
            {
                // Same narrowing cast as NextAvailableUID.
                return (int)NextGID;
            }
            set
            {
                // Same uint cast as NextAvailableUID, so negative input wraps before NextGID
                // adjusts it.
                NextGID = (uint)value;
            }
        }

        /// <summary>
        /// Get/Set next available GID (always adjust to proper value).
        /// </summary>
        public long NextGID
        {
            get
            {
                // Mirrors NextUID: clamp to 0, adjust against the reserved GID ranges, redo from 0
                // on 32-bit overflow, else 0.
                long nextGID = CimsData.ParseInt(Data[ATTRIBUTE_GID_NEXT].Value as string,
                    "NextGID");

                nextGID = nextGID < 0 ? 0 : nextGID;
                nextGID = DirectoryServices.GetValueOutOfNumberRange(ReservedGID, nextGID);

                if (nextGID > UInt32.MaxValue)
                {
                    nextGID = DirectoryServices.GetValueOutOfNumberRange(ReservedGID, 0);
                    if (nextGID > UInt32.MaxValue)
                    {
                        nextGID = 0;
                    }
                }

                return nextGID;
            }

            set
            {
                long gidValue = value;
                // Same as the NextUID setter: overflow stores 0 without a retry, and the getter
                // re-checks it.
                gidValue = DirectoryServices.GetValueOutOfNumberRange(ReservedGID, gidValue);
                if (gidValue > UInt32.MaxValue)
                {
                    gidValue = 0;
                }

                Data[ATTRIBUTE_GID_NEXT].Value = gidValue.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string GetDisplayName()
        {
            // SFU zones get the SFU suffix appended, except when the name already ends with it, so
            // the suffix is not doubled.
            string name = Name;
            if (IsSFU && !name.EndsWith(SFU))
            {
                name += SFU;
            }

            return name;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            // Binds once with the Cims credentials and REQUIRED_ATTRIBUTES, then reuses the entry
            // for every later call.
            if (m_de == null)
            {
                m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName,
                    m_cims.Password, REQUIRED_ATTRIBUTES);
            }

            return m_de;
        }
        public IComputers GetComputers()
        {
            // A new wrapper is built on every call; hierarchical zones get HierarchicalComputers.
            if (!IsHierarchical)
            {
                return new Computers(this);
            }
            else
            {
                return new HierarchicalComputers(this);
            }
        }
        public IGroupUnixProfiles GetGroupUnixProfiles()
        {
            // Also a new object on each call, bound to the same Cims and zone.
            return new GroupUnixProfiles(m_cims, this);
        }

        public IGroupUnixProfile GetGroupUnixProfile(IGroup group)
        {
            // A null group is rejected before any schema test.
            if (group == null)
            {
                throw new ArgumentNullException(
                    "group",
                    "Group object cannot be null");
            }
            else
            {
                IList groupUnixProfiles = new ArrayList();
                if (this.IsSFU)
                {
                    DirectoryEntry d = @group.GetDirectoryEntry();
                    // SFU zones do no search: the group's own msSFU30NisDomain must equal this
                    // zone's NISDomain exactly (object Equals, so case matters), otherwise the
                    // list stays empty and null is returned.
                    if (d != null && Equals(DirectoryEntryEx.GetProperties(d,
                        "msSFU30NisDomain").Value, this.NISDomain))
                    {
                        // Hierarchical zones wrap the entry as SfuGroupUnixProfile, others as
                        // GroupSfuProfile.
                        if (this.IsHierarchical)
                        {
                            groupUnixProfiles.Add(new SfuGroupUnixProfile(this.m_cims, @group.GetDirectoryEntry()));
                        }
                        else
                        {
                            groupUnixProfiles.Add(new GroupSfuProfile(this.m_cims, @group.GetDirectoryEntry()));
                        }
                    }
                }
                else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
                {
                    // Each schema family has its own DALRIVIK namespace that builds the filter and
                    // runs the query; the 5.0 family also receives Schema, since it serves two
                    // schema values.
                    ISearchFilter searchFilter = DALRIVIK30.GroupUnixProfile.GetSearchFilter(group);
                    groupUnixProfiles = DALRIVIK30.GroupUnixProfile.Get(m_cims, this, searchFilter);
                }
                else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
                {
                    ISearchFilter searchFilter = DALRIVIK20.GroupUnixProfile.GetSearchFilter(group);
                    groupUnixProfiles = DALRIVIK20.GroupUnixProfile.Get(m_cims, this, searchFilter);
                }
                else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    ISearchFilter searchFilter = DALRIVIK50.GroupUnixProfile.GetSearchFilter(group, Schema);
                    groupUnixProfiles = DALRIVIK50.GroupUnixProfile.Get(m_cims, this, searchFilter);
                }
                else
                {
                    // Any schema not matched above is rejected rather than yielding null.
                    throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
                }

                // More than one match is treated as an error, exactly one is returned, and none
                // gives null.
                if (1 < groupUnixProfiles.Count)
                {
                    throw new ApplicationException(
                        string.Format("Duplicated group {0} found in zone {1}", group.ADsPath, this.FullName));
                }
                else if (0 < groupUnixProfiles.Count)
                {
                    return (IGroupUnixProfile)groupUnixProfiles[0];
                }
                else
                {
                    return null;
                }
            }
        }

    }
} //namespace Zalmevik.SolraFen.API
