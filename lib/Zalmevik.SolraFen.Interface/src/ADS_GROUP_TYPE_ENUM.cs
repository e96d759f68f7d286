using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// The ADSI group type flags, as the groupType attribute of a directory group stores them.
    /// </summary>
    [ComVisible(true)]
    public enum ADS_GROUP_TYPE_ENUM
    {
        ADS_GROUP_TYPE_GLOBAL_GROUP = 0x00000002,
        ADS_GROUP_TYPE_SECURITY_ENABLED = unchecked((int)0x80000000)
    }
}
