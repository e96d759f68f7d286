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
        /// An exception for the last Win32 error of the calling thread, after the failed call.
        /// </summary>
        public static ZalmevikException CreateWin32Exception(string message)
        {
            var error = new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            return new ZalmevikException(message + ": " + error.Message, error);
        }
    }
}
