using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A UNIX group profile in a hierarchical zone: its own values and the values it inherits from parent zones.
    /// </summary>
    [ComVisible(true)]
    public interface IHierarchicalGroup : IGroupUnixProfile
    {
        new IHierarchicalZone Zone { get; }
        IHierarchicalZoneComputer GetComputer();
        bool IsNameDefined { get; set; }
        bool IsGidDefined { get; set; }
        bool IsMembershipRequiredDefined { get; set; }
        bool IsProfileStateDefined { get; set; }
        bool IsMembersDefined { get; set; }
        void InheritFromParent();
        void ResolveEffectiveProfile();
        string EffectiveName { get; }
        long EffectiveGid { get; }
        bool EffectiveIsMembershipRequired { get; }
        GroupProfileState EffectiveProfileState { get; }
        string[] EffectiveMembers { get; }
        bool IsEffectiveNameDefined { get; }
        bool IsEffectiveGidDefined { get; }
        bool IsEffectiveIsMembershipRequiredDefined { get; }
        bool IsEffectiveProfileStateDefined { get; }
        bool IsEffectiveMembersDefined { get; }
    }
}
