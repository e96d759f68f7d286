using Microsoft.Win32;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The tray program's per-user desktop settings, kept in the user's registry beside the desktop
    /// defaults: the first hotkey (a Keys value with its modifiers) and how many desktops it covers.
    /// </summary>
    public static class DesktopSettings
    {
        private const string HotKeyName = "HotKey";
        private const string HotKeyCountName = "HotKeyCount";

        public static int HotKey
        {
            get { return Read(HotKeyName); }
            set { Write(HotKeyName, value); }
        }

        public static int HotKeyCount
        {
            get { return Read(HotKeyCountName); }
            set { Write(HotKeyCountName, value); }
        }

        private static int Read(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistrySchema.Desktop.DESKTOP_KEY))
            {
                return key == null ? 0 : System.Convert.ToInt32(key.GetValue(name, 0));
            }
        }

        private static void Write(string name, int value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistrySchema.Desktop.DESKTOP_KEY))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }
    }
}
