namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// An LDAP filter built by SearchFilter; GetFilter returns its RFC 4515 text.
    /// </summary>
    public interface ISearchFilter
    {
        string GetFilter();
    }
}
