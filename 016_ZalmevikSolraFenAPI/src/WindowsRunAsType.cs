/*
 * Identity a right runs as: Self (0), a User (1) or a Group (2).
 */
namespace Zalmevik.SolraFen.API
{
    public enum WindowsRunAsType
    {
        Self = 0x00,

        User = 0x01,

        Group = 0x02,
    }
}
