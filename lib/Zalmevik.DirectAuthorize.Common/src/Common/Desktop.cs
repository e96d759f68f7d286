using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The desktops of the interactive window station (user32): list, create, switch, and the
    /// names of the desktop a thread runs on and of the one that receives input.
    /// </summary>
    public static class Desktop
    {
        public const string DefaultDesktopName = "Default";

        private const uint DESKTOP_ALL_ACCESS = 0x01FF | 0xF0000;
        private const uint DESKTOP_SWITCHDESKTOP = 0x0100;
        private const int UOI_NAME = 2;

        public static List<string> GetDesktops()
        {
            var names = new List<string>();
            if (!EnumDesktops(GetProcessWindowStation(), (name, parameter) => { names.Add(name); return true; }, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return names;
        }

        public static SafeDesktopHandle CreateDesktopHandle(string name)
        {
            var handle = CreateDesktop(name, IntPtr.Zero, IntPtr.Zero, 0, DESKTOP_ALL_ACCESS, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return handle;
        }

        public static void SwitchDesktop(string name)
        {
            using (var handle = OpenDesktop(name, 0, false, DESKTOP_SWITCHDESKTOP))
            {
                if (handle.IsInvalid || !SwitchDesktop(handle))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// The name of the desktop the thread runs on.
        /// </summary>
        public static string GetDesktopName(uint threadId)
        {
            var desktop = GetThreadDesktop(threadId);
            if (desktop == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return GetName(desktop);
        }

        public static bool IsDefaultDesktop(string desktopName)
        {
            return string.Equals(desktopName, DefaultDesktopName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The name of the desktop the calling thread runs on; without the desktop functions (not
        /// Windows) every thread is on the default desktop.
        /// </summary>
        public static string GetCurrentDesktopName()
        {
            return IsPrivilegeDesktopSupported() ? GetDesktopName(GetCurrentThreadId()) : DefaultDesktopName;
        }

        /// <summary>
        /// A desktop name made from a role name: characters a desktop name can't hold become '_',
        /// and a name already in use gets the first free number (" 2", " 3", ...).
        /// </summary>
        public static string GenerateValidDesktopName(List<string> existingNames, string roleName)
        {
            var name = new StringBuilder(string.IsNullOrEmpty(roleName) ? "Desktop" : roleName);
            for (int i = 0; i < name.Length; ++i)
            {
                if (name[i] == '\\' || name[i] == '/' || name[i] == ',' || char.IsControl(name[i]))
                    name[i] = '_';
            }
            var candidate = name.ToString();
            for (int number = 2; existingNames.Exists(n => string.Equals(n, candidate, StringComparison.OrdinalIgnoreCase)); ++number)
                candidate = name + " " + number;
            return candidate;
        }

        /// <summary>
        /// The name of the desktop that receives user input.
        /// </summary>
        public static string GetActiveDesktopName()
        {
            using (var desktop = OpenInputDesktop(0, false, 0))
            {
                if (desktop.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return GetName(desktop.DangerousGetHandle());
            }
        }

        /// <summary>
        /// Privileged desktops need the desktop functions of user32 (Windows).
        /// </summary>
        public static bool IsPrivilegeDesktopSupported()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
        }

        internal static SafeDesktopHandle Open(string name)
        {
            var handle = OpenDesktop(name, 0, false, DESKTOP_ALL_ACCESS);
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return handle;
        }

        private static string GetName(IntPtr desktop)
        {
            int length;
            GetUserObjectInformation(desktop, UOI_NAME, null, 0, out length);
            var name = new StringBuilder(length);
            if (!GetUserObjectInformation(desktop, UOI_NAME, name, length, out length))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return name.ToString();
        }

        private delegate bool EnumDesktopsProc(string name, IntPtr parameter);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetProcessWindowStation();

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool EnumDesktops(IntPtr windowStation, EnumDesktopsProc callback, IntPtr parameter);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeDesktopHandle CreateDesktop(string desktop, IntPtr device, IntPtr devmode, uint flags, uint desiredAccess, IntPtr securityAttributes);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeDesktopHandle OpenDesktop(string desktop, uint flags, bool inherit, uint desiredAccess);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern SafeDesktopHandle OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SwitchDesktop(SafeDesktopHandle desktop);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetThreadDesktop(uint threadId);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder info, int length, out int lengthNeeded);
    }
}
