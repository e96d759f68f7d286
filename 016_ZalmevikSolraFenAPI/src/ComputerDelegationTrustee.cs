using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.API.DALRIVIK50;
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Trustee that carries a computer-level delegation task alongside the base trustee data.
    /// </summary>
    public class ComputerDelegationTrustee : DelegationTrustee
    {
        public ComputerDelegationTrustee() : base()
        {

        }

        public ComputerDelegationTasks ComputerTask { get; set; }
    }

    /// <summary>
    /// Effective-trustee counterpart that also records which computer task applies.
    /// </summary>
    public class ComputerDelegationEffectiveTrustee : DelegationEffectiveTrustee
    {
        public ComputerDelegationEffectiveTrustee() : base()
        {

        }

        public ComputerDelegationTasks ComputerTask { get; set; }
    }
}
