using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The tasks that can be delegated on a computer. ALL is 0; the rest count up in order.
    /// </summary>
    [ComVisible(true)]
    public enum ComputerDelegationTasks
    {
        ALL = 0,
        AddUsers,
        AddGroups,
        ModifyUsers,
        ModifyGroups,
        RemoveUsers,
        RemoveGroups,
        ManageRoleAssignments,
        RemoveComputerZone,
        AddLocalUsers,
        AddLocalGroups,
        ModifyLocalUsers,
        ModifyLocalGroups,
        RemoveLocalUsers,
        RemoveLocalGroups,
        ManageRoleAssignmentsInWindowsComputer,
        RemoveWindowsComputer
    }
}
