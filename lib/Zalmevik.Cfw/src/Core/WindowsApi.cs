using System;
using System.Runtime.InteropServices;

namespace Zalmevik.Cfw.Core
{
    /// <summary>
    /// Wrappers of Windows API calls.
    /// </summary>
    public static class WindowsApi
    {
        private const int ERROR_FILE_NOT_FOUND = 2;

        /// <summary>
        /// Waits up to timeout for an instance of the local pipe; true when no pipe of that name
        /// exists by then.
        /// </summary>
        public static bool NamedPipeDoesNotExist(string pipeName, TimeSpan timeout)
        {
            if (WaitNamedPipe(@"\\.\pipe\" + pipeName, (uint)timeout.TotalMilliseconds))
            {
                return false;
            }
            return Marshal.GetLastWin32Error() == ERROR_FILE_NOT_FOUND;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WaitNamedPipe(string name, uint timeout);
    }
}
