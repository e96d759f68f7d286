using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The attributes of a group in a token (SE_GROUP_* of the Windows API).
    /// </summary>
    [Serializable]
    [Flags]
    public enum GroupAttributes : uint
    {
        Mandatory = 0x1,
        EnabledByDefault = 0x2,
        Enabled = 0x4,
        Owner = 0x8,
        UseForDenyOnly = 0x10,
        Integrity = 0x20,
        IntegrityEnabled = 0x40,
        Resource = 0x20000000,
        LogonId = 0xC0000000
    }
}
