/*
 * Starts the GUI run-as-role process. It sends log output to a mailslot listener, applies the
 * logging level and ignored domains from agent settings, and installs handlers that show unhandled
 * exceptions in a global dialog. It then sets up Windows Forms rendering and passes the
 * command-line arguments to a helper whose Run does the work.
 */
using System;
using System.Windows.Forms;
using Zalmevik.DirectAuthorize.RunAsRole.Common;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;
using System.Threading;
using Zalmevik.Cfw.Windows;

namespace Zalmevik.DirectAuthorize.RunAsRoleDialog
{
    static class Program
    {
        [STAThread]
        static void Main(string[] commandLineArgs)
        {
            MailSlotTraceListener mailslotlogger = new MailSlotTraceListener("InternalRunAsRole", "ZALMEVIK_DIRECTAUTHORIZE");
            Log.Listeners.Add(mailslotlogger);

            Log.LoggingLevel = AgentSettings.LoggingLevel;
            Zalmevik.Cfw.DirectoryServices.ActiveDirectory.ADForest.IgnoredDomains = AgentSettings.IgnoredDomains;

            // Both handlers are hooked before any form exists, so UI-thread exceptions and those
            // from other threads are caught.
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Application.EnableVisualStyles();
            // This must run before any window is created, or Windows Forms throws.
            Application.SetCompatibleTextRenderingDefault(false);

            Log.Verbose("RunAsRole(Gui) command line args: {0}", string.Join(" ", commandLineArgs));

            RunAsRoleHelper helper = new RunAsRoleHelper(commandLineArgs, false);
            helper.Run();
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            if (e.Exception == null) return;

            Zalmevik.Cfw.Windows.MessageBox.ShowGlobalExceptionDialog(e.Exception);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; the cast then yields null and nothing is
            // shown.
            Exception ex = e.ExceptionObject as Exception;

            if (ex == null) return;

            Zalmevik.Cfw.Windows.MessageBox.ShowGlobalExceptionDialog(ex);
        }
    }
}
