using System;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// How a permission is inherited by the objects below its target.
    /// </summary>
    [Flags]
    public enum InheritFlags
    {
        None = 0,
    }
}
