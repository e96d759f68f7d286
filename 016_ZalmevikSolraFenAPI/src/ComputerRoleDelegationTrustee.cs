using System.Security.Principal;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// <para>Former arguments which represent a delegation trustee, e.g. user, group or computer. But these 
    /// trustees are added to computer role, they will get tasks assigned to this computer role. </para>
    /// </summary>
    public class ComputerRoleDelegationTrustee : DelegationTrustee
    {
        /// <summary>
        /// A trustee added to a computer role receives the tasks assigned to that role;
        /// ComputerRoleTask holds those tasks.
        /// </summary>
        public ComputerRoleDelegationTrustee() { }
        public ComputerRoleDelegationTasks ComputerRoleTask { get; set; }
    }

    /// <summary>
    /// <para>Former arguments which represent a effective trustee which got tasks from a computer role, , e.g. user, group or computer. </para>
    /// </summary>
    public class ComputerRoleDelegationEffectiveTrustee : DelegationEffectiveTrustee
    {
        /// <summary>
        /// An effective trustee is one that got its tasks from a computer role rather than being
        /// added to it directly.
        /// </summary>
        public ComputerRoleDelegationEffectiveTrustee() { }
        public ComputerRoleDelegationTasks ComputerRoleTask { get; set; }
    }
}
