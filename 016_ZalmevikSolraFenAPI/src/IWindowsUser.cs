namespace Zalmevik.SolraFen.API
{
    using System.DirectoryServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The IWindowsUser Interface is an abstraction of a Windows User object.
    /// <br>This object allows to enumerate RoleAssignments for this user and modify role assignment</br>
    /// </summary>
    public interface IWindowsUser
    {
        /// <summary>
        /// Get the display name of the user
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Get the ADSI object that is used by this WindowsUser object.
        /// </summary>
        /// <returns>The AD entry</returns>
        [ComVisible(false)]
        DirectoryEntry GetDirectoryEntry();

        /// <summary>
        /// Add a user-based role assignment to the specified hierarchical zone
        /// </summary>
        /// <param name="zone">The hierarchical zone</param>
        /// <returns>User-base role assignment</returns>
        IRoleAssignment AddUserRoleAssignment(IHierarchicalZone zone);

        /// <summary>
        /// Add a user-based role assignment to the specified hierarchical zone computer
        /// </summary>
        /// <param name="computer">The hierarchical zone computer</param>
        /// <returns>User-base role assignment</returns>
        IRoleAssignment AddUserRoleAssignment(IHierarchicalZoneComputer computer);

        /// <summary>
        /// Get the effective role assignments for this user
        /// </summary>
        /// <returns>The effective user role assignments</returns>
        IRoleAssignments GetEffectiveUserRoleAssignments();
    }
}
