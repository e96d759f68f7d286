using System;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// How a computer is joined, as its agent records it; flags, so a search may ask for several modes at once.
    /// </summary>
    [ComVisible(true)]
    [Flags]
    public enum ComputerZoneMode
    {
        Unknown = 0,
        Zoned = 0x01,
        Workstation = 0x02,
        Express = 0x04,
        NullZone = 0x08
    }
}
