using System;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.Util 
{
	/// <summary>
	/// Retrieves information about the current Windows user.
	/// </summary>
	public class Credential
	{
        #region Native API declaration

        /// <summary>
        /// PtrToStructure fills fields by position, so their order and LPWStr marshaling must
        /// follow the native level-1 layout that NetWkstaUserGetInfo returns.
        /// </summary>
        public struct WKSTA_USER_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wkui1_username;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wkui1_logon_domain;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wkui1_oth_domains;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wkui1_logon_server;
        }

        // returns 0 on success.
        [DllImport("netapi32.dll", SetLastError = true)]
        private static extern int NetWkstaUserGetInfo(
            string reserved,            // null
            int level,                  // info level, pass 1.
            out IntPtr lpBuffer         // pointer to buffer.
            );

        /// <summary>
        /// The returned status is not checked by the caller below.
        /// </summary>
        [DllImport("Netapi32.dll")]
        private static extern uint NetApiBufferFree(IntPtr buffer);

        #endregion

        #region Current user inforamtion
        //---------------------------- Windows API to get username -----------------------------
        // Get current Windows user name
        internal static void GetCurrentUserInfo(bool writeLog,  ref string strUser, ref string strDomain)
        {
            WKSTA_USER_INFO_1 wi = new WKSTA_USER_INFO_1();

            //used to retrieve the error code if NetWkstaUserGetInfo fails.
            int errorCode;

            //memory address for the buffer allocated by the system.
            //will be converted to the structure
            IntPtr pBuf = IntPtr.Zero;

            try
            {
                //call Windows API through p/invoke/DllImport, returns 0 on success
                errorCode = Credential.NetWkstaUserGetInfo(null, 1, out pBuf);

                //if API succeeds, copy data to structure
                if (errorCode != 0)
                {
                    // On failure, strUser and strDomain keep whatever values the caller passed in,
                    // since they are only assigned on success.
                    if (writeLog)
                        Trace.Warning(String.Format("Error in NetWkstaUserGetInfo: {0}", errorCode));
                }
                else if (pBuf != IntPtr.Zero)
                {
                    // The strings are copied into managed memory here, so they stay valid after
                    // the native buffer is freed in finally.
                    wi = (WKSTA_USER_INFO_1)Marshal.PtrToStructure(pBuf, typeof(WKSTA_USER_INFO_1));
                    strUser = wi.wkui1_username;
                    strDomain = wi.wkui1_logon_domain;
                }
                else if (writeLog)
                    Trace.Warning("Error in NetWkstaUserGetInfo: Receive empty buffer");
            }
            catch (DllNotFoundException)
            {
                // Without the Windows network API (as under Mono) the names are left as passed in,
                // as when the call fails, so logging goes on.
            }
            finally
            {
                //memory must always be freed [warning, freeing invalid pointer might cause exceptions]
                if (pBuf != IntPtr.Zero)
                {
                    // The buffer was allocated by NetWkstaUserGetInfo and must go back through
                    // NetApiBufferFree. Running this in finally releases it even if marshaling
                    // throws.
                    Credential.NetApiBufferFree(pBuf);
                    pBuf = IntPtr.Zero;
                }
            }
        }   // GetCurrentUserInfo

        // Get current Windows user name
        static public void GetCurrentUserInfo(ref string strUser, ref string strDomain)
        {
            // This public overload always logs warnings on failure.
            GetCurrentUserInfo(true, ref strUser, ref strDomain);
        }   // GetCurrentUserInfo
        #endregion
    }
} // Credential
