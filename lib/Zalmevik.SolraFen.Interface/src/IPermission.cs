using System;
using System.DirectoryServices;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// One access rule that a delegation task grants on a directory object.
    /// </summary>
    public interface IPermission
    {
        DirectoryEntry TargetObject { get; set; }
        AccessMask AccessMask { get; set; }
        AccessMode AccessMode { get; set; }
        InheritFlags InheritFlags { get; set; }
        Guid ObjectTypeGuid { get; set; }
        Guid InheritObjectTypeGuid { get; set; }
    }
}
