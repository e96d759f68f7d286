namespace Zalmevik.SolraFen.API.EffectiveUsers
    {
    /// <summary>
    /// Identifies the type of platform/computer.
    /// </summary>
    public enum ManagedComputerType
        {
        /// <summary>
        /// Indicates a typical unix computer.
        /// </summary>
        Unix = 0x00,

        /// <summary>
        /// Indicates a typical windows computer.
        /// </summary>
        Windows = 0x01
        }
    }
