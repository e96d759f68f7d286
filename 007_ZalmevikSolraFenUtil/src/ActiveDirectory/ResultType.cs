namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    /// <summary>
    /// Outcome of resolving one SID.
    /// </summary>
    public enum ResultType
    {
        Success,
        NotFound,
        Error,
    }
}
