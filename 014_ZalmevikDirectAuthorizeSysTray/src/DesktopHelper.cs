using System;
using System.Threading;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Windows;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Common.UI;
using Zalmevik.DirectAuthorize.SysTray.Properties;
using MessageBox = Zalmevik.Cfw.Windows.MessageBox;

namespace Zalmevik.DirectAuthorize.SysTray
{
   /// <summary>
   /// Static helpers that run desktop create, close and switch one at a time, guarded by a named
   /// mutex shared across processes.
   /// </summary>
   class DesktopHelper
   {
      // For cross process synchronization
      private const string DesktopMutexName = "Zalmevik.DirectAuthorize.Desktop.Mutex";

      // Delegate and event for handling desktop switch
      public delegate void SwitchDesktopHandler();
      public static event SwitchDesktopHandler DesktopSwitched;

      /// <summary>
      /// Close the current desktop
      /// </summary>
      /// <param name="parent">owner</param>
      /// <param name="desktopName">name of the desktop to be closed</param>
      public static void CloseDesktop(IWin32Window parent, string desktopName)
      {
         try
         {
            bool mutexGot;
            // The mutex is requested already owned; if another process or thread holds it,
            // mutexGot is false and the operation is skipped rather than waited for. Disposing the
            // handle at the end of the using block does not release ownership.
            using (Mutex mutex = new Mutex(true, DesktopMutexName, out mutexGot))
            {
               if (mutexGot)
               {
                  if (MessageBox.ShowQuestion(parent, Resources.ConfirmCloseDesktop) == DialogResult.Yes)
                  {
                     bool again = false;
                     bool isForced = false;
                     // Loops until the delete succeeds or the user cancels the dialog; each retry
                     // uses the force choice from the latest dialog.
                     do
                     {
                        again = false;
                        // Try to close without force first, if it fails then prompt the user
                        if (Desktops.DeleteDesktop(desktopName, isForced))
                        {
                           // A successful delete ends this thread's message loop, which ends the
                           // tray running on the closed desktop.
                           Application.ExitThread();
                        }
                        else
                        {
                           using (var dlg = new CloseDesktopDialog())
                           {
                              if (dlg.ShowDialog(parent) == DialogResult.OK)
                              {
                                 again = true;
                                 isForced = dlg.IsForceClose;
                              }
                           }
                        }
                     } while (again);
                  }
               }
               else
               {
                  Log.Information("Other desktop operation is in progress, cannot close the desktop.");
               }
            }
         }
         catch (DirectAuthorizeException e)
         {
            // Only agent errors are caught here; any other exception propagates to the caller.
            MessageBox.ShowWarning(SafeFormat.Format(Resources.ErrorCloseDesktop, e.Message));
         }
      }

      /// <summary>
      /// Create a new desktop
      /// </summary>
      /// <param name="parent">owner</param>
      public static void CreateDesktop(IWin32Window parent, bool simplify = false)
      {
         try
         {
            bool mutexGot;
            using (Mutex mutex = new Mutex(true, DesktopMutexName, out mutexGot))
            {
               if (mutexGot)
               {
                  using (var dlg = CreateDesktopDialog.CreateDialog(simplify))
                  {
                     // The result of ShowDialog is ignored; a non-null Desktop is the only sign
                     // that creation succeeded.
                     dlg.ShowDialog(parent);

                     // After the dialog is closed, start the TrayIcon in the new desktop
                     if (dlg.Desktop != null)
                     {
                        Program.ShowTrayOnDesktop(dlg.Desktop.DesktopName);
                     }
                  }
               }
               else
               {
                  Log.Information("Other desktop operation is in progress, cannot create new desktop.");
               }
            }
         }
         catch (DirectAuthorizeException e)
         {
            // In simplified mode failures are silent, with no warning box.
            if (!simplify)
            {
               MessageBox.ShowWarning(e.Message);
            }
         }
         catch (Exception e)
         {
            if (!simplify)
            {
               MessageBox.ShowWarning(SafeFormat.Format(Resources.ErrorCreateNewDesktop, e.Message));
            }
         }
      }

      /// <summary>
      /// Switch from the current desktop to the target desktop.
      /// The switch is done on a dedicated thread created on the current desktop.
      /// </summary>
      public static void SwitchDesktop(string currentDesktopName, string targetDesktopName)
      {
         // We need to run this in dedicated thread
         DesktopThread thread = new DesktopThread(currentDesktopName, ThreadHotKeySwitchDesktop);
         // The target name is passed as the thread's start data and cast back to string in
         // ThreadHotKeySwitchDesktop.
         thread.Start(targetDesktopName);
      }

      private static void ThreadHotKeySwitchDesktop(object data)
      {
         string targetDesktopName = (string)data;

         SwitchDesktop(targetDesktopName);
      }

      /// <summary>
      /// Switch to the given desktop
      /// </summary>
      /// <param name="desktopName">desktop to switch to</param>
      public static void SwitchDesktop(string desktopName, IWin32Window parent = null)
      {
         try
         {
            bool mutexGot;
            using (Mutex mutex = new Mutex(true, DesktopMutexName, out mutexGot))
            {
               if (mutexGot)
               {
                  Log.Verbose("Switch to desktop {0}...", desktopName);
                  Desktops.SwitchToDesktop(parent, desktopName);

                  Log.Information("DesktopSwitched");
                  // Each tray subscribes; with none attached the switch still counts as done.
                  DesktopSwitched?.Invoke();
               }
               else
               {
                  Log.Information("Other desktop operation is in progress, cannot switch desktop.");
               }
            }
         }
         catch (DirectAuthorizeException e)
         {
            // Reauthentication failures arrive here already wrapped by Desktops.SwitchToDesktop as
            // DirectAuthorizeException.
            MessageBox.ShowWarning(e.Message);
         }
         catch (Exception e)
         {
            MessageBox.ShowWarning(
               SafeFormat.Format(Resources.ErrorSwitchDesktop, desktopName, e.Message));
         }
      }
   }
}
