/*
 * Entry point of the agent configuration tool, which picks one of three modes from the command
 * line. The configure switch opens the setup wizard, and the unconfigure switch stops the agent
 * service and removes its spool directory and settings. With neither switch, the agent control
 * panel opens. Both windowed modes run only for a domain user and otherwise show an error. Logging
 * and the global exception handlers are set up before any mode runs, so failures from each mode
 * reach the log and an exception dialog.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Zalmevik.Cfw.Windows;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.Cfw;
using System.IO;
using System.Threading;
using MessageBox = Zalmevik.Cfw.Windows.MessageBox;

namespace Zalmevik.DirectAudit.Configuration
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for its COM-based features, such as
        /// common dialogs.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Add the handler to handle the un handled exception, all kinds of UI thread excpetion.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // ThreadException covers exceptions thrown on the UI thread inside
                // Application.Run, and UnhandledException covers other threads. Both are attached
                // before any message loop starts.
                Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                MailSlotTraceListener mailTraceListener = new MailSlotTraceListener("Agent configuration", "ZALMEVIK_DIRECTAUDIT");

                Zalmevik.Cfw.Log.Listeners.Add(mailTraceListener);                              
                // The level is set before the first Verbose call below, so that call is already
                // filtered by the agent's configured level.
                Zalmevik.Cfw.Log.LoggingLevel = Zalmevik.DirectAudit.Common.Logic.AgentSettings.LoggingLevel;
                Zalmevik.Cfw.Log.Verbose("agent configuration start, args = {0}", string.Join(" ", args));               

                Zalmevik.Cfw.Arguments parsedArgs = new Zalmevik.Cfw.Arguments(args, null);                
                // A non-null lookup counts as the switch being present. Configure is tested first,
                // so it wins if both switches are given.
                if (null != parsedArgs["configure"])
                {
                    if (Validation.IsDomainUser())
                    {
                        Zalmevik.Cfw.Log.Verbose("launch agent configuration wizard");
                        Application.Run(new ConfigureApplication());                                                    
                    }
                    else
                    {
                        Zalmevik.Cfw.Log.Error("It is not logging in as a domain user, do not show agent configuration wizard.");
                        MessageBox.ShowError(global::Zalmevik.DirectAudit.Configuration.Properties.Resources.NOT_IN_DOMAIN_ERROR);
                    }
                }                
                else if (null != parsedArgs["unconfigure"])
                {                    
                    Zalmevik.Cfw.Log.Verbose("launch agent configuration wizard in uninstall mode");
                    // Unlike the other modes, this path has no domain-user check and starts no
                    // message loop.
                    UnconfigureAgent();
                }
                else
                {
                    if (Validation.IsDomainUser())
                    {
                        Zalmevik.Cfw.Log.Verbose("launch agent control panel");
                        Application.Run(new Dialogs.AgentControlPanel());
                    }
                    else
                    {
                        Zalmevik.Cfw.Log.Error("It is not logging in as a domain user, do not show agent control panel.");
                        MessageBox.ShowError(global::Zalmevik.DirectAudit.Configuration.Properties.Resources.NOT_IN_DOMAIN_ERROR);
                    }
                }

                Zalmevik.Cfw.Log.Verbose("agent configuration done");
            }
            catch (Exception e)
            {
                Zalmevik.Cfw.Log.Error("No permission to run agent configuration:\n{0}", e);
                MessageBox.ShowGlobalExceptionDialog(e);
            }
        }

        /// <summary>
        /// Stops the service before deleting its spool directory and then its settings. Only
        /// ZalmevikException is caught here, so any other exception falls through to the catch in
        /// Main.
        /// </summary>
        private static void UnconfigureAgent()
        {
            try
            {
                Service service = new Service(AgentSettings.ServiceName);
                service.CustomStop();

                try
                {
                    // A null or empty spool path skips deletion. Otherwise the tree is deleted
                    // recursively, and IO or access failures are only logged.
                    if (!string.IsNullOrEmpty(AgentSettings.SpoolDir))
                    {
                        Directory.Delete(AgentSettings.SpoolDir, true);
                    }
                }
                catch (IOException ex)
                {
                    Zalmevik.Cfw.Log.Error("Failed to delete spool directory {0}, error={1}", AgentSettings.SpoolDir, ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Zalmevik.Cfw.Log.Error("Failed to delete spool directory {0}, error={1}", AgentSettings.SpoolDir, ex.Message);
                }

                // The settings are still deleted when the spool directory could not be removed.
                AgentSettings.Delete();
            }
            catch (ZalmevikException err)
            {
                Zalmevik.Cfw.Log.Error("Error occurs when unconfigure the agent, error={0}", err);
            }            
        }


        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            if (null != e.Exception)
            {
                MessageBox.ShowGlobalExceptionDialog(e.Exception);
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception error;
            // ExceptionObject may be an object that is not an Exception, and no dialog is shown
            // for it.
            error = e.ExceptionObject as Exception;
            if (null != error)
            {
                MessageBox.ShowGlobalExceptionDialog(error);
            }
        }
    }
}
