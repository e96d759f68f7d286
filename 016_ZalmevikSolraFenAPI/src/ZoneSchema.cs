namespace Zalmevik.SolraFen.API
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Numeric values are not in version order; compare schemas by name, not by size.
    /// </summary>
    [ComVisible(true)]
    public enum ZoneSchema
    {
        /// <summary>
        /// Values are stored data; keep each existing number unchanged.
        /// </summary>
        Unknown                        = -1,
        Dynamic_Schema_1_0             = 0,
        Dynamic_Schema_2_0             = 1,
        Dynamic_Schema_3_0             = 6,
        Dynamic_Schema_5_0             = 8,
        SFU_3_0                        = 2,
        SFU_3_0_V5                     = 10,
        DALRIVIK_RFC_2307                   = 5,
        DALRIVIK_RFC_2307_2                 = 7,      // release of eccerrata in January 2009
        DALRIVIK_RFC_2307_3                 = 9,      // new release of zone schema mmc with SFU 3.5

    }
}
