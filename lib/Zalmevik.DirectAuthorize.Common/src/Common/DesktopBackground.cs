using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The wallpaper of the calling thread's desktop.
    /// </summary>
    public static class DesktopBackground
    {
        private const uint SPI_SETDESKWALLPAPER = 0x14;
        private const uint SPIF_SENDCHANGE = 0x2;

        /// <summary>
        /// Applies the user's wallpaper setting again.
        /// </summary>
        public static void RefreshBackground()
        {
            string wallpaper;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                wallpaper = key == null ? string.Empty : key.GetValue("Wallpaper") as string ?? string.Empty;
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, wallpaper, SPIF_SENDCHANGE);
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(uint action, uint param, string value, uint winIni);
    }
}
