namespace Zalmevik.SolraFen.API
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Describes the different states of a user unix profile
    /// </summary>
    [
    ComVisible(true)
    ]
    public enum UserProfileState
    {
        /// <summary>
        /// Unix profile is enable
        /// </summary>
        Enable = 0x01,

        /// <summary>
        /// Unix profile is disable
        /// </summary>
		Disable = 0x02,

        /// <summary>
        /// Unix profile has to be removed
        /// </summary>
        Remove = 0x03,
    } ;
}
