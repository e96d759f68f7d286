using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Tells the exceptions that mean the directory can't be reached from the others.
    /// </summary>
    public static class ExceptionHandler
    {
        // LDAP_SERVER_DOWN, ERROR_NO_SUCH_DOMAIN, ERROR_NO_LOGON_SERVERS, RPC_S_SERVER_UNAVAILABLE, ERROR_DS_SERVER_DOWN
        private static readonly int[] DisconnectedCodes = { unchecked((int)0x8007203A), unchecked((int)0x8007054B), unchecked((int)0x8007051F), unchecked((int)0x800706BA), 0x51 };

        public static bool IsDisconnectedException(Exception exception)
        {
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (e is DisconnectedException)
                    return true;
                var com = e as COMException;
                if (com != null && Array.IndexOf(DisconnectedCodes, com.ErrorCode) >= 0)
                    return true;
                var ds = e as DirectoryServicesCOMException;
                if (ds != null && Array.IndexOf(DisconnectedCodes, ds.ErrorCode) >= 0)
                    return true;
            }
            return false;
        }

        public static void ThrowIfDisconnectedException(Exception exception)
        {
            if (IsDisconnectedException(exception))
                throw new DisconnectedException(exception.Message, exception);
        }
    }
}
