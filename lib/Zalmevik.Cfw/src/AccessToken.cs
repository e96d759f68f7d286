using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The Windows access token of an identity: its logon session id and its privileges
    /// (GetTokenInformation of advapi32).
    /// </summary>
    public class AccessToken : IDisposable
    {
        public class WindowsPrivilege
        {
            public string PrivilegeName { get; set; }

            public uint Attributes { get; set; }
        }

        /// <summary>
        /// TOKEN_INFORMATION_CLASS values passed to GetTokenInformation.
        /// </summary>
        private const int TokenPrivileges = 3;
        private const int TokenStatistics = 10;

        private readonly WindowsIdentity m_identity;

        public AccessToken(WindowsIdentity identity)
        {
            m_identity = identity;
        }

        /// <summary>
        /// The user of the token.
        /// </summary>
        public SecurityIdentifier User
        {
            get { return m_identity.User; }
        }

        /// <summary>
        /// The LUID of the token's logon session (AuthenticationId), as a 64-bit number.
        /// </summary>
        public long LogonId
        {
            get
            {
                // The token is read on every get. The value is not cached.
                var buffer = GetInformation(TokenStatistics);
                try
                {
                    // TOKEN_STATISTICS: TokenId (LUID), AuthenticationId (LUID), ...
                    return Marshal.ReadInt64(buffer, 8);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        public IEnumerable<WindowsPrivilege> WindowsPrivileges
        {
            get
            {
                var privileges = new List<WindowsPrivilege>();
                var buffer = GetInformation(TokenPrivileges);
                try
                {
                    // TOKEN_PRIVILEGES: PrivilegeCount, then LUID_AND_ATTRIBUTES (LUID 8 bytes, Attributes 4 bytes)
                    var count = Marshal.ReadInt32(buffer);
                    for (var index = 0; index < count; index++)
                    {
                        // The count takes 4 bytes and each entry 12. For example, entry 2 starts
                        // at 4 + 2 * 12 = 28 and its Attributes at 36.
                        var entry = IntPtr.Add(buffer, 4 + index * 12);
                        var luid = Marshal.ReadInt64(entry);
                        var name = new StringBuilder(256);
                        // Passed in as the buffer size in characters. If the name does not fit,
                        // the lookup fails and this throws.
                        var length = name.Capacity;
                        // A throw here still frees the buffer in the finally block.
                        if (!LookupPrivilegeName(null, ref luid, name, ref length))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        privileges.Add(new WindowsPrivilege { PrivilegeName = name.ToString(), Attributes = (uint)Marshal.ReadInt32(entry, 8) });
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
                return privileges;
            }
        }

        private IntPtr GetInformation(int informationClass)
        {
            int length;
            // This call only asks for the needed length. Its failure is expected and ignored.
            GetTokenInformation(m_identity.Token, informationClass, IntPtr.Zero, 0, out length);
            var buffer = Marshal.AllocHGlobal(length);
            if (!GetTokenInformation(m_identity.Token, informationClass, buffer, length, out length))
            {
                // The error is read before FreeHGlobal, and the buffer is freed here because the
                // caller never receives it.
                var error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(buffer);
                throw new Win32Exception(error);
            }
            // The caller owns the returned buffer and must free it with FreeHGlobal.
            return buffer;
        }

        public void Dispose()
        {
            // The token owns the identity given to the constructor and disposes it.
            if (m_identity != null)
                m_identity.Dispose();
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int length, out int returnLength);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeName(string systemName, ref long luid, StringBuilder name, ref int length);
    }
}
