namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    /// <summary>
    /// Whether a stored credential covers a whole forest or one domain.
    /// </summary>
    public enum CredentialScope
    {
        Forest,
        Domain,
    }
}
