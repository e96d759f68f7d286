/*
 * Exposes a zone to COM scripting clients by holding an internal Zone and forwarding each property
 * and method to it. When a result is another domain object, it is wrapped in the matching Vbs
 * type, and that wrapper shares this wrapper's VbsCims. A null result comes back as null rather
 * than as an empty wrapper. Arguments typed as object are checked with `as` against the expected
 * Vbs wrapper, and anything else, null included, raises ArgumentException. String arrays become
 * object[] on the public side and string[] on the Zone side. The Precreate methods first turn
 * distinguished names into directory entries, using the server and credentials held by VbsCims,
 * and only then call Zone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API.Import;
using Zalmevik.SolraFen.Util.AD;
using System.Xml.XPath;

using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Visible to COM. Because ClassInterfaceType.None is set, no class interface is generated for
    /// this class. It holds no state of its own beyond the VbsCims reference and the wrapped Zone.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsZone
    {
        /// <summary>
        /// Shared context passed on to every child wrapper this class builds. The Precreate methods
        /// also read its Server, UserName and Password to bind directory entries. It is set once in
        /// the constructor and never replaced.
        /// </summary>
        readonly VbsCims m_cims;

        /// <summary>
        /// Internal, so only code in this assembly can build a wrapper. Scripts get VbsZone
        /// instances as return values, for example from DefaultValueZone or Parent.
        /// </summary>
        internal VbsZone(VbsCims cims, IZone zone)
        {
            m_cims = cims;
            // The explicit cast requires the runtime object to be a Zone, not just any IZone;
            // another implementation throws InvalidCastException here. A null zone passes the
            // cast, but then every member that reads Zone fails with NullReferenceException.
            Zone = (Zone)zone;
        }

        /// <summary>
        /// Internal so that setters taking another VbsZone can unwrap it, as DefaultValueZone and
        /// Parent do with value.Zone. It is assigned only in the constructor, because the setter is
        /// private.
        /// </summary>
        internal Zone Zone { get; private set; }
		
		#region IZone Members

        /// <summary>
        /// Read-only; the value comes straight from Zone with no formatting applied here.
        /// </summary>
        public string FullName
        {
            get { return Zone.FullName; }
        }

        /// <summary>
        /// The setter hands the value to Zone as given; this wrapper does no trimming, validation
        /// or null check.
        /// </summary>
        public string Name
        {
            get
            {
                return Zone.Name;
            }

            set
            {
                Zone.Name = value;
            }
        }

        public string Description
        {
            get
            {
                return Zone.Description;
            }

            set
            {
                Zone.Description = value;
            }
        }

        /// <summary>
        /// Read-only flag taken from Zone as is.
        /// </summary>
        public bool IsSFU
        {
            get { return Zone.IsSFU; }
        }

        public bool IsTruncateName
        {
            get
            {
                return Zone.IsTruncateName;
            }

            set
            {
                Zone.IsTruncateName = value;
            }
        }

        /// <summary>
        /// SFUDomain and NISDomain below are plain string pass-throughs; whatever checks exist
        /// belong to Zone.
        /// </summary>
        public string SFUDomain
        {
            get
            {
                return Zone.SFUDomain;
            }

            set
            {
                Zone.SFUDomain = value;
            }
        }

        public string NISDomain
        {
            get
            {
                return Zone.NISDomain;
            }

            set
            {
                Zone.NISDomain = value;
            }
        }

        public string MasterDomainController
        {
            get
            {
                return Zone.MasterDomainController;
            }

            set
            {
                Zone.MasterDomainController = value;
            }
        }

        /// <summary>
        /// Returns Zone's ZoneSchema value directly. Unlike most object results in this class, it
        /// is not wrapped in a Vbs type.
        /// </summary>
        public ZoneSchema Schema
        {
            get { return Zone.Schema; }
        }

        /// <summary>
        /// Read-only here; this wrapper offers no setter for either auto-provisioning flag.
        /// </summary>
        public bool GroupAutoProvisioningEnabled
        {
            get
            {
                return Zone.GroupAutoProvisioningEnabled;
            }
        }

        public bool UserAutoProvisioningEnabled
        {
            get
            {
                return Zone.UserAutoProvisioningEnabled;
            }
        }

        /// <summary>
        /// Hands the script the raw ADSI object from DirectoryEntry.NativeObject instead of the
        /// .NET DirectoryEntry, which COM callers can use directly.
        /// </summary>
        public object GetComputersContainer()
        {
            DirectoryEntry container = Zone.GetComputersContainer();
            // A null container from Zone becomes null for the caller. Reading NativeObject is what
            // binds the entry, so a bad path surfaces here as a COM exception.
            return container == null ? null : container.NativeObject;
        }

        /// <summary>
        /// Same null-or-NativeObject conversion as GetComputersContainer, applied to the groups
        /// container.
        /// </summary>
        public object GetGroupsContainer()
        {
            DirectoryEntry container = Zone.GetGroupsContainer();
            return container == null ? null : container.NativeObject;
        }

        public object GetUsersContainer()
        {
            DirectoryEntry container = Zone.GetUsersContainer();
            return container == null ? null : container.NativeObject;
        }

        /// <summary>
        /// The local users and groups containers follow the same pattern; each call asks Zone again
        /// and caches nothing.
        /// </summary>
        public object GetLocalGroupsContainer()
        {
            DirectoryEntry container = Zone.GetLocalGroupsContainer();
            return container == null ? null : container.NativeObject;
        }

        public object GetLocalUsersContainer()
        {
            DirectoryEntry container = Zone.GetLocalUsersContainer();
            return container == null ? null : container.NativeObject;
        }

        /// <summary>
        /// IsReadable and IsWritable are read-only flags forwarded from Zone.
        /// </summary>
        public bool IsReadable
        {
            get { return Zone.IsReadable; }
        }

        public bool IsWritable
        {
            get { return Zone.IsWritable; }
        }

        #endregion

        #region ICoreObject Members

        /// <summary>
        /// Returns the same VbsCims instance that was passed in at construction, not a copy.
        /// </summary>
        public VbsCims Cims
        {
            get { return m_cims; }
        }

        public string ID
        {
            get { return Zone.ID; }
        }

        public int Version
        {
            get { return Zone.Version; }
        }

        #endregion

        #region IAdsObject Members

        /// <summary>
        /// The IADs interface is passed through unwrapped, so scripts reach the zone's ADSI object
        /// directly.
        /// </summary>
        public IADs AdsiInterface
        {
            get { return Zone.AdsiInterface; }
        }

        public string ADsPath
        {
            get { return Zone.ADsPath; }
        }

        #endregion

        #region IZone Members

        /// <summary>
        /// Plain boolean pass-through in both directions.
        /// </summary>
        public bool MustMaintainADGroupMembership
        {
            get
            {
                return Zone.MustMaintainADGroupMembership;
            }

            set
            {
                Zone.MustMaintainADGroupMembership = value;
            }
        }

        public string AgentlessAttribute
        {
            get
            {
                return Zone.AgentlessAttribute;
            }

            set
            {
                Zone.AgentlessAttribute = value;
            }
        }

        /// <summary>
        /// Accepts and returns VbsZone wrappers while Zone works with IZone and Zone.
        /// </summary>
        public VbsZone DefaultValueZone
        {
            get
            {
                IZone defaultValueZone = Zone.DefaultValueZone;
                // Each read builds a new VbsZone. Two reads therefore give two different wrapper
                // objects around the same underlying zone, and reference comparison in script code
                // returns false. The new wrapper shares this wrapper's m_cims.
                return defaultValueZone == null ? null : new VbsZone(this.m_cims, defaultValueZone);
            }

            set
            {
                // Assigning null clears the default-value zone. Any other value is unwrapped to
                // its internal Zone before it is stored.
                Zone.DefaultValueZone = value == null ? null : value.Zone;
            }
        }

        public string DefaultHomeDirectory
        {
            get
            {
                return Zone.DefaultHomeDirectory;
            }

            set
            {
                Zone.DefaultHomeDirectory = value;
            }
        }

        /// <summary>
        /// Wraps and unwraps group profiles the same way DefaultValueZone does for zones.
        /// </summary>
        public VbsGroupProfile DefaultGroup
        {
            get
            {
                IGroupUnixProfile defaultGroup = Zone.DefaultGroup;
                return defaultGroup == null ? null : new VbsGroupProfile(this.m_cims, defaultGroup);
            }

            set
            {
                // Uses the wrapper's Profile member, so the group profile is set from a
                // VbsGroupProfile and never from a raw group object.
                Zone.DefaultGroup = value == null ? null : value.Profile;
            }
        }

        public string DefaultShell
        {
            get
            {
                return Zone.DefaultShell;
            }

            set
            {
                Zone.DefaultShell = value;
            }
        }

        /// <summary>
        /// Converts between the object[] that scripts handle and the string[] that Zone stores. A
        /// null array on either side maps to null.
        /// </summary>
        public object[] AvailableShells
        {
            get
            {
                // Reads Zone.AvailableShells twice, once for the null test and once for the
                // conversion. Each read goes through the Zone property again.
                if (Zone.AvailableShells == null)
                {
                    return null;
                }

                // Identity conversion: each string is kept and only the element type of the array
                // changes, so a two-shell array comes back as a two-element object array with the
                // same strings.
                return Array.ConvertAll<string, object>(
                    Zone.AvailableShells,
                    input => { return input; });
            }

            set
            {
                // Each element is stored through ToString(). For example, {"/bin/bash", 5} becomes
                // {"/bin/bash", "5"}. A null element inside a non-null array makes ToString throw
                // NullReferenceException.
                Zone.AvailableShells = value == null ? null :
                    Array.ConvertAll<object, string>(
                    value,
                    input => { return input.ToString(); });
            }
        }

        /// <summary>
        /// Same object[] and string[] mapping as AvailableShells. The reserved UIDs stay strings,
        /// so numeric script values are stored as their ToString text.
        /// </summary>
        public object[] ReservedUID
        {
            get
            {
                if (Zone.ReservedUID == null)
                {
                    return null;
                }

                return Array.ConvertAll<string, object>(
                    Zone.ReservedUID,
                    input => { return input; });
            }

            set
            {
                // A number passed from script, such as 1000, is stored as the string "1000". The
                // setter does no parsing or range check.
                Zone.ReservedUID = value == null ? null :
                    Array.ConvertAll<object, string>(
                    value,
                    input => { return input.ToString(); });
            }
        }

        /// <summary>
        /// Integer pass-through. The wrapper does not check it against ReservedUID or
        /// IsNextUidDefined.
        /// </summary>
        public int NextAvailableUID
        {
            get
            {
                return Zone.NextAvailableUID;
            }

            set
            {
                Zone.NextAvailableUID = value;
            }
        }

        /// <summary>
        /// Same conversion pattern as ReservedUID, applied to GIDs.
        /// </summary>
        public object[] ReservedGID
        {
            get
            {
                if (Zone.ReservedGID == null)
                {
                    return null;
                }

                return Array.ConvertAll<string, object>(
                    Zone.ReservedGID,
                    input => { return input; });
            }

            set
            {
                Zone.ReservedGID = value == null ? null :
                    Array.ConvertAll<object, string>(
                    value,
                    input => { return input.ToString(); });
            }
        }

        /// <summary>
        /// Integer pass-through with no relation to ReservedGID enforced here.
        /// </summary>
        public int NextAvailableGID
        {
            get
            {
                return Zone.NextAvailableGID;
            }

            set
            {
                Zone.NextAvailableGID = value;
            }
        }

        public string GetDisplayName()
        {
            return Zone.GetDisplayName();
        }

        /// <summary>
        /// Returns the computers collection wrapped as VbsComputers, or null when Zone returns
        /// null.
        /// </summary>
        public VbsComputers GetComputers()
        {
            IComputers computers = Zone.GetComputers();
            return computers == null ? null : new VbsComputers(m_cims, computers);
        }

        /// <summary>
        /// The DN string goes to Zone unchanged; a lookup that finds nothing shows up to the caller
        /// as null.
        /// </summary>
        public VbsComputer GetComputerByDN(string dn)
        {
            IComputer computer = Zone.GetComputerByDN(dn);
            return computer == null ? null : new VbsComputer(m_cims, computer);
        }

        public VbsGroupProfiles GetGroupUnixProfiles()
        {
            IGroupUnixProfiles groupProfiles = Zone.GetGroupUnixProfiles();
            return groupProfiles == null ? null : new VbsGroupProfiles(m_cims, groupProfiles);
        }
        /// <summary>
        /// Takes object so COM callers can pass a VbsGroup. A null argument also fails the `as`
        /// test and raises ArgumentException instead of reaching Zone.
        /// </summary>
        public VbsGroupProfile GetGroupUnixProfile(object group)
        {
            var vbsGroup = group as VbsGroup;
            if (vbsGroup == null)
            {
                throw new ArgumentException("Group object is expected.", "group");
            }

            // Unwraps to the internal Group before the lookup, and returns null when the group has
            // no profile in this zone.
            IGroupUnixProfile profile = Zone.GetGroupUnixProfile(vbsGroup.Group);
            return profile == null ? null : new VbsGroupProfile(this.m_cims, profile);
        }

        /// <summary>
        /// Same VbsGroup check as GetGroupUnixProfile. The answer is a plain bool taken from Zone.
        /// </summary>
        public bool GroupUnixProfileExists(object group)
        {
            var vbsGroup = group as VbsGroup;
            if (vbsGroup == null)
            {
                throw new ArgumentException("Group object is expected.", "group");
            }

            return Zone.GroupUnixProfileExists(vbsGroup.Group);
        }

        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        public VbsGroupProfile GetGroupUnixProfileByGid(int gid)
        {
            IGroupUnixProfile profile = Zone.GetGroupUnixProfileByGid(gid);
            return profile == null ? null : new VbsGroupProfile(this.m_cims, profile);
        }

        /// <summary>
        /// Name and DN lookups are pass-throughs that wrap a non-null result.
        /// </summary>
        public VbsGroupProfile GetGroupUnixProfileByName(string name)
        {
            IGroupUnixProfile profile = Zone.GetGroupUnixProfileByName(name);
            return profile == null ? null : new VbsGroupProfile(this.m_cims, profile);
        }

        public VbsGroupProfile GetGroupUnixProfileByDN(string dn)
        {
            IGroupUnixProfile profile = Zone.GetGroupUnixProfileByDN(dn);
            return profile == null ? null : new VbsGroupProfile(this.m_cims, profile);
        }

        /// <summary>
        /// Wraps the user profile collection and shares m_cims with it.
        /// </summary>
        public VbsUserProfiles GetUserUnixProfiles()
        {
            IUserUnixProfiles userProfiles = Zone.GetUserUnixProfiles();
            return userProfiles == null ? null : new VbsUserProfiles(m_cims, userProfiles);
        }

        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public VbsUserProfile GetUserUnixProfile(object user)
        {
            var vbsUser = user as VbsUser;
            if (vbsUser == null)
            {
                throw new ArgumentException("User object is expected.", "user");
            }

            IUserUnixProfile profile = Zone.GetUserUnixProfile(vbsUser.User);
            return profile == null ? null : new VbsUserProfile(this.m_cims, profile);
        }

        /// <summary>
        /// Bool existence check after the same VbsUser type guard.
        /// </summary>
        public bool UserUnixProfileExists(object user)
        {
            var vbsUser = user as VbsUser;
            if (vbsUser == null)
            {
                throw new ArgumentException("User object is expected.", "user");
            }

            return Zone.UserUnixProfileExists(vbsUser.User);
        }

        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        public VbsUserProfile GetUserUnixProfileByUid(int uid)
        {
            IUserUnixProfile profile = Zone.GetUserUnixProfileByUid(uid);
            return profile == null ? null : new VbsUserProfile(this.m_cims, profile);
        }

        public VbsUserProfile GetUserUnixProfileByName(string name)
        {
            IUserUnixProfile profile = Zone.GetUserUnixProfileByName(name);
            return profile == null ? null : new VbsUserProfile(this.m_cims, profile);
        }

        public VbsUserProfile GetUserUnixProfileByDN(string dn)
        {
            IUserUnixProfile profile = Zone.GetUserUnixProfileByDN(dn);
            return profile == null ? null : new VbsUserProfile(this.m_cims, profile);
        }

        /// <summary>
        /// The local-profile methods in this block take plain names or numbers instead of wrapper
        /// objects, so they need no type guard.
        /// </summary>
        public VbsGroupProfiles GetLocalGroupUnixProfiles()
        {
            IGroupUnixProfiles groupProfiles = Zone.GetLocalGroupUnixProfiles();
            return groupProfiles == null ? null : new VbsGroupProfiles(m_cims, groupProfiles);
        }

        public VbsGroupProfile GetLocalGroupUnixProfile(string groupName)
        {
            IGroupUnixProfile profile = Zone.GetLocalGroupUnixProfile(groupName);
            return profile == null ? null : new VbsGroupProfile(this.m_cims, profile);
        }

        /// <summary>
        /// Returns Zone's answer directly. A null or empty name reaches Zone unchanged.
        /// </summary>
        public bool LocalGroupUnixProfileExists(string groupName)
        {
            return Zone.LocalGroupUnixProfileExists(groupName);
        }

        public VbsGroupProfile GetLocalGroupUnixProfileByGid(int gid)
        {
            IGroupUnixProfile profile = Zone.GetLocalGroupUnixProfileByGid(gid);
            return profile == null ? null : new VbsGroupProfile(this.m_cims, profile);
        }

        public VbsGroupProfile GetLocalGroupUnixProfileByDN(string dn)
        {
            IGroupUnixProfile profile = Zone.GetLocalGroupUnixProfileByDN(dn);
            return profile == null ? null : new VbsGroupProfile(this.m_cims, profile);
        }

        /// <summary>
        /// Wraps local user profiles in the same collection type that is used for directory-backed
        /// profiles.
        /// </summary>
        public VbsUserProfiles GetLocalUserUnixProfiles()
        {
            IUserUnixProfiles userProfiles = Zone.GetLocalUserUnixProfiles();
            return userProfiles == null ? null : new VbsUserProfiles(m_cims, userProfiles);
        }

        public VbsUserProfile GetLocalUserUnixProfile(string userName)
        {
            IUserUnixProfile profile = Zone.GetLocalUserUnixProfile(userName);
            return profile == null ? null : new VbsUserProfile(this.m_cims, profile);
        }

        public bool LocalUserUnixProfileExists(string userName)
        {
            return Zone.LocalUserUnixProfileExists(userName);
        }

        public VbsUserProfile GetLocalUserUnixProfileByUid(int uid)
        {
            IUserUnixProfile profile = Zone.GetLocalUserUnixProfileByUid(uid);
            return profile == null ? null : new VbsUserProfile(this.m_cims, profile);
        }

        public VbsUserProfile GetLocalUserUnixProfileByDN(string dn)
        {
            IUserUnixProfile profile = Zone.GetLocalUserUnixProfileByDN(dn);
            return profile == null ? null : new VbsUserProfile(this.m_cims, profile);
        }

        /// <summary>
        /// Import-pending collections and items take their constructor arguments in the opposite
        /// order, with the Zone object first and VbsCims second, unlike the other wrappers here.
        /// </summary>
        public VbsUserInfos GetImportPendingUsers()
        {
            IUserInfos userInfos = Zone.GetImportPendingUsers();
            return userInfos == null ? null : new VbsUserInfos(userInfos, m_cims);
        }

        /// <summary>
        /// Returns Zone's string ID for a pending user, looked up by Unix name, without wrapping
        /// it.
        /// </summary>
        public string GetPendingUserID(string unixName)
        {
            return Zone.GetPendingUserID(unixName);
        }

        /// <summary>
        /// Looks up a pending user by the string ID, which can come from GetPendingUserID, and
        /// wraps the result.
        /// </summary>
        public VbsUserInfo GetImportPendingUser(string id)
        {
            IUserInfo userInfo = Zone.GetImportPendingUser(id);
            return userInfo == null ? null : new VbsUserInfo(userInfo, m_cims);
        }

        /// <summary>
        /// The source text and timestamp go to Zone as given; a null result from Zone is returned
        /// as null.
        /// </summary>
        public VbsUserInfo CreateImportPendingUser(string source, DateTime timestamp)
        {
            IUserInfo userInfo = Zone.CreateImportPendingUser(source, timestamp);
            return userInfo == null ? null : new VbsUserInfo(userInfo, m_cims);
        }

        /// <summary>
        /// Group counterpart of the pending-user methods, with the same reversed argument order for
        /// the info wrappers.
        /// </summary>
        public VbsGroupInfos GetImportPendingGroups()
        {
            IGroupInfos groupInfos = Zone.GetImportPendingGroups();
            return groupInfos == null ? null : new VbsGroupInfos(groupInfos, m_cims);
        }

        public string GetPendingGroupID(string unixName)
        {
            return Zone.GetPendingGroupID(unixName);
        }

        public VbsGroupInfo GetImportPendingGroup(string id)
        {
            IGroupInfo groupInfo = Zone.GetImportPendingGroup(id);
            return groupInfo == null ? null : new VbsGroupInfo(groupInfo, m_cims);
        }

        public VbsGroupInfo CreateImportPendingGroup(string source, DateTime timestamp)
        {
            IGroupInfo groupInfo = Zone.CreateImportPendingGroup(source, timestamp);
            return groupInfo == null ? null : new VbsGroupInfo(groupInfo, m_cims);
        }

        #endregion

        #region IZone Members

        /// <summary>
        /// Commit, Delete and Refresh forward straight to Zone, and exceptions from Zone reach the
        /// COM caller unchanged.
        /// </summary>
        public void Commit()
        {
            Zone.Commit();
        }

        public void Delete()
        {
            Zone.Delete();
        }

        public void Refresh()
        {
            Zone.Refresh();
        }

        [Obsolete("This is designed for COM usage only. DO NOT use it in .NET")]
        public VbsUserProfile AddMitUser(string fullMitUserName, int uid, string name, string shell, string homeDir, int primaryGroup)
        {
            IUserUnixProfile profile = Zone.AddMitUser(fullMitUserName, uid, name, shell, homeDir, primaryGroup);
            return profile == null ? null : new VbsUserProfile(this.m_cims, profile);
        }

        /// <summary>
        /// VbsLicenses is built without VbsCims, unlike the other wrappers in this class.
        /// </summary>
        public VbsLicenses Licenses
        {
            get
            {
                ILicenses licenses = Zone.Licenses;
                return licenses == null ? null : new VbsLicenses(licenses);
            }

            set
            {
                // Null clears the licenses; otherwise the wrapper's inner Licenses object is
                // stored.
                Zone.Licenses = value == null ? null : value.Licenses;
            }
        }

        /// <summary>
        /// IsHierarchical also gates PrecreateComputerZone below.
        /// </summary>
        public bool IsHierarchical
        {
            get { return Zone.IsHierarchical; }
        }

        public bool IsChild
        {
            get { return Zone.IsChild; }
        }

        /// <summary>
        /// Read-only flag forwarded from Zone.
        /// </summary>
        public bool IsOrphanChildZone
        {
            get
            {
                return Zone.IsOrphanChildZone;
            }
        }

        /// <summary>
        /// Typed as object so COM callers can assign any value; the setter checks the type at run
        /// time.
        /// </summary>
        public object Parent
        {
            get
            {
                IHierarchicalZone zone = Zone.Parent;
                // The parent wrapper gets a new VbsCims built from the parent zone's own Cims, not
                // this wrapper's m_cims. Its Precreate calls therefore use whatever server and
                // credentials that object carries.
                return zone == null ? null : new VbsZone(new VbsCims(zone.Cims), zone);
            }

            set
            {
                // Assigning null clears the parent, and the setter returns before any type check.
                if (value == null)
                {
                    Zone.Parent = null;
                    return;
                }

                // Only a VbsZone is accepted, and it is unwrapped to its internal Zone.
                var hierarchicalZone = value as VbsZone;
                if (hierarchicalZone != null)
                {
                    Zone.Parent = hierarchicalZone.Zone;
                    return;
                }

                // Anything else, for example a role wrapper, ends up here. The parameter name is
                // "Parent" because a property setter has no named argument.
                throw new ArgumentException("Zone object is expected.", "Parent");
            }
        }

        /// <summary>
        /// Returns Zone's enumerable directly. Its items are not wrapped in VbsZone, so scripts get
        /// whatever objects Zone yields.
        /// </summary>
        public IEnumerable GetChildZones()
        {
            return Zone.GetChildZones();
        }

        /// <summary>
        /// The IsNext*Defined and Use* flags that follow are boolean pass-throughs. This wrapper
        /// does not enforce any dependency between them.
        /// </summary>
        public bool IsNextUidDefined
        {
            get
            {
                return Zone.IsNextUidDefined;
            }
            set
            {
                Zone.IsNextUidDefined = value;
            }
        }

        public bool IsNextGidDefined
        {
            get
            {
                return Zone.IsNextGidDefined;
            }
            set
            {
                Zone.IsNextGidDefined = value;
            }
        }

        public bool UseNextUid
        {
            get
            {
                return Zone.UseNextUid;
            }

            set
            {
                Zone.UseNextUid = value;
            }
        }

        public bool UseNextGid
        {
            get
            {
                return Zone.UseNextGid;
            }

            set
            {
                Zone.UseNextGid = value;
            }
        }

        public bool UseAutoUid
        {
            get
            {
                return Zone.UseAutoUid;
            }

            set
            {
                Zone.UseAutoUid = value;
            }
        }

        /// <summary>
        /// The auto and Apple UID and GID flags are separate values; setting one here does not
        /// clear another.
        /// </summary>
        public bool UseAppleUid
        {
            get
            {
                return Zone.UseAppleUid;
            }

            set
            {
                Zone.UseAppleUid = value;
            }
        }

        public bool UseAutoGid
        {
            get
            {
                return Zone.UseAutoGid;
            }

            set
            {
                Zone.UseAutoGid = value;
            }
        }

        public bool UseAppleGid
        {
            get
            {
                return Zone.UseAppleGid;
            }

            set
            {
                Zone.UseAppleGid = value;
            }
        }

        public bool UseAutoPrivateGroup
        {
            get
            {
                return Zone.UseAutoPrivateGroup;
            }

            set
            {
                Zone.UseAutoPrivateGroup = value;
            }
        }

        /// <summary>
        /// IsUseAutoPrivateGroupDefined and the IsUserDefault*Defined flags below each forward one
        /// bool with no cross-check against the values they describe.
        /// </summary>
        public bool IsUseAutoPrivateGroupDefined
        {
            get
            {
                return Zone.IsUseAutoPrivateGroupDefined;
            }
            set
            {
                Zone.IsUseAutoPrivateGroupDefined = value;
            }
        }

        public bool IsGroupDefaultNameDefined
        {
            get
            {
                return Zone.IsGroupDefaultNameDefined;
            }
            set
            {
                Zone.IsGroupDefaultNameDefined = value;
            }
        }

        public bool IsUserDefaultNameDefined
        {
            get
            {
                return Zone.IsUserDefaultNameDefined;
            }
            set
            {
                Zone.IsUserDefaultNameDefined = value;
            }
        }

        public bool IsUserDefaultShellDefined
        {
            get
            {
                return Zone.IsUserDefaultShellDefined;
            }
            set
            {
                Zone.IsUserDefaultShellDefined = value;
            }
        }

        public bool IsUserDefaultHomeDirectoryDefined
        {
            get
            {
                return Zone.IsUserDefaultHomeDirectoryDefined;
            }
            set
            {
                Zone.IsUserDefaultHomeDirectoryDefined = value;
            }
        }

        public bool IsUserDefaultPrimaryGroupDefined
        {
            get
            {
                return Zone.IsUserDefaultPrimaryGroupDefined;
            }
            set
            {
                Zone.IsUserDefaultPrimaryGroupDefined = value;
            }
        }

        public bool IsUserDefaultGecosDefined
        {
            get
            {
                return Zone.IsUserDefaultGecosDefined;
            }
            set
            {
                Zone.IsUserDefaultGecosDefined = value;
            }
        }

        public bool IsUserDefaultRoleDefined
        {
            get
            {
                return Zone.IsUserDefaultRoleDefined;
            }
            set
            {
                Zone.IsUserDefaultRoleDefined = value;
            }
        }

        /// <summary>
        /// GroupDefaultName and UserDefaultName are string pass-throughs.
        /// </summary>
        public string GroupDefaultName
        {
            get
            {
                return Zone.GroupDefaultName;
            }
            set
            {
                Zone.GroupDefaultName = value;
            }
        }

        public string UserDefaultName
        {
            get
            {
                return Zone.UserDefaultName;
            }
            set
            {
                Zone.UserDefaultName = value;
            }
        }

        /// <summary>
        /// Integer GID pass-through, not checked against ReservedGID.
        /// </summary>
        public int UserDefaultGid
        {
            get
            {
                return Zone.UserDefaultGid;
            }
            set
            {
                Zone.UserDefaultGid = value;
            }
        }

        public string UserDefaultGecos
        {
            get
            {
                return Zone.UserDefaultGecos;
            }
            set
            {
                Zone.UserDefaultGecos = value;
            }
        }

        /// <summary>
        /// Typed as object so COM callers can assign any value; the setter accepts null or a
        /// VbsRole.
        /// </summary>
        public object UserDefaultRole
        {
            get
            {
                IRole defaultRole = Zone.UserDefaultRole;
                // Returns a new VbsRole on each read, sharing m_cims.
                return defaultRole == null ? null : new VbsRole(m_cims, defaultRole);
            }

            set
            {
                // Null clears the default role, and the setter returns before the type check.
                if (value == null)
                {
                    Zone.UserDefaultRole = null;
                    return;
                }

                // Any value that is not a VbsRole raises ArgumentException, naming the property as
                // the parameter.
                var vbsRole = value as VbsRole;
                if (vbsRole == null)
                {
                    throw new ArgumentException("Role object is expected.", "UserDefaultRole");
                }

                Zone.UserDefaultRole = vbsRole.Role;
            }
        }

        /// <summary>
        /// Takes the ADSI user interface as it is. The result is typed as IHierarchicalUser but is
        /// wrapped in the ordinary VbsUserProfile.
        /// </summary>
        public VbsUserProfile GetPrimaryUser(IADsUser user)
        {
            IHierarchicalUser hierarchicalUser = Zone.GetPrimaryUser(user);
            return hierarchicalUser == null ? null : new VbsUserProfile(this.m_cims, hierarchicalUser);
        }

        /// <summary>
        /// Passes the DN string, so C# overload resolution picks Zone's string overload of
        /// GetPrimaryUser instead of the IADsUser one.
        /// </summary>
        public VbsUserProfile GetPrimaryUserByUserDn(string user)
        {
            IHierarchicalUser hierarchicalUser = Zone.GetPrimaryUser(user);
            return hierarchicalUser == null ? null : new VbsUserProfile(this.m_cims, hierarchicalUser);
        }

        /// <summary>
        /// Secondary users come back as a profile collection; a null from Zone gives null.
        /// </summary>
        public VbsUserProfiles GetSecondaryUsers(IADsUser user)
        {
            IUserUnixProfiles userProfiles = Zone.GetSecondaryUsers(user);
            return userProfiles == null ? null : new VbsUserProfiles(m_cims, userProfiles);
        }

        /// <summary>
        /// DN-string variant that calls the string overload of GetSecondaryUsers.
        /// </summary>
        public VbsUserProfiles GetSecondaryUsersByUserDn(string user)
        {
            IUserUnixProfiles userProfiles = Zone.GetSecondaryUsers(user);
            return userProfiles == null ? null : new VbsUserProfiles(m_cims, userProfiles);
        }

        /// <summary>
        /// Same IADsUser and DN pair for the full profile list.
        /// </summary>
        public VbsUserProfiles GetUserProfiles(IADsUser user)
        {
            IUserUnixProfiles userProfiles = Zone.GetUserProfiles(user);
            return userProfiles == null ? null : new VbsUserProfiles(m_cims, userProfiles);
        }

        public VbsUserProfiles GetUserProfilesByUserDn(string user)
        {
            IUserUnixProfiles userProfiles = Zone.GetUserProfiles(user);
            return userProfiles == null ? null : new VbsUserProfiles(m_cims, userProfiles);
        }

        /// <summary>
        /// Creates through Zone and wraps the result; a null from Zone is passed on as null.
        /// </summary>
        public VbsComputerRole AddComputerRole(string name)
        {
            IComputerRole role = Zone.AddComputerRole(name);
            return role == null ? null : new VbsComputerRole(m_cims, role);
        }

        public VbsComputerRole GetComputerRole(string name)
        {
            IComputerRole role = Zone.GetComputerRole(name);
            return role == null ? null : new VbsComputerRole(m_cims, role);
        }

        public VbsComputerRoles GetComputerRoles()
        {
            IComputerRoles roles = Zone.GetComputerRoles();
            return roles == null ? null : new VbsComputerRoles(m_cims, roles);
        }

        /// <summary>
        /// Takes IADsUser directly with no wrapper check, because ADSI objects come from script as
        /// COM interfaces.
        /// </summary>
        public VbsUserProfile AddUserPartialProfile(IADsUser user)
        {
            IHierarchicalUser hierarchicalUser = Zone.AddUserPartialProfile(user);
            return hierarchicalUser == null ? null : new VbsUserProfile(this.m_cims, hierarchicalUser);
        }

        /// <summary>
        /// DN-string variant that reaches Zone's string overload.
        /// </summary>
        public VbsUserProfile AddUserPartialProfileByUserDn(string user)
        {
            IHierarchicalUser hierarchicalUser = Zone.AddUserPartialProfile(user);
            return hierarchicalUser == null ? null : new VbsUserProfile(this.m_cims, hierarchicalUser);
        }

        /// <summary>
        /// Local variant keyed by user name; the extra parentheses around the argument change
        /// nothing.
        /// </summary>
        public VbsUserProfile AddLocalUserPartialProfile(string userName)
        {
            IHierarchicalUser hierarchicalUser = Zone.AddLocalUserPartialProfile((userName));
            return hierarchicalUser == null ? null : new VbsUserProfile(this.m_cims, hierarchicalUser);
        }

        /// <summary>
        /// The parameterless overload returns the zone-wide user role assignments. The overload
        /// below narrows them to a single user.
        /// </summary>
        public VbsRoleAssignments GetUserRoleAssignments()
        {
            IRoleAssignments roleAssigns = Zone.GetUserRoleAssignments();
            return roleAssigns == null ? null : new VbsRoleAssignments(m_cims, roleAssigns);
        }

        /// <summary>
        /// A missing or non-VbsUser argument raises ArgumentException before Zone is called.
        /// </summary>
        public VbsRoleAssignments GetUserRoleAssignments(object user)
        {
            var vbsUser = user as VbsUser;
            if (vbsUser == null)
            {
                throw new ArgumentException("User objcet is expected.", "user");
            }

            IRoleAssignments roleAssigns = Zone.GetUserRoleAssignments(vbsUser.User);
            return roleAssigns == null ? null : new VbsRoleAssignments(m_cims, roleAssigns);
        }

        /// <summary>
        /// DN-string variant, with no type guard because the argument is already a string.
        /// </summary>
        public VbsRoleAssignments GetUserRoleAssignmentsByUserDn(string user)
        {
            IRoleAssignments roleAssigns = Zone.GetUserRoleAssignments(user);
            return roleAssigns == null ? null : new VbsRoleAssignments(m_cims, roleAssigns);
        }

        /// <summary>
        /// Group partial profiles mirror the user ones: IADsGroup, DN string and local-name forms.
        /// </summary>
        public VbsGroupProfile AddGroupPartialProfile(IADsGroup group)
        {
            IHierarchicalGroup hierarchicalGroup = Zone.AddGroupPartialProfile(group);
            return hierarchicalGroup == null ? null : new VbsGroupProfile(this.m_cims, hierarchicalGroup);
        }

        public VbsGroupProfile AddGroupPartialProfileByGroupDn(string group)
        {
            IHierarchicalGroup hierarchicalGroup = Zone.AddGroupPartialProfile(group);
            return hierarchicalGroup == null ? null : new VbsGroupProfile(this.m_cims, hierarchicalGroup);
        }

        public VbsGroupProfile AddLocalGroupPartialProfile(string groupName)
        {
            IHierarchicalGroup hierarchicalGroup = Zone.AddLocalGroupPartialProfile(groupName);
            return hierarchicalGroup == null ? null : new VbsGroupProfile(this.m_cims, hierarchicalGroup);
        }

        /// <summary>
        /// Wraps the access-group assignment in VbsHzRoleAssignment, not in the VbsRoleAssignment
        /// used elsewhere.
        /// </summary>
        public VbsHzRoleAssignment AddAccessGroup(IADsGroup group)
        {
            IHzRoleAssignment roleAssigns = Zone.AddAccessGroup(group);
            return roleAssigns == null ? null : new VbsHzRoleAssignment(m_cims, roleAssigns);
        }

        public VbsHzRoleAssignment AddAccessGroupByGroupDn(string group)
        {
            IHzRoleAssignment roleAssigns = Zone.AddAccessGroup(group);
            return roleAssigns == null ? null : new VbsHzRoleAssignment(m_cims, roleAssigns);
        }

        /// <summary>
        /// The role must be a VbsRole. The IADsGroup goes to Zone as it is, together with the
        /// unwrapped Role.
        /// </summary>
        public VbsHzRoleAssignment GetAccessGroup(object role, IADsGroup group)
        {
            var vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }

            IHzRoleAssignment roleAssigns = Zone.GetAccessGroup(vbsRole.Role, group);
            return roleAssigns == null ? null : new VbsHzRoleAssignment(m_cims, roleAssigns);
        }

        /// <summary>
        /// Same role check; the group is given by DN string.
        /// </summary>
        public VbsHzRoleAssignment GetAccessGroupByGroupDn(object role, string group)
        {
            var vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }

            IHzRoleAssignment roleAssigns = Zone.GetAccessGroup(vbsRole.Role, group);
            return roleAssigns == null ? null : new VbsHzRoleAssignment(m_cims, roleAssigns);
        }

        /// <summary>
        /// All access groups come back wrapped as VbsRoleAssignments.
        /// </summary>
        public VbsRoleAssignments GetAccessGroups()
        {
            IRoleAssignments roleAssigns = Zone.GetAccessGroups();
            return roleAssigns == null ? null : new VbsRoleAssignments(m_cims, roleAssigns);
        }

        /// <summary>
        /// Wraps Zone's effective user profiles, with no merging or filtering in this wrapper.
        /// </summary>
        public VbsUserProfiles GetEffectiveUserUnixProfiles()
        {
            IUserUnixProfiles userProfiles = Zone.GetEffectiveUserUnixProfiles();
            return userProfiles == null ? null : new VbsUserProfiles(m_cims, userProfiles);
        }

        #endregion

        #region IZone Members

        /// <summary>
        /// Creates a role through Zone; a null from Zone is returned as null.
        /// </summary>
        public VbsRole CreateRole(string name)
        {
            IRole role = Zone.CreateRole(name);
            return role == null ? null : new VbsRole(this.m_cims, role);
        }

        public VbsRoles GetRoles()
        {
            IRoles roles = Zone.GetRoles();
            return roles == null ? null : new VbsRoles(this.m_cims, roles);
        }

        /// <summary>
        /// Looks roles up by name. GetRoleById below takes the GUID form instead.
        /// </summary>
        public VbsRole GetRole(string name)
        {
            IRole role = Zone.GetRole(name);
            return role == null ? null : new VbsRole(this.m_cims, role);
        }

        /// <summary>
        /// Accepts the role ID as text, because Guid has no natural script type, and parses it
        /// before the lookup.
        /// </summary>
        public VbsRole GetRoleById(string id)
        {
            // new Guid(id) throws ArgumentNullException for null and FormatException for text that
            // is not a GUID. Both happen before Zone is called.
            var guid = new Guid(id);
            IRole role = Zone.GetRole(guid);
            return role == null ? null : new VbsRole(this.m_cims, role);
        }

        /// <summary>
        /// The PAM, SSH, command, Windows and network sections below all follow one pattern:
        /// create, list and get by name through Zone, then wrap any non-null result with m_cims.
        /// </summary>
        public VbsPam CreatePamAccess()
        {
            IPam acc = Zone.CreatePamAccess();
            return acc == null ? null : new VbsPam(m_cims, acc);
        }

        public VbsPams GetPamAccesses()
        {
            IPams accesses = Zone.GetPamAccesses();
            return accesses == null ? null : new VbsPams(m_cims, accesses);
        }

        public VbsPam GetPamAccess(string name)
        {
            IPam acc = Zone.GetPamAccess(name);
            return acc == null ? null : new VbsPam(m_cims, acc);
        }

        public VbsSsh CreateSshRight()
        {
            ISsh acc = Zone.CreateSshRight();
            return acc == null ? null : new VbsSsh(m_cims, acc);
        }

        public VbsSshs GetSshRights()
        {
            ISshs sshs = Zone.GetSshRights();
            return sshs == null ? null : new VbsSshs(m_cims, sshs);
        }

        public VbsSsh GetSshRight(string name)
        {
            ISsh acc = Zone.GetSshRight(name);
            return acc == null ? null : new VbsSsh(m_cims, acc);
        }

        /// <summary>
        /// GeneratePredefinedRights and GeneratePredefinedRoles forward to Zone and return nothing
        /// to the caller.
        /// </summary>
        public void GeneratePredefinedRights()
        {
            Zone.GeneratePredefinedRights();
        }

        public void GeneratePredefinedRoles()
        {
            Zone.GeneratePredefinedRoles();
        }

        public VbsCommand CreateCommand()
        {
            ICommand acc = Zone.CreateCommand();
            return acc == null ? null : new VbsCommand(m_cims, acc);
        }

        public VbsCommands GetCommands()
        {
            ICommands commands = Zone.GetCommands();
            return commands == null ? null : new VbsCommands(m_cims, commands);
        }

        public VbsCommand GetCommand(string name)
        {
            ICommand acc = Zone.GetCommand(name);
            return acc == null ? null : new VbsCommand(m_cims, acc);
        }

        /// <summary>
        /// Parses the text ID the same way as GetRoleById, with the same exceptions for null or
        /// malformed input.
        /// </summary>
        public VbsCommand GetCommandById(string id)
        {
            var guid = new Guid(id);
            ICommand acc = Zone.GetCommand(guid);
            return acc == null ? null : new VbsCommand(m_cims, acc);
        }

        public VbsRoleAssignments GetRoleAssignments()
        {
            IRoleAssignments roleAssigns = Zone.GetRoleAssignments();
            return roleAssigns == null ? null : new VbsRoleAssignments(m_cims, roleAssigns);
        }

        /// <summary>
        /// The GUID is parsed here, and the assignment is looked up by that value.
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentById(string id)
        {
            var guid = new Guid(id);
            IRoleAssignment a = Zone.GetRoleAssignmentById(guid);
            return a == null ? null : new VbsRoleAssignment(m_cims, a);
        }

        /// <summary>
        /// The role must be a VbsRole; the DN goes to Zone unchanged.
        /// </summary>
        public VbsRoleAssignment GetRoleAssignment(object role, string dn)
        {
            var vbsrole = role as VbsRole;
            if (vbsrole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }

            IRoleAssignment roleAssign = Zone.GetRoleAssignment(vbsrole.Role, dn);
            return roleAssign == null ? null : new VbsRoleAssignment(m_cims, roleAssign);
        }


        /// <summary>
        /// Same VbsRole guard. Zone decides which assignment counts as "all Unix users".
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentToAllUnixUsers(object role)
        {
            var vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }

            IRoleAssignment roleAssign = Zone.GetRoleAssignmentToAllUnixUsers(vbsRole.Role);
            return roleAssign == null ? null : new VbsRoleAssignment(m_cims, roleAssign);
        }

        /// <summary>
        /// Same pattern for the all-AD-users assignment.
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentToAllADUsers(object role)
        {
            var vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }

            IRoleAssignment roleAssign = Zone.GetRoleAssignmentToAllADUsers(vbsRole.Role);
            return roleAssign == null ? null : new VbsRoleAssignment(m_cims, roleAssign);
        }

        /// <summary>
        /// Adds a blank assignment through Zone and wraps it.
        /// </summary>
        public VbsRoleAssignment AddRoleAssignment()
        {
            IRoleAssignment roleAssign = Zone.AddRoleAssignment();
            return roleAssign == null ? null : new VbsRoleAssignment(m_cims, roleAssign);
        }

        /// <summary>
        /// The GetEffective* methods forward to Zone and only wrap the collections they get back.
        /// </summary>
        public VbsRoles GetEffectiveRoles()
        {
            IRoles roles = Zone.GetEffectiveRoles();
            return roles == null ? null : new VbsRoles(m_cims, roles);
        }

        public VbsPams GetEffectivePamAccesses()
        {
            IPams pams = Zone.GetEffectivePamAccesses();
            return pams == null ? null : new VbsPams(m_cims, pams);
        }

        public VbsSshs GetEffectiveSshs()
        {
            ISshs sshs = Zone.GetEffectiveSshs();
            return sshs == null ? null : new VbsSshs(m_cims, sshs);
        }

        public VbsCommands GetEffectiveCommands()
        {
            ICommands commands = Zone.GetEffectiveCommands();
            return commands == null ? null : new VbsCommands(m_cims, commands);
        }

        /// <summary>
        /// Returns Zone's enumerable of NSS variables as it is, without wrapping the items.
        /// </summary>
        public IEnumerable GetNssVariables()
        {
            return Zone.GetNssVariables();
        }

        public string GetNssVariable(string name)
        {
            return Zone.GetNssVariable(name);
        }

        /// <summary>
        /// Name and value pass through unchanged; this wrapper does not check whether a variable
        /// with that name exists.
        /// </summary>
        public void SetNssVariable(string name, string value)
        {
            Zone.SetNssVariable(name, value);
        }
		
		/// <summary>
		/// Builds a trustee directory entry from a DN and asks Zone to pre-create a computer zone
		/// under the given DNS name.
		/// </summary>
		public VbsComputer PrecreateComputerZone(string dnsName, string trusteeDn)
        {
            // The hierarchy check comes before the directory lookup, so a non-hierarchical zone
            // fails without binding to the directory.
            if (!Zone.IsHierarchical)
            {
                throw new ApplicationException("This is only used for ngzone.");
            }

            // Retrieve trustee entry
            var trustee = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.Server, trusteeDn), m_cims.UserName, m_cims.Password);
            // The trustee DN is turned into an LDAP path on m_cims.Server and bound with the
            // stored user name and password. A null entry stops the call here.
            if (trustee == null)
            {
                throw new ApplicationException("The trustee entry doesnot exist.");
            }

            // The `as` cast turns a result that is not an IHierarchicalZoneComputer into null.
            // Such a result reaches the caller as null even though Zone returned an object.
            var computer = Zone.PrecreateComputerZone(dnsName, trustee) as IHierarchicalZoneComputer;
            // A non-null result is cast to IComputer, because VbsComputer is built from that
            // interface.
            return computer == null ? null : new VbsComputer(this.m_cims, (IComputer)computer);
        }

        /// <summary>
        /// Windows desktops, applications and network accesses each offer create, list and
        /// get-by-name, and each wraps its result with m_cims.
        /// </summary>
        public VbsWindowsDesktop CreateWindowsDesktop()
        {
            IWindowsDesktop win = Zone.CreateWindowsDesktop();
            return win == null ? null : new VbsWindowsDesktop(m_cims, win);
        }

        public VbsWindowsDesktops GetWindowsDesktops()
        {
            IWindowsDesktops wins = Zone.GetWindowsDesktops();
            return wins == null ? null : new VbsWindowsDesktops(m_cims, wins);
        }

        public VbsWindowsDesktop GetWindowsDesktop(string name)
        {
            IWindowsDesktop win = Zone.GetWindowsDesktop(name);
            return win == null ? null : new VbsWindowsDesktop(m_cims, win);
        }

        public VbsWindowsApplication CreateWindowsApplication()
        {
            IWindowsApplication win = Zone.CreateWindowsApplication();
            return win == null ? null : new VbsWindowsApplication(m_cims, win);
        }

        public VbsWindowsApplications GetWindowsApplications()
        {
            IWindowsApplications wins = Zone.GetWindowsApplications();
            return wins == null ? null : new VbsWindowsApplications(m_cims, wins);
        }

        public VbsWindowsApplication GetWindowsApplication(string name)
        {
            IWindowsApplication win = Zone.GetWindowsApplication(name);
            return win == null ? null : new VbsWindowsApplication(m_cims, win);
        }

        public VbsNetworkAccess CreateNetworkAccess()
        {
            INetworkAccess net = Zone.CreateNetworkAccess();
            return net == null ? null : new VbsNetworkAccess(m_cims, net);
        }

        public VbsNetworkAccesses GetNetworkAccesses()
        {
            INetworkAccesses net = Zone.GetNetworkAccesses();
            return net == null ? null : new VbsNetworkAccesses(m_cims, net);
        }

        public VbsNetworkAccess GetNetworkAccess(string name)
        {
            INetworkAccess net = Zone.GetNetworkAccess(name);
            return net == null ? null : new VbsNetworkAccess(m_cims, net);
        }

        /// <summary>
        /// Effective Windows and network collections are wrapped the same way as the plain lists.
        /// </summary>
        public VbsWindowsApplications GetEffectiveWindowsApplications()
        {
            IWindowsApplications apps = Zone.GetEffectiveWindowsApplications();
            return apps == null ? null : new VbsWindowsApplications(m_cims, apps);
        }

        public VbsWindowsDesktops GetEffectiveWindowsDesktops()
        {
            IWindowsDesktops desks = Zone.GetEffectiveWindowsDesktops();
            return desks == null ? null : new VbsWindowsDesktops(m_cims, desks);
        }

        public VbsNetworkAccesses GetEffectiveNetworkAccesses()
        {
            INetworkAccesses nets = Zone.GetEffectiveNetworkAccesses();
            return nets == null ? null : new VbsNetworkAccesses(m_cims, nets);
        }

        /// <summary>
        /// Binds the computer entry, then the trustee entry, and hands both to Zone along with the
        /// SPN list.
        /// </summary>
        public VbsComputer PrecreateComputer(string adComputerDn, string spn, string trusteeDn)
        {
            string[] spns = null;
            char sep = ',';
            // spn is one comma-separated string. "HOST/a,HOST/b" becomes two entries, and spaces
            // are not trimmed, so "a, b" yields "a" and " b". An empty string gives one empty
            // entry, while null leaves spns null for Zone.
            if (spn != null)
            {
                spns = spn.Split(sep);
            }

            // Retrieve AD computer entry
            var adcomp = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.Server, adComputerDn), m_cims.UserName, m_cims.Password);
            // The computer is bound first, so when it is missing the trustee DN is never looked
            // up.
            if (adcomp == null)
            {
                throw new ApplicationException("The computer entry doesnot exist.");
            }

            // Retrieve trustee entry
            var trustee = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.Server, trusteeDn), m_cims.UserName, m_cims.Password);
            // The trustee is bound with the same server and credentials as the computer.
            if (trustee == null)
            {
                throw new ApplicationException("The trustee entry doesnot exist.");
            }

            // Calls the three-argument PrecreateComputer overload on Zone, with the bound entries
            // and the split SPNs.
            IComputer computer = Zone.PrecreateComputer(adcomp, spns, trustee);
            return computer == null ? null : new VbsComputer(this.m_cims, computer);
        }

        /// <summary>
        /// Creates the computer object under an existing container. The container DN is bound in
        /// place of a computer DN.
        /// </summary>
        public VbsComputer PrecreateNewComputer(string containerDn, string cn, string dnsName, string spn, string trusteeDn)
        {
            string[] spns = null;
            char sep = ',';
            if (spn != null)
            {
                // Same comma split as PrecreateComputer: no trimming, and a null spn becomes a
                // null array.
                spns = spn.Split(sep);
            }

            // Retrieve computer container entry
            var adcomp = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.Server, containerDn), m_cims.UserName, m_cims.Password);
            // The variable named adcomp holds the container entry here, and a null result stops
            // the call before the trustee lookup.
            if (adcomp == null)
            {
                throw new ApplicationException("The computer container entry doesnot exist.");
            }

            // Retrieve trustee entry
            var trustee = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.Server, trusteeDn), m_cims.UserName, m_cims.Password);
            if (trustee == null)
            {
                throw new ApplicationException("The trustee entry doesnot exist.");
            }

            // Calls the five-argument overload, which passes the cn and dnsName from the caller
            // along with the container, SPNs and trustee.
            IComputer computer = Zone.PrecreateComputer(adcomp, cn, dnsName, spns, trustee);
            return computer == null ? null : new VbsComputer(this.m_cims, computer);
        }

        /// <summary>
        /// Needs only the AD computer DN; no SPNs or trustee are involved.
        /// </summary>
        public VbsComputer PrecreateWindowsComputer(string adComputerDn)
        {
            // Retrieve AD computer entry
            var adcomp = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.Server, adComputerDn), m_cims.UserName, m_cims.Password);
            if (adcomp == null)
            {
                throw new ApplicationException("The computer entry doesnot exist.");
            }

            // Passes the bound entry to Zone and wraps a non-null result.
            IComputer computer = Zone.PrecreateWindowsComputer(adcomp);
            return computer == null ? null : new VbsComputer(this.m_cims, computer);
        }
        #endregion
    }
}
