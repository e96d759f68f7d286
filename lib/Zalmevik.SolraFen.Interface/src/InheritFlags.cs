using System;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// How a permission is inherited by the objects below its target, as the inheritance bits of
    /// an access control entry.
    /// </summary>
    [Flags]
    public enum InheritFlags
    {
        None = 0,
        ObjectInherit = 0x1,
        ContainerInherit = 0x2,
        InheritOnly = 0x8,
    }
}
