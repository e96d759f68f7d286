using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A role assignment made in a computer role.
    /// </summary>
    [ComVisible(true)]
    public interface IAzRoleAssignment : IRoleAssignment
    {
        IComputerRole GetComputerRole();
    }
}
