using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The file type an application filter asks for.
    /// </summary>
    [Serializable]
    public enum FileType
    {
        Unknown,
        Exe,
        Bat,
        Cmd,
        Com,
        Cpl,
        Msc,
        Msi,
        Msp,
        Ps1,
        Vbs,
        Wsf
    }
}
