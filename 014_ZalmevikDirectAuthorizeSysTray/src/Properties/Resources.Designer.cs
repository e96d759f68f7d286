namespace Zalmevik.DirectAuthorize.SysTray.Properties
{
    /// <summary>
    /// The tray program's strings, read from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("Zalmevik.DirectAuthorize.SysTray.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static string ConfirmCloseDesktop { get { return ResourceManager.GetString("ConfirmCloseDesktop", Culture); } }

        internal static string ConfirmForceCloseDesktop { get { return ResourceManager.GetString("ConfirmForceCloseDesktop", Culture); } }

        internal static string ErrorCloseDesktop { get { return ResourceManager.GetString("ErrorCloseDesktop", Culture); } }

        internal static string ErrorConfigureHotKeyAlreadyInUse { get { return ResourceManager.GetString("ErrorConfigureHotKeyAlreadyInUse", Culture); } }

        internal static string ErrorConfigureHotkey { get { return ResourceManager.GetString("ErrorConfigureHotkey", Culture); } }

        internal static string ErrorCreateNewDesktop { get { return ResourceManager.GetString("ErrorCreateNewDesktop", Culture); } }

        internal static string ErrorInitHotKey { get { return ResourceManager.GetString("ErrorInitHotKey", Culture); } }

        internal static string ErrorInitHotKeyAlreadyInUse { get { return ResourceManager.GetString("ErrorInitHotKeyAlreadyInUse", Culture); } }

        internal static string ErrorLoadDesktopRole { get { return ResourceManager.GetString("ErrorLoadDesktopRole", Culture); } }

        internal static string ErrorLoadRoles { get { return ResourceManager.GetString("ErrorLoadRoles", Culture); } }

        internal static string ErrorLoadRolesAgentIsNotRunning { get { return ResourceManager.GetString("ErrorLoadRolesAgentIsNotRunning", Culture); } }

        internal static string ErrorReauthentication { get { return ResourceManager.GetString("ErrorReauthentication", Culture); } }

        internal static string ErrorReauthenticationGeneral { get { return ResourceManager.GetString("ErrorReauthenticationGeneral", Culture); } }

        internal static string ErrorSwitchDesktop { get { return ResourceManager.GetString("ErrorSwitchDesktop", Culture); } }

        internal static string KeyAlphabet { get { return ResourceManager.GetString("KeyAlphabet", Culture); } }

        internal static string KeyAlt { get { return ResourceManager.GetString("KeyAlt", Culture); } }

        internal static string KeyControl { get { return ResourceManager.GetString("KeyControl", Culture); } }

        internal static string KeyFunction { get { return ResourceManager.GetString("KeyFunction", Culture); } }

        internal static string KeyNumber { get { return ResourceManager.GetString("KeyNumber", Culture); } }

        internal static string KeyPlus { get { return ResourceManager.GetString("KeyPlus", Culture); } }

        internal static string KeyShift { get { return ResourceManager.GetString("KeyShift", Culture); } }

        internal static string NewDesktopReauthenticateTitle { get { return ResourceManager.GetString("NewDesktopReauthenticateTitle", Culture); } }

        internal static string ReauthenticateCreateDesktopDesc { get { return ResourceManager.GetString("ReauthenticateCreateDesktopDesc", Culture); } }

        internal static string ReauthenticateSwitchDesktopDesc { get { return ResourceManager.GetString("ReauthenticateSwitchDesktopDesc", Culture); } }

        internal static string SwitchDesktopReauthenticateTitle { get { return ResourceManager.GetString("SwitchDesktopReauthenticateTitle", Culture); } }
    }
}
