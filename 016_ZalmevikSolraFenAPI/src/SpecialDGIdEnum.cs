namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Primary group IDs with a special meaning. AutoPrivateGroup is the bit pattern of
    /// UserUnixProfile.GID_AUTO_PRIVATE read as a signed 32-bit GID: the user's primary group is
    /// a private group of its own.
    /// </summary>
    internal enum SpecialDGIdEnum
    {
        AutoPrivateGroup = unchecked((int)0x80000000),
    }
}
