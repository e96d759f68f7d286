using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Terminal services (wtsapi32): the sessions of this machine and the users logged on to them.
    /// </summary>
    public static class TsAPI
    {
        /// <summary>
        /// Order must match the native enum, because members are numbered from 0.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// This WTS_INFO_CLASS member returns a buffer that holds one 32-bit
        /// WTS_CONNECTSTATE_CLASS.
        /// </summary>
        private const int WTSConnectState = 8;

        /// <summary>
        /// The identity of the user logged on to the session (WTSQueryUserToken; the caller runs
        /// as Local System).
        /// </summary>
        public static WindowsIdentity GetWindowsIdentity(uint sessionId)
        {
            IntPtr token;
            // This fails when no user is logged on to the session.
            if (!WTSQueryUserToken(sessionId, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // WindowsIdentity duplicates the token, so closing ours in finally leaves the
                // identity usable.
                return new WindowsIdentity(token);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// The ids of all sessions of this machine.
        /// </summary>
        public static List<int> ListSessions()
        {
            IntPtr sessions;
            int count;
            // IntPtr.Zero means the local server; reserved must be 0 and version must be 1.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var ids = new List<int>();
                // The stride of the native array; the string field is a pointer, so the size
                // depends on the process bitness.
                var size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (var index = 0; index < count; index++)
                    ids.Add(((WTS_SESSION_INFO)Marshal.PtrToStructure(IntPtr.Add(sessions, index * size), typeof(WTS_SESSION_INFO))).SessionId);
                return ids;
            }
            finally
            {
                WTSFreeMemory(sessions);
            }
        }

        /// <summary>
        /// The connect state of a session.
        /// </summary>
        public static WTS_CONNECTSTATE_CLASS GetState(int sessionId)
        {
            IntPtr buffer;
            int length;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSConnectState, out buffer, out length))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                return (WTS_CONNECTSTATE_CLASS)Marshal.ReadInt32(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// Field order and types must match the native WTS_SESSION_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            public string WinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int length);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
