namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// Whether a permission grants or denies its access mask.
    /// </summary>
    public enum AccessMode
    {
        Allow = 1,
        Deny = 3,
    }
}
