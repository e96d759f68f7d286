using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.Cfw.DirectoryServices;

namespace Zalmevik.Cfw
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
            // The whole InnerException chain is walked, so a wrapped disconnect still counts.
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (e is DisconnectedException)
                    return true;
                // Only the error codes listed above count. Every other COM error is treated as not
                // a disconnect.
                var com = e as COMException;
                if (com != null && Array.IndexOf(DisconnectedCodes, com.ErrorCode) >= 0)
                    return true;
                var ds = e as DirectoryServicesCOMException;
                if (ds != null && Array.IndexOf(DisconnectedCodes, ds.ErrorCode) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The exception for a Win32 error: NotEnoughMemoryException for ERROR_NOT_ENOUGH_MEMORY
        /// and ERROR_OUTOFMEMORY, the error itself otherwise.
        /// </summary>
        public static Exception TranslateWin32Exception(Win32Exception exception)
        {
            const int ERROR_NOT_ENOUGH_MEMORY = 8, ERROR_OUTOFMEMORY = 14;
            if (exception.NativeErrorCode == ERROR_NOT_ENOUGH_MEMORY || exception.NativeErrorCode == ERROR_OUTOFMEMORY)
                return new NotEnoughMemoryException(exception.Message, exception);
            return exception;
        }

        public static void ThrowIfDisconnectedException(Exception exception)
        {
            // This returns normally for any other exception. An exception that already is a
            // DisconnectedException is wrapped once more.
            if (IsDisconnectedException(exception))
                throw new DisconnectedException(exception.Message, exception);
        }
    }
}
