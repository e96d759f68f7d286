namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The service whose log settings the agent follows.
    /// </summary>
    public static class LogSettings
    {
        public const string ServiceName = DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT;
    }
}
