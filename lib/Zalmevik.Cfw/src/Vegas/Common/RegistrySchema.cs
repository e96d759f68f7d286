namespace Zalmevik.Cfw.Vegas.Common
{
    /// <summary>
    /// Registry keys and value names of the product's settings and policies.
    /// </summary>
    public static class RegistrySchema
    {
        public static class Common
        {
            public const string COMMON_KEY = @"Software\Policies\Zalmevik\DirectAudit\Common";
            public const string INSTALLATION_GUID = "InstallationGuid";
        }
    }
}
