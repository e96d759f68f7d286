using System;
using System.Threading;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Windows;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.SysTray
{
    /// <summary>
    /// The tray program: a tray icon on the desktop it starts on, the hotkey context on the main
    /// thread, and one more tray on its own desktop thread for each desktop it creates.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Log.Listeners.Add(new MailSlotTraceListener("InternalSysTray", "ZALMEVIK_DIRECTAUTHORIZE"));
            Log.LoggingLevel = AgentSettings.LoggingLevel;

            Application.ThreadException += (sender, e) => Zalmevik.Cfw.Windows.MessageBox.ShowGlobalExceptionDialog(e.Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (var context = new HotKeyContext())
            using (var tray = new TrayForm(Desktop.GetCurrentDesktopName()))
            {
                Application.Run(context);
            }
        }

        /// <summary>
        /// Starts a tray on the named desktop, on a thread of that desktop; the tray ends with the
        /// thread's message loop when its desktop is closed.
        /// </summary>
        public static void ShowTrayOnDesktop(string desktopName)
        {
            var thread = new DesktopThread(desktopName, RunTray);
            thread.Start(desktopName);
        }

        private static void RunTray(object data)
        {
            Application.Run(new TrayForm((string)data));
        }
    }
}
