namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Search filters the programs use often.
    /// </summary>
    public static class SearchFilters
    {
        public static SearchFilter HasUserPrincipalName(string userPrincipalName)
        {
            return SearchFilter.EqualityMatch(AttributeType.UserPrincipalName, userPrincipalName);
        }
    }
}
