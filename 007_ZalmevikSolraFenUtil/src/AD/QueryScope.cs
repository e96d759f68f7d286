using System;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// Where an access right applies: the object itself (Base), its children (OneLevel), the
    /// objects below them (Subtree). Flags, so an ACE's scope and a query's scope are combined
    /// and intersected bit by bit.
    /// </summary>
    [Flags]
    public enum QueryScope
    {
        None = 0,
        Base = 1,
        OneLevel = 2,
        Subtree = 4,
        ThisObjectOnly = Base,
        All = Base | OneLevel | Subtree,
    }
}
