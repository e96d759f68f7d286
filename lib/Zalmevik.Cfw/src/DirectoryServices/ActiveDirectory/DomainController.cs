using Microsoft.Win32;

namespace Zalmevik.Cfw.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// Facts about domain controllers.
    /// </summary>
    public static class DomainController
    {
        /// <summary>
        /// True on a domain controller (product type LanmanNT).
        /// </summary>
        public static bool IsLocalMachineDomainController()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
                return key != null && string.Equals(key.GetValue("ProductType") as string, "LanmanNT", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
