namespace Zalmevik.SolraFen.API.Searcher
    {
    using System;

    /// <summary>
    /// User profile types
    /// </summary>
    [Flags]
    public enum UserProfileTypes
        {
        /// <summary>
        /// Primary profile
        /// </summary>
        Primary = 0x00000001,

        /// <summary>
        /// Secondary profile
        /// </summary>
        Secondary = 0x00000002,

        /// <summary>
        /// All profile (primary, secondary)
        /// </summary>
        All = Primary | Secondary,
        }
    }
