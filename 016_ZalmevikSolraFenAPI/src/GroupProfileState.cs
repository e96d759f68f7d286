using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The state of a UNIX group profile, with the values of UserProfileState.
    /// </summary>
    [ComVisible(true)]
    public enum GroupProfileState
    {
        Enable = 0x01,
        Disable = 0x02,
        Remove = 0x03
    }
}
