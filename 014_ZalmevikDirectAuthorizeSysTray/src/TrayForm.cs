using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.SysTray
{
    /// <summary>
    /// The hidden window behind the tray icon of one desktop. Its menu creates, switches to and
    /// closes desktops and opens the options; on a privileged desktop it shows which desktop and
    /// roles are active, and where the agent reaches none of its cloud connectors, the offline
    /// multi-factor authentication notice.
    /// </summary>
    class TrayForm : Form
    {
        private readonly string m_desktopName;
        private readonly NotifyIcon m_icon;
        private readonly ToolStripMenuItem m_switchMenu;

        public TrayForm(string desktopName)
        {
            m_desktopName = desktopName;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            Opacity = 0;

            var menu = new ContextMenuStrip();
            menu.Items.Add("&New Desktop...", null, (s, e) => DesktopHelper.CreateDesktop(this));
            m_switchMenu = new ToolStripMenuItem("&Switch To");
            // A drop-down with no items shows no arrow and never raises DropDownOpening, so this
            // placeholder keeps the submenu openable. FillSwitchMenu clears it before it lists the
            // desktops.
            m_switchMenu.DropDownItems.Add(string.Empty);
            m_switchMenu.DropDownOpening += (s, e) => FillSwitchMenu();
            menu.Items.Add(m_switchMenu);
            var close = menu.Items.Add("&Close Desktop", null, (s, e) => DesktopHelper.CloseDesktop(this, m_desktopName));
            // The default desktop can never be closed from its own tray, so the item is disabled
            // there.
            close.Enabled = !Desktop.IsDefaultDesktop(desktopName);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("&Options...", null, (s, e) => ShowOptions());
            menu.Items.Add("E&xit", null, (s, e) => Application.Exit());

            m_icon = new NotifyIcon { Icon = SystemIcons.Shield, Text = "Desktop: " + desktopName, ContextMenuStrip = menu, Visible = true };
            // The event is static. Dispose must unsubscribe, or the closed form stays referenced
            // and keeps receiving switches.
            DesktopHelper.DesktopSwitched += DesktopSwitched;

            // The handle lets other threads' switch events reach this tray's thread.
            CreateHandle();
            // At startup only a non-default desktop announces itself. Later switches back to it
            // are handled in DesktopSwitched.
            if (!Desktop.IsDefaultDesktop(desktopName))
                ShowNotification(ShowDesktopNotification);
            if (IsMfaOffline())
                ShowNotification(ShowOfflineNotification);
        }

        private void FillSwitchMenu()
        {
            m_switchMenu.DropDownItems.Clear();
            foreach (var name in Desktops.GetDesktopNames())
            {
                // Each handler captures its own copy of the name.
                var target = name;
                // Names compare case-insensitively, so the current desktop is checked whatever its
                // casing.
                var item = m_switchMenu.DropDownItems.Add(target, null, (s, e) => DesktopHelper.SwitchDesktop(target, this));
                ((ToolStripMenuItem)item).Checked = string.Equals(target, m_desktopName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void ShowOptions()
        {
            using (var dialog = new OptionsDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        private void DesktopSwitched()
        {
            // BeginInvoke needs a window handle, so a switch raised before CreateHandle is dropped
            // rather than throwing.
            if (IsHandleCreated)
                BeginInvoke(new MethodInvoker(() =>
                {
                    // Every tray receives every switch; only the tray whose desktop became active
                    // shows its notice.
                    if (string.Equals(Desktop.GetActiveDesktopName(), m_desktopName, StringComparison.OrdinalIgnoreCase))
                        ShowNotification(ShowDesktopNotification);
                }));
        }

        /// <summary>
        /// Multi-factor authentication is offline when the agent has cloud connectors and reaches
        /// none of them.
        /// </summary>
        private static bool IsMfaOffline()
        {
            try
            {
                string version, computer, domain, zone;
                AgentState state;
                DateTime time;
                List<LogonInfoDiagnostics> logons;
                List<SessionDiagnostics> sessions;
                BindingDiagnostics bindings;
                TimeSpan deviation;
                MfaDiagnostics mfa;
                Client.GetDiagnostics(out version, out computer, out domain, out zone, out state, out time, out logons, out sessions, out bindings, out deviation, out mfa);
                // Missing diagnostics or an empty connector list count as online. For example, two
                // connectors that are both unavailable give true, while one of two available gives
                // false.
                return mfa != null && mfa.Connectors != null && mfa.Connectors.Count > 0 && mfa.Connectors.All(c => !c.Available);
            }
            catch (Exception e)
            {
                // Any failure to reach the agent counts as online, so no offline notice appears
                // and construction goes on.
                Log.Verbose("Unable to get the agent's connector status: {0}", e.Message);
                return false;
            }
        }

        private void ShowNotification(Action show)
        {
            try
            {
                show();
            }
            catch (Exception e)
            {
                // WPF does not load where it is missing (Mono); the tray goes on without the notice.
                Log.Error("Failed to show the notification: {0}", e.Message);
            }
        }

        /// <summary>
        /// Keeps the WPF types out of the callers, so a failed WPF load surfaces when this method
        /// is compiled, inside ShowNotification's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowDesktopNotification()
        {
            List<DesktopInfo> desktops;
            Client.GetAllDesktops(out desktops);
            // A desktop missing from the agent's list still gets the notice, only without roles.
            var info = desktops.FirstOrDefault(d => string.Equals(d.DesktopName, m_desktopName, StringComparison.OrdinalIgnoreCase));
            var notification = new WPFNotification { DesktopName = m_desktopName };
            if (info != null)
            {
                notification.LocalRole = info.RoleReference == null ? string.Empty : info.RoleReference.ToShortString();
                // Several network roles are joined with ", ". A null list gives an empty string.
                notification.NetworkRole = info.NetworkRoleReferences == null ? string.Empty : string.Join(", ", info.NetworkRoleReferences.Select(r => r.ToShortString()));
            }
            ShowPopup(notification);
            notification.RaiseEvent(new System.Windows.RoutedEventArgs(WPFNotification.OpenEvent));
        }

        /// <summary>
        /// The offline notice; its link opens the offline passcode wizard.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowOfflineNotification()
        {
            var notice = new OfflineNotification
            {
                Title = "Multi-factor authentication is offline",
                Description = "The authentication service can't be reached from this computer.",
                ExtraDescription = "Set up the offline passcode"
            };
            ShowPopup(notice);
            notice.RaiseEvent(new System.Windows.RoutedEventArgs(OfflineNotification.OpenEvent));
        }

        private static void ShowPopup(System.Windows.UIElement child)
        {
            // The popup sits in the bottom-right of the primary screen's working area. With Right
            // 1920 and Bottom 1040 it opens at 1640, 940, and its width of 270 leaves 10 pixels to
            // the right edge.
            var area = Screen.PrimaryScreen.WorkingArea;
            var popup = new System.Windows.Controls.Primitives.Popup
            {
                Child = child,
                Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint,
                HorizontalOffset = area.Right - 280,
                VerticalOffset = area.Bottom - 100,
                Width = 270,
                AllowsTransparency = true,
                StaysOpen = true
            };
            // StaysOpen keeps the popup up when the user clicks elsewhere.
            popup.IsOpen = true;
        }

        protected override void SetVisibleCore(bool value)
        {
            // The form only carries the tray icon and is never shown.
            base.SetVisibleCore(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DesktopHelper.DesktopSwitched -= DesktopSwitched;
                m_icon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
