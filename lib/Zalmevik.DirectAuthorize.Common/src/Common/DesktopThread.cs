using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// A thread that runs a procedure on a given desktop (SetThreadDesktop), as window and input
    /// functions act on the desktop of the calling thread.
    /// </summary>
    public class DesktopThread
    {
        private readonly string m_desktopName;
        private readonly Action<object> m_procedure;
        private Thread m_thread;

        public DesktopThread(string desktopName, Action<object> procedure)
        {
            m_desktopName = desktopName;
            m_procedure = procedure;
        }

        public void Start(object data)
        {
            m_thread = new Thread(() => Run(data)) { IsBackground = true, Name = "Desktop " + m_desktopName };
            // Windows Forms run on it (the tray of a new desktop).
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
        }

        public void StartAndWait(object data)
        {
            Start(data);
            m_thread.Join();
        }

        private void Run(object data)
        {
            try
            {
                using (var desktop = Desktop.Open(m_desktopName))
                {
                    if (!SetThreadDesktop(desktop.DangerousGetHandle()))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    m_procedure(data);
                }
            }
            catch (Exception e)
            {
                Zalmevik.Cfw.Log.Error("Procedure on desktop {0} failed: {1}", m_desktopName, e);
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetThreadDesktop(IntPtr desktop);
    }
}
