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

        /// <summary>
        /// The current user's desktop settings (HKEY_CURRENT_USER); a policy value of the same key
        /// under Software\Policies wins. The defaults let the create-desktop dialog ask.
        /// </summary>
        public static class Desktop
        {
            public const string DESKTOP_KEY = @"Software\Zalmevik\DirectAuthorize\Desktop";
            public const string NETWORK_ROLE_KEY = DESKTOP_KEY + @"\NetworkRoles";

            public const string DESTKOP_LOCAL_ROLE_DEFAULT = "DefaultLocalRole";
            public const string DESTKOP_LOCAL_ROLE_DEFAUL_GP = "DefaultLocalRole";
            public const string DESTKOP_LOCAL_ROLE_DEFAULT_DEFAULT = "";

            public const string ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT = "AllowDefaultLocalRole";
            public const string ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT_GP = "AllowDefaultLocalRole";
            public const bool ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT_DEFAULT = false;

            public const string ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT = "AllowDefaultNetworkRoles";
            public const string ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT_GP = "AllowDefaultNetworkRoles";
            public const bool ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT = false;

            public const string DESTKOP_USE_RESTRICTED_TOKEN_DEFAULT = "UseRestrictedToken";
            public const string DESTKOP_USE_RESTRICTED_TOKEN_DEFAULT_GP = "UseRestrictedToken";
            public const bool DESTKOP_USE_RESTRICTED_TOKEN_DEFAULT_DEFAULT = true;

            public const string DESTKOP_MAPNETWORKDRIVES_DEFAULT = "MapNetworkDrives";
            public const string DESTKOP_MAPNETWORKDRIVES_DEFAULT_GP = "MapNetworkDrives";
            public const bool DESTKOP_MAPNETWORKDRIVES_DEFAULT_DEFAULT = false;

            // The network roles are numbered values NetworkRole1, NetworkRole2, ... of NETWORK_ROLE_KEY.
            public const string DESTKOP_NETWORK_ROLE_DEFAULT_PREFIX = "NetworkRole";
            public const string DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT = "";
        }
    }
}
