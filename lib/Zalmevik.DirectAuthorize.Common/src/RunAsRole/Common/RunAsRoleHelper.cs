using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Common.UI;

namespace Zalmevik.DirectAuthorize.RunAsRole.Common
{
    /// <summary>
    /// Runs an application under a role: the first argument names the application, the others are
    /// its arguments. Asks the agent for the roles the user may use for it on the current desktop,
    /// lets the user pick one in RunAsRoleDialog, and has the agent run it, asking for credentials
    /// again when the role requires re-authentication. Errors go to a message box, or to the
    /// console's error stream when isConsole is set.
    /// </summary>
    public class RunAsRoleHelper
    {
        private const string Title = "Run As Role";

        private readonly string[] m_args;
        private readonly bool m_isConsole;

        public RunAsRoleHelper(string[] args, bool isConsole)
        {
            m_args = args ?? new string[0];
            m_isConsole = isConsole;
        }

        /// <summary>
        /// Returns 0 when the application was started, 1 otherwise.
        /// </summary>
        public int Run()
        {
            if (m_args.Length == 0 || string.IsNullOrEmpty(m_args[0]))
            {
                ShowError("Usage: RunAsRoleDialog application [arguments]");
                return 1;
            }

            string application = m_args[0];
            string arguments = JoinArguments(m_args.Skip(1));
            List<Role> roles;
            List<Role> networkRoles;
            bool isLocalUser;
            string desktopName;
            try
            {
                desktopName = Desktop.GetCurrentDesktopName();
                Client.GetRolesForApplication(application, arguments, desktopName, out roles, out networkRoles, out isLocalUser);
            }
            catch (Exception e)
            {
                Log.Error("Failed to get the roles for {0}: {1}", application, e);
                ShowError(SafeFormat.Format("Failed to get the roles for '{0}': {1}", application, e.Message));
                return 1;
            }

            using (var dialog = new RunAsRoleDialog(roles, networkRoles, isLocalUser, null))
            {
                dialog.Text = SafeFormat.Format("{0} - {1}", Title, Path.GetFileName(application));
                dialog.OKClick += (sender, e) => e.Cancel = !RunApplication(dialog, application, arguments, desktopName);
                return dialog.ShowDialog() == DialogResult.OK ? 0 : 1;
            }
        }

        /// <summary>
        /// Quotes each argument that holds a space or is empty, so the agent sees the same split.
        /// </summary>
        public static string JoinArguments(IEnumerable<string> args)
        {
            return string.Join(" ", args.Select(a => a.Length == 0 || a.IndexOfAny(new[] { ' ', '\t' }) >= 0 ? "\"" + a + "\"" : a));
        }

        private bool RunApplication(RunAsRoleDialog dialog, string application, string arguments, string desktopName)
        {
            byte[] encryptedPassword = null;
            byte[] encryptedSessionKey = null;
            byte[] iv = null;
            string sessionId = string.Empty;
            while (true)
            {
                try
                {
                    int processId = Client.RunApplication(application, arguments, desktopName, Environment.CurrentDirectory,
                        dialog.SelectedLocalRoleReference, dialog.SelectedNetworkRoleReferences, dialog.MapNetworkDrives,
                        encryptedPassword, encryptedSessionKey, iv, sessionId);
                    Log.Verbose("Started {0} as process {1}", application, processId);
                    return true;
                }
                catch (AuthenticationFailureException ex)
                {
                    using (var package = RunAsRoleDialog.AskForCredentials(ex, (AuthenticationType)ex.AuthType, Title,
                        SafeFormat.Format("The role requires you to authenticate again to run '{0}'.", application), dialog, dialog.TopMost))
                    {
                        if (package == null)
                            return false;
                        encryptedPassword = AuthenticationPackage.EncryptAuthPackage(package, ex.IV, ex.PublicKeyExponent, ex.PublicKeyModulus, out encryptedSessionKey);
                    }
                    iv = ex.IV;
                    sessionId = ex.SessionId;
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to run {0}: {1}", application, ex);
                    ShowError(SafeFormat.Format("Failed to run '{0}': {1}", application, ex.Message));
                    return false;
                }
            }
        }

        private void ShowError(string message)
        {
            if (m_isConsole)
                Console.Error.WriteLine(message);
            else
                Zalmevik.Cfw.Windows.MessageBox.ShowWarning(message);
        }
    }
}
