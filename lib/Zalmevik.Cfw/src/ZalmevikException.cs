using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The product's own error, raised where an operation of the framework fails.
    /// </summary>
    public class ZalmevikException : Exception
    {
        public ZalmevikException(string message) : base(message)
        {
        }

        public ZalmevikException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// The error of the Windows call just made (its last error), named after the call.
        /// </summary>
        public static System.ComponentModel.Win32Exception CreateWin32Exception(string call)
        {
            int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            return new System.ComponentModel.Win32Exception(error, SafeFormat.Format("{0}: {1}", call, new System.ComponentModel.Win32Exception(error).Message));
        }
    }
}
