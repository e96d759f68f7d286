using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.SysTray;

namespace Zalmevik.DirectAuthorize.SysTray.Tests
{
    public class SysTrayTests
    {
        internal static string OutputPath(string file)
        {
            // CodeBase is a URI; LocalPath turns it into a file path beside the test assembly.
            return Path.Combine(Path.GetDirectoryName(new Uri(typeof(SysTrayTests).Assembly.CodeBase).LocalPath), file);
        }

        /// <summary>
        /// Runs the action on an STA thread, as WinForms dialogs need. An exception is caught
        /// there, because an unhandled one on another thread ends the process, and it is rethrown
        /// here with the original as inner exception.
        /// </summary>
        internal static void OnStaThread(Action action)
        {
            Exception error = null;
            var thread = new Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>
        /// Reads a private instance field by name; if the dialog's field is renamed, GetField
        /// returns null and the test fails with a NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void TrayProgramStartsAndKeepsRunning()
        {
            // The path is quoted so a directory with spaces stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + OutputPath("Zalmevik.DirectAuthorize.SysTray.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // The test passes only if the program is still running after 4 seconds. It is
                // killed so no process outlives the test, and if it exited, its stderr becomes the
                // failure message.
                bool exited = process.WaitForExit(4000);
                if (!exited) process.Kill();
                Assert.False(exited, exited ? process.StandardError.ReadToEnd() : string.Empty);
            }
        }

        [Fact]
        public void OptionsDialogShowsTheStoredHotKeys()
        {
            // These are shared settings, so the old values are put back in finally.
            int oldKey = DesktopSettings.HotKey, oldCount = DesktopSettings.HotKeyCount;
            try
            {
                // Control+F1 with a count of 12 must show as "Ctrl" and "F1 - F12".
                DesktopSettings.HotKey = (int)(Keys.Control | Keys.F1);
                DesktopSettings.HotKeyCount = 12;
                OnStaThread(() =>
                {
                    using (var dialog = new OptionsDialog())
                    {
                        dialog.Show();
                        Assert.True(Field<CheckBox>(dialog, "m_enableHotKey").Checked);
                        Assert.Equal("Ctrl", Field<ComboBox>(dialog, "m_modifiers").SelectedItem.ToString());
                        Assert.Equal("F1 - F12", Field<ComboBox>(dialog, "m_specifier").SelectedItem.ToString());
                        dialog.Close();
                    }
                });

                // No count means no hotkey: the dialog shows them off.
                DesktopSettings.HotKeyCount = 0;
                OnStaThread(() =>
                {
                    using (var dialog = new OptionsDialog())
                    {
                        dialog.Show();
                        Assert.False(Field<CheckBox>(dialog, "m_enableHotKey").Checked);
                        dialog.Close();
                    }
                });
            }
            finally
            {
                DesktopSettings.HotKey = oldKey;
                DesktopSettings.HotKeyCount = oldCount;
            }
        }

        [Fact]
        public void PolicyValueWinsOverTheUsersOwn()
        {
            // Both the user key and its Software\Policies copy are removed in finally.
            const string key = @"Software\Zalmevik\DirectAuthorize\Tests";
            try
            {
                using (var user = Registry.CurrentUser.CreateSubKey(key))
                {
                    user.SetValue("Role", "UserRole");
                    user.SetValue("Allow", 1, RegistryValueKind.DWord);
                }
                Assert.Equal("UserRole", RegistryReader.GetUserString(key, "Role", "Role", "none"));
                // With no policy key yet, the policy read falls back to the default.
                Assert.Equal("none", RegistryReader.GetPolicyUserString(key, "Role", "none"));
                Assert.True(RegistryReader.GetUserBool(key, "Allow", "Allow", false));
                using (var policy = Registry.CurrentUser.CreateSubKey(@"Software\Policies\" + key))
                {
                    policy.SetValue("Role", "PolicyRole");
                    policy.SetValue("Allow", 0, RegistryValueKind.DWord);
                }
                // Once a policy value exists, it is returned instead of the user's.
                Assert.Equal("PolicyRole", RegistryReader.GetUserString(key, "Role", "Role", "none"));
                // Passing false in place of a policy name reads the user's value only.
                Assert.Equal("UserRole", RegistryReader.GetUserString(key, "Role", false, "none"));
                // The policy's DWord 0 beats the user's 1.
                Assert.False(RegistryReader.GetUserBool(key, "Allow", "Allow", true));
            }
            finally
            {
                // With false, a key that was never created throws nothing.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Policies\" + key, false);
            }
        }

        [Fact]
        public void NewDesktopNameIsFreeAndValid()
        {
            var existing = new System.Collections.Generic.List<string> { "Default", "Admins", "admins 2" };
            // "admins 2" is taken despite its case, so after "Admins" the first free name is
            // "Admins 3".
            Assert.Equal("Admins 3", Desktop.GenerateValidDesktopName(existing, "Admins"));
            // A backslash is not kept in a desktop name; it becomes an underscore.
            Assert.Equal("Web_Ops", Desktop.GenerateValidDesktopName(existing, "Web\\Ops"));
        }
    }
}
