using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The tasks that can be delegated on a computer role. ALL is 0; the rest count up in order.
    /// </summary>
    [ComVisible(true)]
    public enum ComputerRoleDelegationTasks
    {
        ALL = 0,
        ModifyComputerRole,
        RemoveComputerRole,
        ManageRoleAssignments
    }
}
