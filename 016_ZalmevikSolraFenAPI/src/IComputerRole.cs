using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A computer role: a group of computers in a zone, with the roles assigned on them and their delegation.
    /// </summary>
    [ComVisible(true)]
    public interface IComputerRole
    {
        string Key { get; }
        /// <summary>
        /// Paired with AddRoleAssignment: it reports whether a new role assignment may be created.
        /// </summary>
        bool IsCreateRoleAssignmentAllowed();
        string Name { get; set; }
        string Description { get; set; }
        string PreferredServer { get; }
        bool IsOrphan { get; }
        string Group { get; set; }
        DirectoryEntry GetGroup();
        IHierarchicalZone Zone { get; }
        /// <summary>
        /// Each add and get comes in four overloads, taking the directory object as a
        /// DirectoryEntry, a SearchResult, an ADSI interface or a string.
        /// </summary>
        IAzRoleAssignment AddAccessGroup(DirectoryEntry group);
        IAzRoleAssignment AddAccessGroup(SearchResult group);
        IAzRoleAssignment AddAccessGroup(IADsGroup group);
        IAzRoleAssignment AddAccessGroup(string group);
        /// <summary>
        /// Lookups take the role as well, so the same group or user can hold separate assignments
        /// for different roles.
        /// </summary>
        IAzRoleAssignment GetAccessGroup(IRole role, DirectoryEntry group);
        IAzRoleAssignment GetAccessGroup(IRole role, SearchResult group);
        IAzRoleAssignment GetAccessGroup(IRole role, IADsGroup group);
        IAzRoleAssignment GetAccessGroup(IRole role, string group);
        IRoleAssignments GetAccessGroups();
        IRoleAssignments GetRoleAssignments();
        IRoleAssignment GetRoleAssignmentById(Guid id);
        IRoleAssignment GetRoleAssignment(IRole role, string dn);
        /// <summary>
        /// The two all-users lookups take only a role, since they name no particular account.
        /// </summary>
        IRoleAssignment GetRoleAssignmentToAllUnixUsers(IRole role);
        IRoleAssignment GetRoleAssignmentToAllADUsers(IRole role);
        IRoleAssignment AddRoleAssignment();
        IAzRoleAssignment AddUser(DirectoryEntry user);
        IAzRoleAssignment AddUser(SearchResult user);
        IAzRoleAssignment AddUser(IADsUser user);
        IAzRoleAssignment AddUser(string user);
        IAzRoleAssignment GetUser(IRole role, DirectoryEntry user);
        IAzRoleAssignment GetUser(IRole role, SearchResult user);
        IAzRoleAssignment GetUser(IRole role, IADsUser user);
        IAzRoleAssignment GetUser(IRole role, string user);
        IRoleAssignments GetUsers();
        void Validate();
        void Commit();
        void Delete();
        /// <summary>
        /// Trustees are given as SIDs, and every listed task is delegated to every listed trustee.
        /// </summary>
        void DelegateTask(IEnumerable<ComputerRoleDelegationTasks> tasks, IEnumerable<SecurityIdentifier> trustees);
        ITask GetDelegationTask(ComputerRoleDelegationTasks task);
        IEnumerable<ComputerRoleDelegationTrustee> GetDelegation(IEnumerable<ComputerRoleDelegationTasks> tasks);
        /// <summary>
        /// Trustees here are DirectoryEntry objects, unlike the SIDs taken by DelegateTask.
        /// </summary>
        IEnumerable<ComputerRoleDelegationEffectiveTrustee> GetEffectiveDelegation(DirectoryEntry[] trustees, IEnumerable<ComputerRoleDelegationTasks> tasks);
        /// <summary>
        /// Checks a single trustee against a single task and returns a bool instead of a list.
        /// </summary>
        bool CheckEffectiveDelegationLegacy(DirectoryEntry trustee, ComputerRoleDelegationTasks task);
    }
}
