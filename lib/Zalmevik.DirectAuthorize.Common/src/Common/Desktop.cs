using System;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Windows desktops of a session.
    /// </summary>
    public class Desktop
    {
        /// <summary>
        /// Privileged desktops need the desktop and session support of Windows Vista and later.
        /// </summary>
        public static bool IsPrivilegeDesktopSupported()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
        }
    }
}
