using System.Runtime.InteropServices;
using System.DirectoryServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IHzRoleAssignment.
    /// </summary>
    [ComVisible(true)]
    public interface IHzRoleAssignment : IRoleAssignment
    {
        /// <summary>
        /// Get Zone object.
        /// </summary>
        IZone Zone { get; }
    }
}
