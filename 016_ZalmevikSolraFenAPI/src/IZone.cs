using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
    using System;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;
    using Zalmevik.SolraFen.API.Import;

    /// <summary>
    /// An IZone object represents a SolraFen zone. It allows to create and remove SolraFen computer objects
    /// within the zone and get an enumerable collection of Licenses associated with the zone. For backward compatible
    /// do not add new property/methods
    /// </summary>
    [
    ComVisible(true)
    ]
    public interface IZone
    {
        // Zone property
        /// <summary>
        /// The full name of the Zone
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// The  name of the Zone
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// The description of the Zone
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Determines whether this is a SFU zone.
        /// </summary>
        bool IsSFU { get; }

        /// <summary>
        /// Whether names longer than the allowed length are truncated in this zone.
        /// </summary>
        bool IsTruncateName { get; set; }

        /// <summary>
        /// Domain used by an SFU zone; meaningful only when IsSFU is true.
        /// </summary>
        string SFUDomain { get; set; }

        string NISDomain { get; set; }

        string MasterDomainController { get; set; }

        /// <summary>
        /// Determines which attribute layout the zone's profiles use; see ZoneSchema.
        /// </summary>
        ZoneSchema Schema { get; }

        /// <summary>
        /// Read-only: automatic group provisioning state for the zone.
        /// </summary>
        bool GroupAutoProvisioningEnabled { get; }

        bool UserAutoProvisioningEnabled { get; }

        /// <summary>
        /// Get ADsIModify Interface for the Computers Container of the Zone
        /// </summary>
        /// <returns>Return ADsIModify Interface</returns>
        DirectoryEntry GetComputersContainer();

        /// <summary>
        /// Get ADsIModify Interface for the Groups Container of the Zone
        /// </summary>
        /// <returns>Return ADsIModify Interface</returns>
        DirectoryEntry GetGroupsContainer();

        /// <summary>
        /// Get ADsIModify Interface for the Users Container of the Zone
        /// </summary>
        /// <returns>Return ADsIModify Interface</returns>
        DirectoryEntry GetUsersContainer();

        /// <summary>
        /// Containers for local user and group profiles, kept separate from the AD-based profile
        /// containers.
        /// </summary>
        DirectoryEntry GetLocalGroupsContainer();

        DirectoryEntry GetLocalUsersContainer();
        
        /// <summary>
        /// Determines whether this zone has the readable access control
        /// </summary>
        bool IsReadable { get; }

        /// <summary>
        /// Determines whether this zone has the writable access control
        /// </summary>
        bool IsWritable { get; }

        /// <summary>
        /// Get the collection of CIMSs
        /// </summary>
        Cims Cims { get; }

        /// <summary>
        /// Track DSMGMT COM object, there may be some difference between Win2k and Win2k3.
        /// If Win2k, we use string and if Win2k3, we use AlgorithmID
        /// </summary>
        string ID { get; }

        /// <summary>
        /// Track the zone version. 
        /// If Win2k, zone version is "Version", and if Win2k3, we use "MsDSApproxVersion" value.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// ADsIObject interface
        /// </summary>
        IADs AdsiInterface { get; }

        /// <summary>
        /// ADSI path of the zone object.
        /// </summary>
        string ADsPath { get; }

        /// <summary>
        /// Whether group membership in AD must be kept in step with zone group profiles.
        /// </summary>
        bool MustMaintainADGroupMembership { get; set; }

        string AgentlessAttribute { get; set; }

        /// <summary>
        /// Read-only: the domain controller this zone prefers to bind to.
        /// </summary>
        string PreferredServer { get; }

        // Zone hierarchy methods

        /// <summary>
        /// Get the default value zone.
        /// </summary>
        /// <returns>The default value zone or null.</returns>
        IZone DefaultValueZone { get; set; }

        // Zone defaults
        /// <summary>
        /// Gets and sets the default zone home directory
        /// </summary>
        string DefaultHomeDirectory { get; set; }

        /// <summary>
        /// Gets and sets the default group
        /// </summary>
        IGroupUnixProfile DefaultGroup { get; set; }

        /// <summary>
        /// Gets and sets the default shell for users in this zone
        /// <remarks>It implements IVarDZUsrCfg::get_adefaultUserShell.</remarks>
        /// </summary>
        string DefaultShell { get; set; }

        /// <summary>
        /// List of shells offered when assigning a login shell to users in this zone.
        /// </summary>
        string[] AvailableShells { get; set; }

        // Reserved UIDs
        /// <summary>
        /// Gets and sets the reserved UIDs
        /// </summary>
        string[] ReservedUID { get; set; }
        /// <summary>
        /// Gets and sets the next available UID for the option instance
        /// </summary>
        int NextAvailableUID { get; set; }
        /// <summary>
        /// 64-bit form of the next UID for .NET callers; hidden from COM, which uses the int
        /// NextAvailableUID.
        /// </summary>
        [ComVisible(false)]
        long NextUID { get; set; }

        // Reserved GIDs
        /// <summary>
        /// Gets and sets the Reserved GIDs
        /// </summary>
        string[] ReservedGID { get; set; }
        /// <summary>
        /// Gets and sets the next available GID
        /// </summary>
        int NextAvailableGID { get; set; }
        /// <summary>
        /// 64-bit form of the next GID for .NET callers; hidden from COM, which uses the int
        /// NextAvailableGID.
        /// </summary>
        [ComVisible(false)]
        long NextGID { get; set; }

        /// <summary>
        /// Get the display name of the zone
        /// </summary>
        string GetDisplayName();

        /// <summary>
        /// Hidden from COM; COM clients reach the object through AdsiInterface.
        /// </summary>
        [ComVisible(false)]
        DirectoryEntry GetDirectoryEntry();

        /// <summary>
        /// Get the computer collection
        /// </summary>
        IComputers GetComputers();

        /// <summary>
        /// Get the computer by distinguished name in the zone
        /// </summary>
        /// <param name="dn">The distinguished name</param>
        /// <returns>The computer</returns>
        IComputer GetComputerByDN(string dn);

        // Collection methods

        IGroupUnixProfiles GetGroupUnixProfiles();
        /// <summary>
        /// Gets the profile with the given Group.
        /// </summary>
        IGroupUnixProfile GetGroupUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IGroup group);
        /// <summary>
        /// True when the given group already has a Unix profile in this zone.
        /// </summary>
        bool GroupUnixProfileExists(IGroup group);
        /// <summary>
        /// Several profiles may share one GID; only the first found is returned.
        /// </summary>
        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        IGroupUnixProfile GetGroupUnixProfileByGid(int gid);
        /// <summary>
        /// Long overload for GIDs beyond the int range; hidden from COM.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        IGroupUnixProfile GetGroupUnixProfileByGid(long gid);

        /// <summary>
        /// Search Unix Group Profile by name in a zone
        /// </summary>
        /// <param name="name">The name of the profile</param>
        /// <returns>The profile if found</returns>
        IGroupUnixProfile GetGroupUnixProfileByName(string name);

        /// <summary>
        /// Search Unix Group Profile by dn in a zone
        /// </summary>
        /// <param name="dn">The dn of the profile</param>
        /// <returns>The profile if found</returns>
        IGroupUnixProfile GetGroupUnixProfileByDN(string dn);


        /// <summary>
        /// Local group profiles are looked up by name, not by an AD group object.
        /// </summary>
        IGroupUnixProfiles GetLocalGroupUnixProfiles();
        IGroupUnixProfile GetLocalGroupUnixProfile(string groupName);
        bool LocalGroupUnixProfileExists(string groupName);
        IGroupUnixProfile GetLocalGroupUnixProfileByGid(int gid);
        /// <summary>
        /// Long overload for GIDs beyond the int range; hidden from COM.
        /// </summary>
        [ComVisible(false)]
        IGroupUnixProfile GetLocalGroupUnixProfileByGid(long gid);

        /// <summary>
        /// Search Unix Local Group Profile by dn in a zone
        /// </summary>
        /// <param name="dn">The dn of the profile</param>
        /// <returns>The profile if found</returns>
        IGroupUnixProfile GetLocalGroupUnixProfileByDN(string dn);

        /// <summary>
        /// Returns the user Unix profiles of this zone.
        /// </summary>
        IUserUnixProfiles GetUserUnixProfiles();
        /// <summary>
        /// Gets the profile with the given User.
        /// </summary>
        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        IUserUnixProfile GetUserUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IUser user);
        /// <summary>
        /// True when the given user already has a Unix profile in this zone.
        /// </summary>
        bool UserUnixProfileExists(IUser user);
        /// <summary>
        /// Several profiles may share one UID; only the first found is returned.
        /// </summary>
        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        IUserUnixProfile GetUserUnixProfileByUid(int uid);
        /// <summary>
        /// Long overload for UIDs beyond the int range; hidden from COM.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        IUserUnixProfile GetUserUnixProfileByUid(long uid);

        /// <summary>
        /// Search Unix User Profile by name in a zone
        /// </summary>
        /// <param name="name">The name of the profile</param>
        /// <returns>The profile if found</returns>
        IUserUnixProfile GetUserUnixProfileByName(string name);

        /// <summary>
        /// Search Unix User Profile by dn in a zone
        /// </summary>
        /// <param name="dn">The dn of the profile</param>
        /// <returns>The profile if found</returns>
        IUserUnixProfile GetUserUnixProfileByDN(string dn);

        /// <summary>
        /// Local user profiles are looked up by name, not by an AD user object.
        /// </summary>
        IUserUnixProfiles GetLocalUserUnixProfiles();
        IUserUnixProfile GetLocalUserUnixProfile(string userName);
        bool LocalUserUnixProfileExists(string userName);
        IUserUnixProfile GetLocalUserUnixProfileByUid(int uid);
        /// <summary>
        /// Long overload for UIDs beyond the int range; hidden from COM.
        /// </summary>
        [ComVisible(false)]
        IUserUnixProfile GetLocalUserUnixProfileByUid(long uid);

        /// <summary>
        /// Search Unix Local User Profile by dn in a zone
        /// </summary>
        /// <param name="dn">The dn of the profile</param>
        /// <returns>The profile if found</returns>
        IUserUnixProfile GetLocalUserUnixProfileByDN(string dn);

        // For imported pending user/group
        IUserInfos GetImportPendingUsers();

        /// <summary>
        /// Maps a Unix name to the ID of its pending import entry, for use with
        /// GetImportPendingUser.
        /// </summary>
        string GetPendingUserID(string unixName);

        IUserInfo GetImportPendingUser(string id);

        /// <summary>
        /// Creates a pending user entry recording where it came from and when.
        /// </summary>
        IUserInfo CreateImportPendingUser(string source, DateTime timestamp);

        IGroupInfos GetImportPendingGroups();

        /// <summary>
        /// Maps a Unix name to the ID of its pending import entry, for use with
        /// GetImportPendingGroup.
        /// </summary>
        string GetPendingGroupID(string unixName);

        IGroupInfo GetImportPendingGroup(string id);

        /// <summary>
        /// Creates a pending group entry recording where it came from and when.
        /// </summary>
        IGroupInfo CreateImportPendingGroup(string source, DateTime timestamp);

        /// <summary>
        /// Writes changed zone properties back to the directory.
        /// </summary>
        void Commit();

        void Delete();

        /// <summary>
        /// Reloads zone properties from the directory, dropping uncommitted changes.
        /// </summary>
        void Refresh();

        /// <summary>
        /// Int overload for COM callers; .NET callers use the long overload.
        /// </summary>
        [Obsolete("This is designed for COM usage only. DO NOT use it in .NET")]
        IUserUnixProfile AddMitUser(string fullMitUserName, int uid, string name, string shell, string homeDir, int primaryGroup);

        /// <summary>
        /// Long overload for UIDs and GIDs beyond the int range; hidden from COM.
        /// </summary>
        [ComVisible(false)]
        IUserUnixProfile AddMitUser(string fullMitUserName, long uid, string name, string shell, string homeDir, long primaryGroup);

        /// <summary>
        /// Gets the Licenses collection
        /// </summary>
        ILicenses Licenses { get; set; }

        /// <summary>
        /// Determines whether the zone is balanced or hierarchical
        /// </summary>
        bool IsHierarchical { get; }

        /// <summary>
        /// Precreate a computer account to support RODC. This RODC must be READ-WRITE replicatable.
        /// </summary>
        /// <param name="adComputerEntry">Computer object's ADSI entry</param>
        /// <param name="spn">SPN</param>
        /// <param name="trustee">Management user</param>
        /// <returns>Precreated computer account</returns>
        IComputer PrecreateComputer(DirectoryEntry adComputerEntry, string[] spn, DirectoryEntry trustee);

        /// <summary>
        /// Precreate a computer account to support RODC. This RODC must be READ-WRITE replicatable.
        /// </summary>
        /// <param name="adComputerEntry">Computer object's ADSI entry</param>
        /// <param name="spn">SPN</param>
        /// <param name="trustee">User/group who is allowed to manage the newly precreated computer account</param>
        /// <param name="force">Whether we recreate existed partially precreated computer account</param>
        /// <param name="supportRodc">Whether need change msDs-NeverRevealGroup and msDs-RevealOnDemandGroup to support RODC. 
        /// Should be false only when we have our own code implemented and can't apply to client-side PC</param>
        /// <param name="licenseType">The license type of agent</param>
        /// <returns>Precreated computer account</returns>
        IComputer PrecreateComputerEx(
            DirectoryEntry adComputerEntry, string[] spn, DirectoryEntry trustee,
            bool force, bool supportRodc = true, LicenseType licenseType = LicenseType.Server);

        /// <summary>
        /// Precreate a computer account to support RODC. This RODC must be READ-WRITE replicatable.
        /// </summary>
        /// <param name="containerEntry">The ADSI entry of container for the new created computer</param>
        /// <param name="cn">Computer id</param>
        /// <param name="dnsName">Computer's DNS name</param>
        /// <param name="spn">SPN</param>
        /// <param name="trustee">Management user</param>
        /// <returns>Precreated computer account</returns>
        IComputer PrecreateComputer(DirectoryEntry containerEntry, string cn, string dnsName, string[] spn, DirectoryEntry trustee);

        /// <summary>
        /// Precreate a computer account to support RODC. This RODC must be READ-WRITE replicatable.
        /// </summary>
        /// <param name="containerEntry">Container object's ADSI entry of computer object to be precreated</param>
        /// <param name="cn">Object ID</param>
        /// <param name="dnsName">Dns name</param>
        /// <param name="spn">SPN</param>
        /// <param name="trustee">User/group who is allowed to manage the newly precreated computer account</param>
        /// <param name="force">Whether we recreate existed partially precreated computer account</param>
        /// <param name="supportRodc">Whether need change msDs-NeverRevealGroup and msDs-RevealOnDemandGroup to support RODC. 
        /// Should be false only when we have our own code implemented and can't apply to client-side PC</param>
        /// <param name="licenseType">The license type of agent</param>
        /// <returns>Precreated computer account</returns>
        IComputer PrecreateComputerEx(DirectoryEntry containerEntry, string cn, string dnsName, string[] spn,
                                        DirectoryEntry trustee, bool force, bool supportRodc = true, 
                                        LicenseType licenseType = LicenseType.Server);

        /// <summary>
        /// Precreates a Windows computer account in this zone.
        /// </summary>
        IComputer PrecreateWindowsComputer(DirectoryEntry adComputerEntry);

        /// <summary>
        /// As PrecreateWindowsComputer; force recreates a partially precreated account.
        /// </summary>
        IComputer PrecreateWindowsComputerEx(DirectoryEntry adComputerEntry, bool force);
    }
}
