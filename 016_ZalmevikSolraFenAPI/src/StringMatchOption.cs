/*
 * Sets how a criteria string is compared: exact, contains, prefix or suffix.
 */
namespace Zalmevik.SolraFen.API
{
    public enum StringMatchOption
    {
        ExactMatch = 0x00,
        Contains = 0x01,
        StartsWith = 0x02,
        EndsWith = 0x03
    }
}
