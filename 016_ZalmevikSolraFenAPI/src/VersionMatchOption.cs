/*
 * Sets how a version string is compared: equal, at most, or at least.
 */
namespace Zalmevik.SolraFen.API
{
    public enum VersionMatchOption
    {
        EqualTo = 0x00,
        EarlierThanOrEqualTo = 0x01,
        LaterThanOrEqualTo = 0x02
    }
}
