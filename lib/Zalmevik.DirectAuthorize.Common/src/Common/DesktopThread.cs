using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// A thread that runs its work on a named desktop of this session (windows it creates belong
    /// to that desktop). A desktop that can't be opened ends the thread with a logged error.
    /// </summary>
    public class DesktopThread
    {
        private const uint GENERIC_ALL = 0x10000000;

        private readonly string m_desktopName;
        private readonly ParameterizedThreadStart m_start;
        private readonly Thread m_thread;

        public DesktopThread(string desktopName, ParameterizedThreadStart start)
        {
            m_desktopName = desktopName;
            m_start = start;
            m_thread = new Thread(Run) { IsBackground = true, Name = "Desktop " + desktopName };
            m_thread.SetApartmentState(ApartmentState.STA);
        }

        public void Start(object data)
        {
            m_thread.Start(data);
        }

        private void Run(object data)
        {
            try
            {
                IntPtr desktop = NativeMethods.OpenDesktop(m_desktopName, 0, false, GENERIC_ALL);
                if (desktop == IntPtr.Zero || !NativeMethods.SetThreadDesktop(desktop))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    m_start(data);
                }
                finally
                {
                    NativeMethods.CloseDesktop(desktop);
                }
            }
            catch (Exception e)
            {
                Log.Error("Thread on desktop {0} failed: {1}", m_desktopName, e);
            }
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern IntPtr OpenDesktop(string desktop, uint flags, bool inherit, uint desiredAccess);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool SetThreadDesktop(IntPtr desktop);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool CloseDesktop(IntPtr desktop);
        }
    }
}
