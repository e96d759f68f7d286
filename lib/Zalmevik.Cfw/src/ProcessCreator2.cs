using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Starts processes the way a service needs them (advapi32, kernel32, shlwapi): InSession runs
    /// a copy of the service's own (Local System) token in another terminal services session, on
    /// its interactive desktop.
    /// </summary>
    public static class ProcessCreator2
    {
        public enum ProcessType
        {
            InSession
        }

        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const int TokenSessionId = 12;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;

        /// <summary>
        /// Starts the command line in the session and returns the new process id.
        /// </summary>
        public static int Start(ProcessType type, uint sessionId, string commandLine)
        {
            IntPtr token;
            // The identity is disposed right after its token is duplicated. The duplicate is a
            // separate handle.
            using (var self = WindowsIdentity.GetCurrent())
            {
                // CreateProcessAsUser needs a primary token. The duplicate also keeps the session
                // change below off the service's own token.
                if (!DuplicateTokenEx(self.Token, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Changing the session id requires SeTcbPrivilege, which Local System holds. It
                // places the new process in the target session.
                if (!SetTokenInformation(token, TokenSessionId, ref sessionId, sizeof(uint)))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // cb must hold the size of the structure. winsta0\default is the interactive
                // desktop of the session.
                var startup = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                PROCESS_INFORMATION process;
                // The command line goes in a StringBuilder because the call may write into that
                // buffer. With no application name, the first token of the command line names the
                // executable, so a path with spaces needs quotes.
                if (!CreateProcessAsUser(token, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, IntPtr.Zero, null, ref startup, out process))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Both handles are closed at once. The process keeps running, and the caller gets
                // only its id.
                CloseHandle(process.hThread);
                CloseHandle(process.hProcess);
                return process.dwProcessId;
            }
            finally
            {
                // The duplicated token is closed on every path, including failures after it was
                // created.
                CloseHandle(token);
            }
        }

        /// <summary>
        /// The command of the file extension's verb (the default verb for null), from the file
        /// associations; throws NotFoundException when there is none.
        /// </summary>
        public static string GetAssociationFromVerb(string extension, string verb)
        {
            // ASSOCSTR_EXECUTABLE asks for the path of the executable the verb runs.
            const int ASSOCSTR_EXECUTABLE = 2;
            const int S_OK = 0;
            // The length counts characters, not bytes, and matches the buffer's capacity.
            uint length = 1024;
            var result = new StringBuilder((int)length);
            if (AssocQueryString(0, ASSOCSTR_EXECUTABLE, extension, verb, result, ref length) != S_OK)
                throw new NotFoundException(SafeFormat.Format("No association for '{0}' with verb '{1}'", extension, verb));
            return result.ToString();
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr token, int informationClass, ref uint information, int length);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int AssocQueryString(int flags, int str, string assoc, string extra, StringBuilder result, ref uint length);
    }
}
