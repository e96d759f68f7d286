using System.Runtime.InteropServices;
using System.DirectoryServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IMzRoleAssignment.
    /// </summary>
    [ComVisible(true)]
    public interface IMzRoleAssignment : IRoleAssignment
    {
        /// <summary>
        /// Returns the computer whose zone holds this assignment.
        /// </summary>
        IComputer GetComputer();
    }
}
