using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The kind of a computer in a hierarchical zone.
    /// </summary>
    [ComVisible(true)]
    public enum ComputerType
    {
        Unix = 0,
        UnixZone = 1,
        Windows = 2
    }
}
