/*
 * Task identifiers for delegation on a hierarchical zone, stored as long. Values are sequential,
 * not bit flags: each member after ALL is one more than the one before it. Inserting a member in
 * the middle therefore renumbers every member after it.
 */
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Identifies available task for a hierarchical zone.
    /// </summary>
    public enum ZoneDelegationTasks : long
    {
        /// <summary>
        /// ALL is 0, so it is also the default value of an unassigned ZoneDelegationTasks.
        /// </summary>
        ALL = 0,
        AddUsers,
        AddGroups,
        AddRemoveNisEntry,
        AddComputerRoles,
        ComputersAsNisServers,
        DeleteZones,
        EnforceRolesAndRights,
        Import,
        JoinComputers,
        ManageRolesAndRights,
        ManageRoleAssignments,
        ModifyZone,
        ModifyUsers,
        ModifyGroups,
        ModifyComputers,
        ModifyComputerRoles,
        ModifyNisEntry,
        RemoveUsers,
        RemoveGroups,
        RemoveComputers,
        RemoveNisMap,
        CreateComputerZonesComputerRoles,
        RemoveComputerZonesComputerRoles,
        AddProfilesToComputers,
        RemoveProfilesFromComputers,
        ModifyProfilesInComputers,
        ManageRoleAssignmentsInZoneComputerZonesComputerRoles,

        /// <summary>
        /// Ability to delegate permission to override policies on the other computers.
        /// </summary>
        DelegateMachineOverridePermissions,

        /// <summary>
        /// By that counting, CreateNismap is 29.
        /// </summary>
        CreateNismap,

        AddLocalUsers,
        AddLocalGroups,
        ModifyLocalUsers,
        ModifyLocalGroups,
        RemoveLocalUsers,
        /// <summary>
        /// RemoveLocalGroups is 35, the highest value.
        /// </summary>
        RemoveLocalGroups
    } ;
}
