/*
 * Declares two COM-visible contracts: one for a hierarchical zone, and one for a computer-level
 * zone object that also implements IComputer. Both carry near-parallel members for Unix user and
 * group profiles, access groups, role assignments and NSS variables. Zones link through Parent,
 * GetChildZones and the computer's settable Zone property, so a caller can walk the tree both
 * ways. Most account-taking operations come as overload families keyed on DirectoryEntry,
 * SearchResult, an ADSI interface or a string. The DirectoryEntry and SearchResult forms are
 * marked ComVisible(false), so COM clients reach only the ADSI and string forms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API.Import;

using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IHierarchicalZone.
    /// </summary>
    [ComVisible(true)]
    public interface IHierarchicalZone : IZone
    {
        //misc methods
        bool IsChild { get; }
        /// <summary>
        /// IsChild and IsOrphanChildZone have getters only, so both are read from the zone's state;
        /// Parent is the one member here with a setter for changing the link.
        /// </summary>
        bool IsOrphanChildZone { get; }
        /// <summary>
        /// Parent is typed IHierarchicalZone, so a parent, when present, is another hierarchical
        /// zone; GetChildZones returns an untyped IEnumerable, so callers cast each element
        /// themselves.
        /// </summary>
        IHierarchicalZone Parent { get; set; }
        IEnumerable GetChildZones();

        // Auto-Assignment UID/GID
        bool IsNextUidDefined { get; set; }
        bool IsNextGidDefined { get; set; }
        bool UseNextUid { get; set; }
        bool UseNextGid { get; set; }
        bool UseAutoUid { get; set; }
        bool UseAppleUid { get; set; }
        bool UseRfcAttributeUid { get; set; }
        /// <summary>
        /// UidCustomAttribute is the only string setting in the auto-assignment block; every other
        /// member there is an independent boolean with its own getter and setter.
        /// </summary>
        string UidCustomAttribute { get; set; }
        bool UseAutoGid { get; set; }
        bool UseAppleGid { get; set; }
        bool UseRfcAttributeGid { get; set; }
        bool UseAutoPrivateGroup { get; set; }
        bool UseRfcAttributePrimaryGroup { get; set; }

        // Zone Settings
        bool IsUseAutoPrivateGroupDefined { get; set; }
        bool IsTrustedCloudUrlDefined { get; set; }
        bool IsGroupDefaultNameDefined { get; set; }
        bool IsUserDefaultNameDefined { get; set; }
        bool IsUserDefaultShellDefined { get; set; }
        bool IsUserDefaultHomeDirectoryDefined { get; set; }
        bool IsUserDefaultPrimaryGroupDefined { get; set; }
        bool IsUserDefaultGecosDefined { get; set; }
        bool IsUserDefaultRoleDefined { get; set; }
        bool IsBlockGroupInheritance { get; set; }
        string TrustedCloudUrl { get; set; }
        string GroupDefaultName { get; set; }
        string UserDefaultName { get; set; }
        /// <summary>
        /// UserDefaultPrimaryGroup is declared long while UserDefaultGid is int; a number such as
        /// 3000000000 fits the long property but exceeds int.MaxValue (2147483647), so the int
        /// property cannot hold it.
        /// </summary>
        long UserDefaultPrimaryGroup { get; set; }
        int UserDefaultGid { get; set; }
        string UserDefaultGecos { get; set; }
        /// <summary>
        /// UserDefaultRole takes a role object rather than a name, so a caller needs an IRole, such
        /// as one returned by GetRole or CreateRole, to set it.
        /// </summary>
        IRole UserDefaultRole { get; set; }

        // Methods to Manage Unix Profiles

        [ComVisible(false)]
        IHierarchicalUser GetPrimaryUser(DirectoryEntry user);
        [ComVisible(false)]
        IHierarchicalUser GetPrimaryUser(SearchResult user);
        IHierarchicalUser GetPrimaryUser(IADsUser user);
        IHierarchicalUser GetPrimaryUser(string user);

        /// <summary>
        /// GetSecondaryUsers returns a collection whereas GetPrimaryUser returns a single
        /// IHierarchicalUser for the same account argument.
        /// </summary>
        [ComVisible(false)]
        IUserUnixProfiles GetSecondaryUsers(DirectoryEntry user);
        [ComVisible(false)]
        IUserUnixProfiles GetSecondaryUsers(SearchResult user);
        IUserUnixProfiles GetSecondaryUsers(IADsUser user);
        IUserUnixProfiles GetSecondaryUsers(string user);

        /// <summary>
        /// GetUserProfiles shares the IUserUnixProfiles return type with GetSecondaryUsers, so
        /// callers can test IsEmpty or Count before enumerating either result.
        /// </summary>
        [ComVisible(false)]
        IUserUnixProfiles GetUserProfiles(DirectoryEntry user);
        [ComVisible(false)]
        IUserUnixProfiles GetUserProfiles(SearchResult user);
        IUserUnixProfiles GetUserProfiles(IADsUser user);
        IUserUnixProfiles GetUserProfiles(string user);

        /// <summary>
        /// Computer roles are added and fetched by a name string; GetComputerRoles returns the
        /// whole set as one collection.
        /// </summary>
        IComputerRole AddComputerRole(string name);
        IComputerRole GetComputerRole(string name);
        IComputerRoles GetComputerRoles();

        /// <summary>
        /// AddUserPartialProfile returns the same IHierarchicalUser type as GetPrimaryUser, so code
        /// that handles a lookup result also handles a newly added profile.
        /// </summary>
        [ComVisible(false)]
        IHierarchicalUser AddUserPartialProfile(DirectoryEntry user);
        [ComVisible(false)]
        IHierarchicalUser AddUserPartialProfile(SearchResult user);
        IHierarchicalUser AddUserPartialProfile(IADsUser user);
        IHierarchicalUser AddUserPartialProfile(string user);

        // UserRoleAssignments
        IRoleAssignments GetUserRoleAssignments();
        [ComVisible(false)]
        IRoleAssignments GetUserRoleAssignments(DirectoryEntry user);
        [ComVisible(false)]
        IRoleAssignments GetUserRoleAssignments(SearchResult user);
        IRoleAssignments GetUserRoleAssignments(IUser user);
        IRoleAssignments GetUserRoleAssignments(IADsUser user);
        IRoleAssignments GetUserRoleAssignments(string user);

        [ComVisible(false)]
        IHierarchicalGroup AddGroupPartialProfile(DirectoryEntry group);
        [ComVisible(false)]
        IHierarchicalGroup AddGroupPartialProfile(SearchResult group);
        IHierarchicalGroup AddGroupPartialProfile(IADsGroup group);
        IHierarchicalGroup AddGroupPartialProfile(string group);

        /// <summary>
        /// The local variants take only a plain name string and have no directory-object overloads,
        /// unlike AddUserPartialProfile and AddGroupPartialProfile.
        /// </summary>
        IHierarchicalUser AddLocalUserPartialProfile(string userName);

        IHierarchicalGroup AddLocalGroupPartialProfile(string groupName);

        /// <summary>
        /// Access groups added here come back as IHzRoleAssignment, which extends IRoleAssignment
        /// with a Zone property; the computer interface returns IMzRoleAssignment, which adds
        /// GetComputer instead.
        /// </summary>
        [ComVisible(false)]
        IHzRoleAssignment AddAccessGroup(DirectoryEntry group);
        [ComVisible(false)]
        IHzRoleAssignment AddAccessGroup(SearchResult group);
        IHzRoleAssignment AddAccessGroup(IADsGroup group);
        IHzRoleAssignment AddAccessGroup(string group);

        /// <summary>
        /// GetAccessGroup is keyed on the role and the group together; GetAccessGroups returns the
        /// assignments without either key.
        /// </summary>
        [ComVisible(false)]
        IHzRoleAssignment GetAccessGroup(IRole role, DirectoryEntry group);
        [ComVisible(false)]
        IHzRoleAssignment GetAccessGroup(IRole role, SearchResult group);
        IHzRoleAssignment GetAccessGroup(IRole role, IADsGroup group);
        IHzRoleAssignment GetAccessGroup(IRole role, string group);
        IRoleAssignments GetAccessGroups();

     
        IUserUnixProfiles GetEffectiveUserUnixProfiles();

        /// <summary>
        /// Marked obsolete and hidden from COM, and returns a single group per gid;
        /// GetEffectiveGroupUnixProfiles returns a sequence instead of one match.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        IHierarchicalGroup GetEffectiveGroupProfile(long gid);
        [ComVisible(false)]
        IHierarchicalGroup GetEffectiveLocalGroupProfile(long gid);

        /// <summary>
        /// Generic interface types cannot pass through COM interop, and both generic-returning
        /// members here carry ComVisible(false).
        /// </summary>
        [ComVisible(false)]
        IEnumerable<IHierarchicalGroup> GetEffectiveGroupUnixProfiles();

        [ComVisible(false)]
        IEnumerable<IHierarchicalGroup> GetEffectiveLocalGroupUnixProfiles();

        //access rights for role
        IRole CreateRole(string name);
        IRoles GetRoles();
        IRole GetRole(string name);
        IRole GetRole(Guid id);

        /// <summary>
        /// Create methods for rights take no arguments; a new right gets its name through the
        /// IRight.Name setter, and IRight declares Commit for persisting it.
        /// </summary>
        IPam CreatePamAccess();
        IPams GetPamAccesses();
        IPam GetPamAccess(string name);

        ISsh CreateSshRight();
        ISshs GetSshRights();
        ISsh GetSshRight(string name);

        void GeneratePredefinedRights();
        void GeneratePredefinedRoles();

        /// <summary>
        /// Commands follow the same create-then-fetch pattern as rights, with GetCommand keyed by
        /// name or by Guid.
        /// </summary>
        ICommand CreateCommand();
        ICommands GetCommands();
        [ComVisible(false)]
        DirectoryEntry GetDzStoreContainer();
        ICommand GetCommand(string name);
        ICommand GetCommand(Guid id);

        //RoleAssignments
        IRoleAssignments GetRoleAssignments();
        /// <summary>
        /// GetSubTreeRoleAssignments exists only on the zone contract; the computer interface
        /// declares GetRoleAssignments but no subtree form.
        /// </summary>
        IRoleAssignments GetSubTreeRoleAssignments();
        IRoleAssignment GetRoleAssignmentById(Guid id);
        /// <summary>
        /// The dn argument is a string, the same type as IRoleAssignment.TrusteeDn.
        /// </summary>
        IRoleAssignment GetRoleAssignment(IRole role, string dn);

        IRoleAssignment GetRoleAssignmentToAllUnixUsers(IRole role);
        IRoleAssignment GetRoleAssignmentToAllADUsers(IRole role);
        /// <summary>
        /// AddRoleAssignment takes no arguments; IRoleAssignment exposes settable Role, TrusteeDn,
        /// StartTime and EndTime plus Commit, so a new assignment is filled in through those
        /// setters.
        /// </summary>
        IRoleAssignment AddRoleAssignment();

        /// <summary>
        /// The effective getters return the same collection types as the plain getters, so code
        /// that enumerates one result also enumerates the other.
        /// </summary>
        IRoles GetEffectiveRoles();
        IPams GetEffectivePamAccesses();
        ISshs GetEffectiveSshs();
        ICommands GetEffectiveCommands();

        /// <summary>
        /// The dictionary view is hidden from COM; COM clients read and write NSS variables through
        /// the string-based GetNssVariables, GetNssVariable and SetNssVariable.
        /// </summary>
        [ComVisible(false)]
        IDictionary<string, string> NssVariables { get; }
        IEnumerable GetNssVariables();
        string GetNssVariable(string name);
        void SetNssVariable(string name, string value);

        #region End Point Security
        IComputers GetWindowsComputers();
        IWindowsUsers GetEffectiveWindowsUsers();
        IWindowsDesktop CreateWindowsDesktop();
        IWindowsDesktops GetWindowsDesktops();
        IWindowsDesktop GetWindowsDesktop(string name);
        IWindowsDesktops GetEffectiveWindowsDesktops();

        IWindowsApplication CreateWindowsApplication();
        IWindowsApplications GetWindowsApplications();
        IWindowsApplication GetWindowsApplication(string name);
        IWindowsApplications GetEffectiveWindowsApplications();

        INetworkAccess CreateNetworkAccess();
        INetworkAccesses GetNetworkAccesses();
        INetworkAccess GetNetworkAccess(string name);
        INetworkAccesses GetEffectiveNetworkAccesses();

        /// <summary>
        /// Both precreate methods return IHierarchicalZoneComputer, the interface declared below,
        /// and take the trustee as a DirectoryEntry.
        /// </summary>
        IHierarchicalZoneComputer PrecreateComputerZone(string dnsName, DirectoryEntry trustee);
        IHierarchicalZoneComputer PrecreateComputerZoneWithAdjoinComputer(IComputer computer, DirectoryEntry trustee);
        #endregion
    }

    /// <summary>
    /// Summary description for IHierarchicalZoneComputer.
    /// </summary>
    [ComVisible(true)]
    public interface IHierarchicalZoneComputer : IComputer
    {
        #region Import API
        /// <summary>
        /// GetPendingUserID returns a string of the same type as the id parameter of
        /// GetImportPendingUser; creating a pending record takes a source string and a DateTime
        /// timestamp.
        /// </summary>
        IUserInfos GetImportPendingUsers();
        IUserInfo CreateImportPendingUser(string source, DateTime timestamp);
        string GetPendingUserID(string unixName);
        IUserInfo GetImportPendingUser(string id, bool storePendingAD, string storePendingFilePath);

        IGroupInfos GetImportPendingGroups();
        string GetPendingGroupID(string unixName);
        IGroupInfo CreateImportPendingGroup(string source, DateTime timestamp);
        IGroupInfo GetImportPendingGroup(string id, bool storePendingAD, string storePendingFilePath);
        #endregion

        //computer zone
        IHierarchicalZone Zone { get; set; }
        bool IsOrphanZone { get; }
        string ComputerZoneADsPath { get; }
        int WorkflowVersion { get; }

        //UserUnixProfile
        [ComVisible(false)]
        IHierarchicalUser AddUserPartialProfile(DirectoryEntry user);
        [ComVisible(false)]
        IHierarchicalUser AddUserPartialProfile(SearchResult user);
        IHierarchicalUser AddUserPartialProfile(IADsUser user);
        IHierarchicalUser AddUserPartialProfile(string user);

        IHierarchicalUser AddLocalUserPartialProfile(string userName);

        [ComVisible(false)]
        IHierarchicalUser GetPrimaryUser(DirectoryEntry user);
        [ComVisible(false)]
        IHierarchicalUser GetPrimaryUser(SearchResult user);
        IHierarchicalUser GetPrimaryUser(IADsUser user);
        IHierarchicalUser GetPrimaryUser(string user);

        [ComVisible(false)]
        IUserUnixProfiles GetSecondaryUsers(DirectoryEntry user);
        [ComVisible(false)]
        IUserUnixProfiles GetSecondaryUsers(SearchResult user);
        IUserUnixProfiles GetSecondaryUsers(IADsUser user);
        IUserUnixProfiles GetSecondaryUsers(string user);

        [ComVisible(false)]
        IUserUnixProfiles GetUserProfiles(DirectoryEntry user);
        [ComVisible(false)]
        IUserUnixProfiles GetUserProfiles(SearchResult user);
        IUserUnixProfiles GetUserProfiles(IADsUser user);
        IUserUnixProfiles GetUserProfiles(string user);

        // UserRoleAssignments
        IRoleAssignments GetUserRoleAssignments();
        [ComVisible(false)]
        IRoleAssignments GetUserRoleAssignments(DirectoryEntry user);
        [ComVisible(false)]
        IRoleAssignments GetUserRoleAssignments(SearchResult user);
        IRoleAssignments GetUserRoleAssignments(IUser user);
        IRoleAssignments GetUserRoleAssignments(IADsUser user);
        IRoleAssignments GetUserRoleAssignments(string user);

        [ComVisible(false)]
        IHierarchicalGroup AddGroupPartialProfile(DirectoryEntry group);
        [ComVisible(false)]
        IHierarchicalGroup AddGroupPartialProfile(SearchResult group);
        IHierarchicalGroup AddGroupPartialProfile(IADsGroup group);
        IHierarchicalGroup AddGroupPartialProfile(string group);

        IHierarchicalGroup AddLocalGroupPartialProfile(string groupName);

        /// <summary>
        /// Returns IMzRoleAssignment, whose GetComputer gives the computer rather than a zone.
        /// </summary>
        [ComVisible(false)]
        IMzRoleAssignment AddAccessGroup(DirectoryEntry group);
        [ComVisible(false)]
        IMzRoleAssignment AddAccessGroup(SearchResult group);
        IMzRoleAssignment AddAccessGroup(IADsGroup group);
        IMzRoleAssignment AddAccessGroup(string group);

        [ComVisible(false)]
        IMzRoleAssignment GetAccessGroup(IRole role, DirectoryEntry group);
        [ComVisible(false)]
        IMzRoleAssignment GetAccessGroup(IRole role, SearchResult group);
        IMzRoleAssignment GetAccessGroup(IRole role, IADsGroup group);
        IMzRoleAssignment GetAccessGroup(IRole role, string group);
        IRoleAssignments GetAccessGroups();

        IRoleAssignments GetRoleAssignments();
        IRoleAssignment GetRoleAssignmentById(Guid id);
        IRoleAssignment GetRoleAssignment(IRole role, string dn);

        IRoleAssignment GetRoleAssignmentToAllUnixUsers(IRole role);
        IRoleAssignment GetRoleAssignmentToAllADUsers(IRole role);
        IRoleAssignment AddRoleAssignment();

        void DeleteAllProfiles();
        void DeleteZone();
        /// <summary>
        /// UserShell and UserHomeDirectory are plain string settings on the computer; the zone
        /// contract pairs its user defaults with Is...Defined flags instead.
        /// </summary>
        string UserShell { get; set; }
        string UserHomeDirectory { get; set; }

        [ComVisible(false)]
        IDictionary<string, string> NssVariables { get; }
        IEnumerable GetNssVariables();
        string GetNssVariable(string name);
        void SetNssVariable(string name, string value);

        IComputerUserUnixProfiles GetUserUnixProfiles();
        /// <summary>
        /// MarshalAs IDispatch makes COM callers pass the user object as an IDispatch pointer.
        /// </summary>
        IHierarchicalUser GetUserUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IUser user);
        bool UserUnixProfileExists(IUser user);
        /// <summary>
        /// A uid such as 3000000000 exceeds int.MaxValue, so only the long overload, which COM
        /// cannot see, can look it up.
        /// </summary>
        IHierarchicalUser GetUserUnixProfileByUid(int uid);
        [ComVisible(false)]
        IHierarchicalUser GetUserUnixProfileByUid(long uid);
        IHierarchicalUser GetUserUnixProfileByName(string name);
        IHierarchicalUser GetUserUnixProfileByDN(string dn);

        /// <summary>
        /// Local lookups take a name string where the directory lookups take an IUser, and this
        /// family has no ByName member.
        /// </summary>
        IComputerUserUnixProfiles GetLocalUserUnixProfiles();
        IHierarchicalUser GetLocalUserUnixProfile(string userName);
        bool LocalUserUnixProfileExists(string userName);
        IHierarchicalUser GetLocalUserUnixProfileByUid(int uid);
        [ComVisible(false)]
        IHierarchicalUser GetLocalUserUnixProfileByUid(long uid);
        IHierarchicalUser GetLocalUserUnixProfileByDN(string dn);

        /// <summary>
        /// Group lookups mirror the user lookups, with an IDispatch-marshaled IGroup argument and
        /// int and long gid forms.
        /// </summary>
        IComputerGroupUnixProfiles GetGroupUnixProfiles();
        IHierarchicalGroup GetGroupUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IGroup group);
        bool GroupUnixProfileExists(IGroup group);
        IHierarchicalGroup GetGroupUnixProfileByGid(int gid);
        [ComVisible(false)]
        IHierarchicalGroup GetGroupUnixProfileByGid(long gid);
        IHierarchicalGroup GetGroupUnixProfileByName(string name);
        IHierarchicalGroup GetGroupUnixProfileByDN(string dn);

        /// <summary>
        /// Local group lookups mirror local user lookups: name-keyed, with int and long gid forms
        /// and a DN form.
        /// </summary>
        IComputerGroupUnixProfiles GetLocalGroupUnixProfiles();
        IHierarchicalGroup GetLocalGroupUnixProfile(string groupName);
        bool LocalGroupUnixProfileExists(string groupName);
        IHierarchicalGroup GetLocalGroupUnixProfileByGid(int gid);
        [ComVisible(false)]
        IHierarchicalGroup GetLocalGroupUnixProfileByGid(long gid);
        IHierarchicalGroup GetLocalGroupUnixProfileByDN(string dn);

        IUserUnixProfiles GetEffectiveUserUnixProfiles();

        [ComVisible(false)]
        [Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
        IHierarchicalGroup GetEffectiveGroupProfile(long gid);
        [ComVisible(false)]
        IHierarchicalGroup GetEffectiveLocalGroupProfile(long gid);

        [ComVisible(false)]
        IEnumerable<IHierarchicalGroup> GetEffectiveGroupUnixProfiles();

        [ComVisible(false)]
        IEnumerable<IHierarchicalGroup> GetEffectiveLocalGroupUnixProfiles();

        ComputerType Type { get; }

        IWindowsUsers GetEffectiveWindowsUsers();

        /// <summary>
        /// Hidden from COM, so only .NET callers can query this flag through the interface.
        /// </summary>
        [ComVisible(false)]
        bool IsCreateRoleAssignmentAllowed();
    }
}
