using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Where a UNIX group profile is stored, with the values of UserUnixProfileType.
    /// </summary>
    [ComVisible(true)]
    public enum GroupUnixProfileType
    {
        Zalmevik = 0,
        Sfu = 1,
        Local = 3
    }
}
