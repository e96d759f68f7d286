namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Use by IZone.Licenses object to categorize the type of a license
    /// </summary>
    public enum LicenseCategory
    {
        /// <summary>
        /// Zero default when no category was set.
        /// </summary>
        NotDefined = 0,

        Computer,
        Application,
        Evaluation
    } ;
}
