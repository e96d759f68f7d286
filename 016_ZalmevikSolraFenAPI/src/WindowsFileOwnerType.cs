/*
 * Kind of file owner a criterion names: a SID, a local group or a local user.
 */
namespace Zalmevik.SolraFen.API
{
    public enum WindowsFileOwnerType
    {
        Sid = 0x00,
        LocalGroup = 0x01,
        LocalUser = 0x02
    }
}
