using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A UNIX user profile in a hierarchical zone: its own values, the values it inherits from parent zones, and its role assignments.
    /// </summary>
    [ComVisible(true)]
    public interface IHierarchicalUser : IUserUnixProfile
    {
        /// <summary>
        /// Hides the base Zone member with the hierarchical zone type; the base member still
        /// returns IZone.
        /// </summary>
        new IHierarchicalZone Zone { get; }
        IHierarchicalZoneComputer GetComputer();
        bool IsSecondary { get; }
        string Gecos { get; set; }
        /// <summary>
        /// Each settable field pairs with an Is*Defined flag. The flag says whether this profile
        /// sets the value itself rather than leaving it unset.
        /// </summary>
        bool IsUseAutoPrivateGroup { get; set; }
        bool IsUseAutoPrivateGroupDefined { get; set; }
        /// <summary>
        /// Effective* members give the value in force after parent zones are taken into account.
        /// Effective*Zone names the zone that supplied it.
        /// </summary>
        bool EffectiveIsUseAutoPrivateGroup { get; }
        bool IsEffectiveUseAutoPrivateGroupDefined { get; }
        bool IsNameDefined { get; set; }
        bool IsUidDefined { get; set; }
        bool IsPrimaryGroupDefined { get; set; }
        bool IsHomeDirectoryDefined { get; set; }
        bool IsGecosDefined { get; set; }
        bool IsShellDefined { get; set; }
        bool IsProfileStateDefined { get; set; }
        void InheritFromParent();
        /// <summary>
        /// ResolveEffectiveProfile fills the Effective* values. ResolveEffectiveRoles does the same
        /// for roles, either for a zone or for one computer.
        /// </summary>
        void ResolveEffectiveProfile();
        void ResolveEffectiveRoles(IHierarchicalZone zone);
        void ResolveEffectiveRoles(IHierarchicalZoneComputer computer);
        string EffectiveName { get; }
        long EffectiveUid { get; }
        string EffectiveShell { get; }
        string EffectiveHomeDirectory { get; }
        long EffectivePrimaryGroup { get; }
        string EffectiveGecos { get; }
        UserProfileState EffectiveProfileState { get; }
        bool IsEffectiveNameDefined { get; }
        bool IsEffectiveUidDefined { get; }
        bool IsEffectivePrimaryGroupDefined { get; }
        bool IsEffectiveHomeDirectoryDefined { get; }
        bool IsEffectiveShellDefined { get; }
        bool IsEffectiveGecosDefined { get; }
        bool IsEffectiveProfileStateDefined { get; }
        IHierarchicalZone EffectiveNameZone { get; }
        IHierarchicalZone EffectiveUidZone { get; }
        IHierarchicalZone EffectivePrimaryGroupZone { get; }
        IHierarchicalZone EffectiveGecosZone { get; }
        IHierarchicalZone EffectiveHomeDirectoryZone { get; }
        IHierarchicalZone EffectiveShellZone { get; }
        IHierarchicalZone EffectiveProfileStateZone { get; }
        /// <summary>
        /// User role assignments are kept apart from the effective ones, which
        /// GetEffectiveUserRoleAssignments returns.
        /// </summary>
        IRoleAssignment AddUserRoleAssignment();
        IRoleAssignments GetUserRoleAssignments();
        IRoleAssignment GetUserRoleAssignment(IRole role);
        IRoleAssignments GetEffectiveUserRoleAssignments();
    }
}
