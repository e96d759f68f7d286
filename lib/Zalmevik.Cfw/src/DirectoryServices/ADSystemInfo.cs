using System;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The ADSystemInfo COM class of Windows, which tells this computer's directory names.
    /// </summary>
    public static class ADSystemInfo
    {
        public static readonly Guid Clsid = new Guid("50B6327F-AFD1-11D2-9CB9-0000F87A369E");
    }
}
