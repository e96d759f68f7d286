using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK20
{
    /// <summary>
    /// Represent a Unix Profile of a group
    /// </summary>
    [ProgId("Zalmevik.SolraFen.GroupUnixProfile")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GroupUnixProfile : IGroupUnixProfile
    {
        #region Constants

        /// <summary>
        /// The string value of the $CimsGroupVersion2 class defined in the schema.
        /// </summary>
        internal const string CURRENT_VERSION_STRING = "$CimsGroupVersion2";
        /// <summary>
        /// Unix group version
        /// </summary>
        private const int VERSION = 2;
        //
        // Common attribute names
        //
        internal const string ATTRIBUTE_GID = "gid";
        internal const string ATTRIBUTE_UNIX_ENABLED = "unix_enabled";
        //
        // unique to this class
        //
        internal const string ATTRIBUTE_GROUP_REQUIRED = "required";

        #endregion

        #region Private fields

        /// <summary>
        /// The CIMS object that manages this object
        /// </summary>
        private Cims m_cims;

        /// <summary>
        /// The zone in which the group object resides
        /// </summary>
        private IZone m_zone;

        /// <summary>
        /// The associated group
        /// </summary>
        private IGroup m_group;

        /// <summary>
        /// A value indicating whether this Unix group profile is marked for deletion
        /// </summary>
        private bool m_isMarkedDelete;

        /// <summary>
        /// The object that handles CIMS data operations for this class
        /// </summary>
        private CimsDataObject m_dataObject;

        #endregion

        #region Constructors and Initialization

        /// <summary>
        /// Initializes a new instance of the GroupUnixProfile class.
        /// </summary>
        internal GroupUnixProfile(Cims cims, IZone zone, IGroup group, string name)
        {
            // Cast before the null checks. A null zone still gets ArgumentNullException, and a
            // non-null zone of another type gets ArgumentException.
            Zone z = zone as Zone;

            if (cims == null)
            {
                throw new ArgumentNullException("cims", "The managing CIMS object cannot be null");
            }
            if (zone == null)
            {
                throw new ArgumentNullException("zone", "The zone object cannot be null");
            }
            if (group == null)
            {
                throw new ArgumentNullException("group", "The associated group cannot be null");
            }
            if (z == null)
            {
                throw new ArgumentException("Unsupported zone type.", "zone");
            }

            m_cims = cims;
            m_zone = z;
            m_group = group;
            m_isMarkedDelete = false;
            // This object is created under the zone's groups container using the given name.
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, z.GetGroupsContainer(), name);
        }

        /// <summary>
        /// Initializes a new instance of the GroupUnixProfile class.
        /// </summary>
        internal GroupUnixProfile(Cims cims, IZone zone, IGroup group, SearchResult result)
        {
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "The managing CIMS object cannot be null");
            }
            if (result == null)
            {
                throw new ArgumentNullException("result", "The SearchResult cannot be null");
            }

            m_cims = cims;
            // The zone and group may be null here. They are then derived later from the directory
            // entry.
            m_zone = zone;
            m_group = group;
            m_isMarkedDelete = false;
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
        }

        /// <summary>
        /// Initializes a new instance of the GroupUnixProfile class.
        /// </summary>
        internal GroupUnixProfile(Cims cims, IZone zone, string path)
        {
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "The managing CIMS object cannot be null");
            }
            // An empty path is rejected as well as null.
            if (path == null || path.Length <= 0)
            {
                throw new ArgumentException("LDAP path to the UNIX group object cannot be empty");
            }
            m_cims = cims;
            m_zone = zone;
            // The group is left unbound and resolved later from the stored association.
            m_group = null;
            m_isMarkedDelete = false;
            m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, cims, path);
        }

        /// <summary>
        /// Gets the list of unix groups in the zone that match the filter
        /// </summary>
        internal static IList Get(Cims cims, IZone zone, ISearchFilter filter)
        {
            DirectorySearcherEx  su = new DirectorySearcherEx(zone.GetGroupsContainer());
            // Profiles live directly under the groups container, so a one-level search is enough.
            su.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
            su.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
            su.SearchFilter = filter;
            ArrayList list = new ArrayList();
            using (SearchResultCollection src = su.FindAll())
            {
                foreach (SearchResult sr in src)
                {
                    // The group is left null, so each profile resolves its own group on demand.
                    list.Add(new GroupUnixProfile(cims, zone, null, sr));
                }
                // SearchResultCollection.Dispose() will be called by Using
            }
            return list;
        }

        #endregion

        #region GroupUnixProfile-specific search filter

        /// <summary>
        /// Gets the search filter for a Unix group profile.
        /// </summary>
        /// <returns>A search filter.</returns>
        internal static ISearchFilter GetSearchFilter()
        {
            // Every profile of this version is marked by its class string in displayName. All the
            // filters below build on this one.
            return SearchFilter.EqualityMatch("displayName", GroupUnixProfile.CURRENT_VERSION_STRING);
        }

        /// <summary>
        /// Gets the search filter for a Unix group profile.
        /// </summary>
        /// <param name="group">The group for whom this unix group is constructed.</param>
        /// <returns>A search filter.</returns>
        internal static ISearchFilter GetSearchFilter(IGroup group)
        {
            string managedByValue = DirectoryServices.GetDNFromLdapPath(group.ADsPath);
            string keywordValue = String.Format("{0}:{1}", "parentLink", CimsDataObject.GetDirectoryObjectIdentifier(group.GetDirectoryEntry()));

            // need to consider 'managedBy' if connect to down-level DC.
            ISearchFilter filter1 = SearchFilter.EqualityMatch("managedBy", managedByValue);

            ISearchFilter filter2 = SearchFilter.EqualityMatch("keywords", keywordValue);
            ISearchFilter filter3 = SearchFilter.Or(filter1, filter2);

            ISearchFilter filter = SearchFilter.And(GroupUnixProfile.GetSearchFilter(), filter3);
            return filter;
        }

        /// <summary>
        /// Gets the search filter (based on the GID) for a Unix group profile.
        /// </summary>
        /// <param name="gid">The group ID (gid).</param>
        /// <returns>A search filter.</returns>
        internal static ISearchFilter GetSearchFilter(long gid)
        {
            // We don't search on the 'gid' attribute because its a ranged attribute and
            // rather than search on thousands of per range attributes, the keywords attribute
            // is a multi-valued attribute that is NOT ranged.
            string valueToMatch = String.Format("{0}:{1}", ATTRIBUTE_GID, gid.ToString());
            // This relies on the keywords attribute holding a "gid:<n>" entry, for example
            // "gid:1005".
            ISearchFilter filter1 = SearchFilter.EqualityMatch("keywords", valueToMatch);
            ISearchFilter filter = SearchFilter.And(GroupUnixProfile.GetSearchFilter(), filter1);
            return filter;
        }

        /// <summary>
        /// Gets the search filter (based on the short name) for a Unix group profile.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>A search filter.</returns>
        internal static ISearchFilter GetSearchFilter(string name)
        {
            // cn holds the Unix name, so this filter finds a profile by name.
            ISearchFilter filter1 = SearchFilter.EqualityMatch("cn", name);
            ISearchFilter filter = SearchFilter.And(GroupUnixProfile.GetSearchFilter(), filter1);
            return filter;
        }

        #endregion

        #region Public methods

        /// <summary>
        ///  Gets a value indicating whether the contents of this IGroupUnixProfile object have changed.
        ///  Only the values of Z properties are considered for a change.
        /// </summary>
        internal bool IsDirty { get { return m_dataObject.IsDirty; } }

        #endregion

        #region Helpers

        /// <summary>
        /// Gets the CIMS datastructure for current object
        /// </summary>
        private CimsData Data { get { return m_dataObject.Data; } }

        /// <summary>
        /// Reloads the values from the search result
        /// </summary>
        internal void Reload(SearchResult result)
        {
            m_dataObject.LoadData(result);
        }

        #endregion

        #region IGroupUnixProfile user-defined properties

        /// <summary>
        /// Gets or sets the UNIX name.
        /// </summary>
        public string Name
        {
            get { return m_dataObject.Name; }
            set { m_dataObject.Name = value; }
        }

        /// <summary>
        /// Gets or sets the GID.
        /// </summary>
        public int GID
        {
            // The stored value is a long. Casting to int and uint wraps values outside their
            // ranges. For example, setting -1 stores 4294967295.
            get { return (int)this.GroupId; }
            set { this.GroupId = (uint)value; }
        }

        /// <summary>
        /// Gets or sets the group ID.
        /// </summary>
        public long GroupId
        {
            get
            {
                Object o = Data[ATTRIBUTE_GID].Value;
                string s = o as string;
                // A missing or non-numeric gid attribute throws instead of returning a default, so
                // reading GroupId on an unset profile fails.
                if (!Validation.IsValidNumber(s))
                {
                    string msg = string.Format("GID is not defined for group '{0}' in zone '{1}' [Data='{2}']", this.Name, this.Zone, s);
                    Zalmevik.SolraFen.Util.Trace.Warning(msg);
                    throw new System.ApplicationException(msg);
                }
                else
                {
                    return long.Parse(s);
                }
            }

            set
            {
                // The GID is stored as decimal text, for example 1005 becomes "1005", which is the
                // form the getter parses back.
                Data[ATTRIBUTE_GID].Value = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether group membership is required.
        /// </summary>
        public bool IsMembershipRequired
        {
            get
            {
                return CimsData.ParseBool(Data[ATTRIBUTE_GROUP_REQUIRED].Value as string, "MembershipRequired");
            }

            set
            {
                // The flag is stored as the text of bool.ToString ("True" or "False") and read
                // back through CimsData.ParseBool.
                Data[ATTRIBUTE_GROUP_REQUIRED].Value = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the profile state
        /// </summary>
        public GroupProfileState ProfileState
        {
            get
            {
                // This profile type keeps no profile state, so both get and set always throw.
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} group", this.Type));
            }

            set
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Gets or sets the hard coded list of members.
        /// </summary>
        public string[] Members
        {
            get
            {
                // This profile type keeps no fixed member list, so both get and set always throw.
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} group", this.Type));
            }

            set
            {
                throw new InvalidOperationException(String.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        #endregion

        #region IGroupUnixProfile system-defined properties

        /// <summary>
        /// Gets the unix group type.
        /// </summary>
        public GroupUnixProfileType Type
        {
            get { return GroupUnixProfileType.Zalmevik; }
        }

        /// <summary>
        /// Gets a value indicating whether this IGroupUnixProfile object can be read.
        /// </summary>
        public bool IsReadable { get { return m_dataObject.IsReadable; } }

        /// <summary>
        /// Gets a value indicating whether this IGroupUnixProfile object can be written.
        /// </summary>
        public bool IsWritable { get { return m_dataObject.IsWritable; } }

        /// <summary>
        /// Gets the ID associated with the group when it was first created.
        /// </summary>
        public string ID { get { return m_dataObject.ID; } }

        /// <summary>
        /// Gets the key of this group, made of its ID and the domain of its directory object.
        /// </summary>
        /// <value>The key in the form ID@domain, or an empty string.</value>
        public string Key
        {
            get
            {
                string key = String.Empty;

                // The key is built only when both the path and the ID are known, for example
                // "ID@domain". Otherwise it is an empty string.
                if (this.ADsPath != null && this.ID != null)
                {
                    string domain = DirectoryServices.GetDomainNameFromDN(this.ADsPath);
                    key = String.Format("{0}@{1}", this.ID, domain);
                }
                return key;
            }
        }

        /// <summary>
        /// Gets the ADsPath to the directory object that contains this group.
        /// </summary>
        public string ADsPath { get { return m_dataObject.ADsPath; } }

        /// <summary>
        /// Gets the Cims object that created this object.
        /// </summary>
        public Cims Cims { get { return m_cims; } }

        /// <summary>
        /// Gets or sets a value indicating whether this group was created by unix_enabled operation.
        /// </summary>
        public bool UnixEnabled
        {
            get
            {
                return CimsData.ParseBool(Data[ATTRIBUTE_UNIX_ENABLED].Value as string, "UnixEnabled");
            }

            set
            {
                Data[ATTRIBUTE_UNIX_ENABLED].Value = value.ToString();
            }
        }

        /// <summary>
        /// Gets the zone that contains this object.
        /// </summary>
        public IZone Zone
        {
            get
            {
                // When no zone was supplied, the zone is taken as the grandparent of this
                // profile's entry, with the groups container in between, and cached. If there is
                // no entry yet, the result stays null.
                if (null == this.m_zone)
                {
                    DirectoryEntry de = m_dataObject.GetDirectoryEntry();
                    if (null != de)
                    {
                        // Refresh the zone attributes before wrapping them, so the new Zone object
                        // sees its required values.
                        DirectoryEntry zone = de.Parent.Parent;
                        DirectoryEntryEx.RefreshCache(zone, Zalmevik.SolraFen.API.Zone.REQUIRED_ATTRIBUTES);
                        m_zone = new Zone(zone, m_cims);
                    }
                }
                return m_zone;
            }
        }

        /// <summary>
        /// Gets the group associated with this Unix group.
        /// </summary>
        public IGroup Group
        {
            get
            {
                // The group is resolved lazily from the stored association and cached. A profile
                // whose association is missing yields null.
                if (this.m_group == null)
                {
                    this.m_group = m_dataObject.AssociatedObject == null ? null : new Group(m_cims, m_dataObject.AssociatedObject);
                }
                return m_group;
            }
        }

        #endregion

        #region IGroupUnixProfile read-only properties

        /// <summary>
        /// Gets the unix profile version
        /// </summary>
        public int Version
        {
            get { return VERSION; }
        }

        /// <summary>
        /// Gets a value indicating whether this Unix group profile is orphaned.
        /// </summary>
        public bool IsOrphan
        {
            get
            {
                bool isOrphan = false;
                // A profile with a group already assigned is never reported as orphaned, whatever
                // the stored link says.
                if(this.m_group == null)
                {
                    isOrphan = m_dataObject.IsOrphan;
                }
                return isOrphan;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this Unix group object is for a foreign group.
        /// </summary>
        public bool IsForeign
        {
            get { return CimsData.ParseBool(Data["foreign"].Value as string, "Foreign"); }
        }

        /// <summary>
        /// Gets a value indicating whether this Unix group object has been migrated from UNIX network (SFU/SFG)
        /// </summary>
        public bool IsSFU
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the preferred server used when acting on this object.
        /// </summary>
        public string PreferredServer
        {
            get
            {
                string server = null;

                // A profile without a path has no server, so the result is null.
                if (!String.IsNullOrEmpty(this.ADsPath))
                {
                    server = DirectoryServices.GetServer(this.ADsPath);
                }
                return server;
            }
        }

        #endregion

        #region IGroupUnixProfile methods

        /// <summary>
        /// Marks the profile for deletion on next commit
        /// </summary>
        public void Delete()
        {
            // Nothing is removed until Commit runs.
            this.m_isMarkedDelete = true;
        }

        /// <summary>
        /// Refreshes any changes made to the object
        /// </summary>
        public void Refresh()
        {
            // Refreshing also cancels a pending Delete.
            m_isMarkedDelete = false;
            m_dataObject.Refresh();
        }

        /// <summary>
        /// Validates the changes made to the object
        /// </summary>
        public void Validate()
        {
            // A profile marked for deletion is not validated, because its values will not be
            // written.
            if (m_isMarkedDelete)
            {
                return;
            }

            // An unchanged profile skips validation, and with it the directory searches below.
            if (!m_dataObject.IsDirty)
            {
                return;
            }

            //
            // Validate name
            //
            if(!Validation.IsValidUnixUserName(this.Name))
            {
                throw new ApplicationException(string.Format("Illegal UNIX name {0} in zone {1}. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.", this.Name, this.Zone));
            }
            //
            // Validate the Gid.
            //
            if (this.GroupId < 0)
            {
                throw new ApplicationException(string.Format("GID is not defined in zone {0}.", Zone));
            }
            //
            // Ensure that the object is unique within the scope of the zone.
            // We can't rely on searching the group profile because SearchRoot may connect us to a parent 
            // domain which won't contain the unix version of the name.
            //

            Zone z = this.Zone as Zone;
            if (z == null)
            {
                throw new ApplicationException("Unsupported zone type.");
            }

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(z.GetGroupsContainer()))
            {
                searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                searcher.SearchFilter = SearchFilter.And(SearchFilter.EqualityMatch("displayName", GroupUnixProfile.CURRENT_VERSION_STRING),
                                                         SearchFilter.EqualityMatch("cn", this.Name));
                using (SearchResultCollection src = searcher.FindAll())
                {
                    foreach (SearchResult sr in src)
                    {
                        DirectoryEntry other = sr.GetDirectoryEntry();
                        // A match counts as a duplicate unless it is this same directory object,
                        // compared by Guid. An unsaved profile has no entry, so any match with its
                        // name is a conflict.
                        if (this.m_dataObject.GetDirectoryEntry() == null ||
                            this.m_dataObject.GetDirectoryEntry().Guid != other.Guid)
                        {
                            throw new ApplicationException(string.Format("Duplicate group name {0} in zone {1}", this.Name, z.FullName));
                        }
                    }
                    // We don't need to explicity Dispose() the SearchResultCollection because 'Using' will do it for us
                }
            }

            DirectoryEntry de = this.m_dataObject.GetDirectoryEntry();
            IGroup sourceGroup = this.Group;
            //
            // Ensure that the associated group is not already associated with another object 
            // when the Unix group is being created.
            //
            if (de == null && sourceGroup != null)
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(z.GetGroupsContainer()))
                {
                    searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                    // This filter matches profiles linked through either managedBy or a
                    // "parentLink:" keyword, so a link stored either way is caught.
                    searcher.SearchFilter = GetSearchFilter(sourceGroup);

                    if (null != searcher.FindOne())
                    {
                        throw new System.ApplicationException(string.Format(Properties.Resources.DupGroupInZone, DirectoryServices.GetCanonicalNameFromLdapPath(sourceGroup.ADsPath)));
                    }
                }
            }
       }

        /// <summary>
        /// Commits any property changes to the directory server.
        /// Property changes are cumulative (e.g. multiple changes are not committed individually).
        /// </summary>
        public void Commit()
        {
            // The operation type is fixed before anything is written. A profile with no directory
            // entry yet counts as an Add, so a new profile is still logged as Add even after its
            // entry exists.
            DcAuditTrail.OpType opType = m_isMarkedDelete ? DcAuditTrail.OpType.Delete : GetDirectoryEntry() == null ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update;
            try
            {
                if (m_isMarkedDelete)
                {
                    m_dataObject.Delete();
                    new DcAuditTrail.ZoneGroupOperation().Success(opType, this.Zone.FullName, this.Name);
                }
                else if (m_dataObject.IsDirty)
                {
                    // Advance the zone's next GID only when this profile takes exactly the value
                    // the zone would hand out next, so the next new group doesn't get the same
                    // GID. A GID chosen by hand leaves the counter alone.
                    if (this.Zone.IsWritable && this.Zone.NextGID == this.GroupId)
                    {
                        this.Zone.NextGID = this.GroupId + 1;
                        // The zone is committed before the profile itself. If the profile commit
                        // then fails, the zone counter has already moved on and that GID is
                        // skipped, not reused.
                        this.Zone.Commit();
                    }
                    // Set the link to the source group right before the commit so the stored
                    // association reflects the group bound at save time. With no group, the
                    // association is cleared to null.
                    m_dataObject.AssociatedObject = this.Group == null ? null : this.Group.GetDirectoryEntry();
                    m_dataObject.Commit();
                    new DcAuditTrail.ZoneGroupOperation().Success(opType, this.Zone.FullName, this.Name);
                }
            }
            catch (Exception ex)
            {
                // The failure goes into the audit trail before the exception is rethrown, so every
                // failed delete, add or edit is recorded. Rethrowing with a bare throw keeps the
                // original stack.
                new DcAuditTrail.ZoneGroupOperation().Failure(opType, this.Zone.FullName, this.Name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets the directory entry associated with this profile.
        /// </summary>
        /// <returns>Directory entry of the Unix group represented by the current object. Null is returned, if the group has not been created yet.</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            return m_dataObject.GetDirectoryEntry();
        }

        /// <summary>
        /// Gets a value indicating whether the source Active Directory group has been
        /// loaded into this unix group.
        /// </summary>
        /// <returns>True if the source Active Directory group has been loaded.</returns>
        internal bool IsAdGroupLoaded()
        {
            return (null != this.m_group);
        }

        /// <summary>
        /// Assigns the source AD Group to this Unix group.
        /// </summary>
        /// <param name="group">The source AD Propagated Group</param>
        internal void AssignGroup(IGroup group)
        {
            this.m_group = group;
        }

        internal string GetGroupSid()
        {
            // The value stored under parentLink is returned as text, or null when it is not a
            // string.
            return Data["parentLink"].Value as string;
        }

        internal void BindGroup(string[] propertiesToLoad)
        {
            if (this.m_group == null)
            {
                // The association is bound only when no group is set yet. Otherwise the
                // already-set group's entry is rebound with the requested properties.
                m_dataObject.BindAssociatedObject(propertiesToLoad);
                this.m_group = m_dataObject.AssociatedObject == null ? null : new Group(m_cims, m_dataObject.AssociatedObject);
            }
            else
            {
                ((Group)this.m_group).BindDirectoryEntry(propertiesToLoad);
            }
        }
        #endregion
    }
}
