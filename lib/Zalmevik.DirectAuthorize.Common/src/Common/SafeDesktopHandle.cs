using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// A handle of a Windows desktop, closed with CloseDesktop.
    /// </summary>
    public class SafeDesktopHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeDesktopHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return CloseDesktop(handle);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseDesktop(System.IntPtr desktop);
    }
}
