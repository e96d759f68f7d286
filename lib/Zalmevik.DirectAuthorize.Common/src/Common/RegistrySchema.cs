namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The registry keys of the authorization agent and its tools.
    /// </summary>
    public static class RegistrySchema
    {
        public static class Agent
        {
            public const string AGENT_REG_KEY = @"Software\Zalmevik\DirectAuthorize\Agent";
        }
    }
}
