namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The names of the product's services.
    /// </summary>
    public static class DirectoryNames
    {
        public const string DIRECTAUTHORIZE_SERVICE_AGENT = "dzagent";
    }
}
