using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Common.UI;
using Zalmevik.DirectAuthorize.SysTray.Properties;

namespace Zalmevik.DirectAuthorize.SysTray
{
   /// <summary>
   /// Operations relating to custom desktop
   /// </summary>
   public class Desktops
   {
      #region Private fields
      /// <summary>
      /// Separator for multiple values
      /// </summary>
      private const string Separator = ",";

      /// <summary>
      /// Explorer name
      /// </summary>
      private const string ExplorerWithExt = "explorer.exe";

      private const int NO_ERROR = 0;
      private const int ERROR_BAD_NETPATH = 53;
      #endregion

      /// <summary>
      /// Private constructor; the class is used only through its static members.
      /// </summary>
      private Desktops() 
      {
      }

      /// <summary>
      /// All desktops
      /// </summary>
      private static readonly Dictionary<string, DesktopInfo> g_desktops = new Dictionary<string, DesktopInfo>();

      /// <summary>
      /// Get desktop names
      /// </summary>
      /// <returns>list of desktop names</returns>
      public static List<string> GetDesktopNames()
      {
         // On a failed query, names may already hold entries added before the failure, and the
         // fallback appends after them.
         List<string> names = new List<string>();
         List<DesktopInfo> desktops = new List<DesktopInfo>();
         try
         {
            // Connection to the dzagent service
            Client.GetAllDesktops(out desktops);
            foreach (DesktopInfo d in desktops)
            {
               Log.Verbose("Got desktop info from dzagent: {0}", d);
               names.Add(d.DesktopName);
            }
         }
         catch(Exception ex)
         {
            Log.Error("Failed to retrieve the desktop list from dzagent: {0}", ex.Message);
            // If failed to load info from dzagent for some reason, always show at least "Default" and current desktop
            names.Add(Desktop.DefaultDesktopName);
            string currentName = Desktop.GetCurrentDesktopName();
            Log.Verbose("Current desktop: {0}", currentName);
            // Case-insensitive compare keeps "Default" from being listed twice when the current
            // desktop is the default one.
            if (!currentName.Equals(Desktop.DefaultDesktopName, StringComparison.OrdinalIgnoreCase))
            	names.Add(currentName);
         }

         return names;
      }

      /// <summary>
      /// Get desktop roles
      /// </summary>
      /// <param name="desktopRoles">available desktop roles</param>
      /// <param name="networkRoles">available network roles</param>
      /// <param name="isLocalUser">current user is local</param>
      public static void GetRoles(out List<Role> desktopRoles, out List<Role> networkRoles, out bool isLocalUser)
      {
         Client.GetDesktopRoles(out desktopRoles, out networkRoles, out isLocalUser);
      }

      /// <summary>
      /// Create a new desktop
      /// </summary>
      /// <param name="desktopName">name of the desktop</param>
      /// <param name="roleReference">local role</param>
      /// <param name="networkRoleReferences">network role</param>
      /// <param name="useRestrictedToken">use restricted token</param>
      /// <param name="encryptedPassword">password for decrypt role</param>
      /// <param name="encryptedSessionKey">session key for decrypt role</param>
      /// <param name="iv">IV for decrypt role</param>
      /// <param name="mapNetworkDrives">Indicate whether remap network drives.</param>
      /// <param name="sessionId">session ID</param>
      /// <returns>desktop information that has been created</returns>
      public static DesktopInfo CreateDesktop(string desktopName,
         RoleReference roleReference,
         List<RoleReference> networkRoleReferences,
         bool useRestrictedToken,
         byte[] encryptedPassword,
         byte[] encryptedSessionKey,
         byte[] iv,
         bool mapNetworkDrives,
         string sessionId)
      {
         // The agent call runs first; if it throws, no DesktopInfo is built. The returned object
         // is built locally from the arguments, not read back from the agent.
         Client.SetDesktopInfo(desktopName, roleReference, networkRoleReferences, useRestrictedToken, encryptedPassword, encryptedSessionKey, iv, mapNetworkDrives, sessionId);

         DesktopInfo desktop = new DesktopInfo()
         {
            DesktopName = desktopName,
            RoleReference = roleReference,
            NetworkRoleReferences = networkRoleReferences
         };

         return desktop;
      }

      /// <summary>
      /// Delete the current desktop
      /// </summary>
      /// <param name="desktopName">desktop to be deleted</param>
      /// <param name="force">whether to force if starter process is still running</param>
      /// <returns>true if the desktop is deleted, or false if it cannot be closed</returns>
      public static bool DeleteDesktop(string desktopName, bool force)
      {
         // Returns false when the desktop cannot be closed without force, which CloseDesktop uses
         // to prompt for a forced close.
         return Client.ClearDesktopInfo(desktopName, force);
      }

      /// <summary>
      /// Switch to the desktop with specified name
      /// </summary>
      /// <param name="desktopName">desktop to switch to</param>
      public static void SwitchToDesktop(IWin32Window parent, string desktopName)
      {
         byte[] encryptedPassword = null;
         byte[] encryptedKey = null;
         byte[] iv = null;
         // The first attempt sends no credentials; they are filled in only after the agent demands
         // reauthentication.
         string sessionId = string.Empty;

         try
         {
            // Retries until the switch succeeds, the user cancels the credential prompt, or the
            // prompt is cancelled by task; each failure brings a fresh IV, key and session from
            // the agent.
            while (true)
            {
               try
               {
                  // the dzagent will response event "DesktopSwitched" if it can switch to desktop successfully
                  Client.SwitchToDesktop(desktopName, encryptedPassword, encryptedKey, iv, sessionId);
                  break;
               }
               catch (AuthenticationFailureException ex)
               {
                  try
                  {
                     AuthenticationType authType = (AuthenticationType)ex.AuthType;
                     AuthenticationPackage package = RunAsRoleDialog.AskForCredentials(ex, authType, Resources.SwitchDesktopReauthenticateTitle, SafeFormat.Format(Resources.ReauthenticateSwitchDesktopDesc, desktopName), parent, false);
                     if (package == null)
                     {
                        // A null package means the user dismissed the prompt; the loop ends and
                        // the method returns normally with no switch, so the caller still raises
                        // DesktopSwitched.
                        break;
                     }
                     // The package is encrypted with the agent's public key before being disposed,
                     // so the plain credentials do not outlive this step.
                     byte[] encryptedData = AuthenticationPackage.EncryptAuthPackage(package, ex.IV, ex.PublicKeyExponent, ex.PublicKeyModulus, out encryptedKey);

                     if (package != null)
                     {
                        package.Dispose();
                     }
                     package = null;
                     encryptedPassword = encryptedData;
                     iv = ex.IV;
                     // IV and session ID must come from the same failure as the public key, or the
                     // agent cannot match the retry to its challenge.
                     sessionId = ex.SessionId;
                  }
                  catch (System.Threading.Tasks.TaskCanceledException)
                  {
                     break;
                  }
               }
            }
         }
         catch (Win32Exception e)
         {
            Log.Error("Reauthentication failed: {0}", e);
            // Every error, including the agent call failing outright, is rethrown as
            // DirectAuthorizeException so callers need only one catch.
            throw new DirectAuthorizeException(SafeFormat.Format(Resources.ErrorReauthentication, e.Message), e);
         }
         catch (Exception e)
         {
            Log.Error("Reauthentication failed: {0}", e);
            throw new DirectAuthorizeException(Resources.ErrorReauthenticationGeneral, e);
         }
      }
   }
}
