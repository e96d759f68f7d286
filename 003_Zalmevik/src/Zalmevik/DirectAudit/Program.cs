#define CODE_ANALYSIS

using System;
using System.Security.Principal;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.DirectAudit.Common.Logic;

namespace Zalmevik.DirectAudit
{
    /// <summary>
    /// DirectAudit Notification logon scripts
    /// </summary>
    static class Program
    {
        private static readonly string ScriptFilename = @"\system32\GroupPolicy\User\Scripts\scripts.ini";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Exactly one argument, the command, is accepted; any other count exits silently with
            // nothing logged.
            if (args.Length != 1)
            {
                return;
            }

            // turn off MessageBox from debug.Assert
            foreach (System.Diagnostics.TraceListener lis in System.Diagnostics.Debug.Listeners)
            {
                // Without this, a failed Debug.Assert would show a dialog and block an unattended
                // logon.
                if (lis is System.Diagnostics.DefaultTraceListener)
                    (lis as System.Diagnostics.DefaultTraceListener).AssertUiEnabled = false;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Use the DirectAudit agent's log files for notification output
            MailSlotTraceListener traceListener = new MailSlotTraceListener("Agent", "ZALMEVIK_DIRECTAUDIT");
            // The listener is added before the first Log call, so every message from this run
            // reaches the agent log.
            Log.Listeners.Add(traceListener);
            Log.LoggingLevel = AgentSettings.LoggingLevel;
            Event.EventSource = "Notification";

            // args[0] should be the command	
            Log.Verbose("Notification is started. Param " + args[0].ToLower());

            // If the command is display, display the popup	
            if (args[0].ToLower() == Popup)
            {
                AuditedUserHelper helper = new AuditedUserHelper();

                WindowsIdentity token = null;
                try
                {
                    // If the identity cannot be read, token stays null and UserIsAudited decides
                    // what a null token means.
                    token = WindowsIdentity.GetCurrent();
                }
                catch(Exception ex)
                {
                    Log.Verbose("Failed to check session token - Exception: {0}", ex);
                }

                if (helper.UserIsAudited(token))
                {
                    Notification notification = new Notification();

                    // The form is run only when it loaded its content; otherwise the process exits
                    // without showing anything.
                    if (notification.Initalized)
                    {
                        Application.Run(notification);
                    }
                }
            }
            //	Otherwise, perform the operation relating to a logon script	
            else
            {
                // The path is the machine's user logon script configuration file under the Windows
                // directory.
                LogonScript logonScript = new LogonScript(Environment.GetEnvironmentVariable("SYSTEMROOT") + ScriptFilename);

                // The script has been added to the logon, add specific popup policy entries
                if (args[0].ToLower() == AddConfig)
                {
                    logonScript.AddPopupScriptEntries();
                }
                //	If the user config extension is removed, remove all the script entries	
                else if (args[0].ToLower() == RemoveConfig)
                {
                    logonScript.RemovePopupScriptEntries();
                }
            }
        }

        static readonly string AddConfig = "addconfig";
        static readonly string Popup = "cdapopup";
        static readonly string RemoveConfig = "removeconfig";
    }
}
