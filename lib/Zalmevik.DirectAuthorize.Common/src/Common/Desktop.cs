using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Names of the Windows desktops of this session: the one a thread runs on, the one that gets
    /// the input, and a free name for a new one.
    /// </summary>
    public class Desktop
    {
        public const string DefaultDesktopName = "Default";

        private const int UOI_NAME = 2;
        private const uint DESKTOP_READOBJECTS = 0x0001;

        public static bool IsDefaultDesktop(string desktopName)
        {
            return string.Equals(desktopName, DefaultDesktopName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The desktop of the calling thread.
        /// </summary>
        public static string GetCurrentDesktopName()
        {
            return GetName(NativeMethods.GetThreadDesktop(NativeMethods.GetCurrentThreadId()));
        }

        /// <summary>
        /// The desktop that receives the user's input.
        /// </summary>
        public static string GetActiveDesktopName()
        {
            IntPtr desktop = NativeMethods.OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
            if (desktop == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                return GetName(desktop);
            }
            finally
            {
                NativeMethods.CloseDesktop(desktop);
            }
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

        private static string GetName(IntPtr desktop)
        {
            var buffer = new byte[512];
            int needed;
            if (!NativeMethods.GetUserObjectInformation(desktop, UOI_NAME, buffer, buffer.Length, out needed))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return Encoding.Unicode.GetString(buffer, 0, Math.Max(0, needed - 2));
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            internal static extern uint GetCurrentThreadId();

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern IntPtr GetThreadDesktop(uint threadId);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool CloseDesktop(IntPtr desktop);

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool GetUserObjectInformation(IntPtr handle, int index, byte[] info, int length, out int needed);
        }
    }
}
