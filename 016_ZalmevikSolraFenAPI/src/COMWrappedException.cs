using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    ///  Exception subclasses which wrap COMException, making more natural .NET-style
    ///  exceptions accessible to API callers.
    ///  
    ///  Exceptions which wrap a COMException inherit the protected member InnerException,
    ///  which will point to the underlying COMException instance.
    /// </summary>
    [System.Serializable]
    abstract public class COMWrappedException : System.ApplicationException
    {
        /// <summary>
        /// Return inner exception of a COMWrappedException as a COMException.
        /// This allows callers to make test based on the COM error codes thrown by underlying
        /// implementation.
        /// </summary>
        public new COMException InnerException
        {
            // Yields null, not an exception, when the wrapped inner exception is not a
            // COMException.
            get { return base.InnerException as COMException; }
        }

        /// <summary>
        ///  Prohibit construction of a COMWrappedException without
        ///  specifying the inner exception.
        /// </summary>
        protected COMWrappedException() {}

        /// <summary>
        ///  Subordinate class which maps integer values to
        ///  names for common COM error codes.
        /// </summary>
        public class Codes
        {
            /// <summary>
            ///  COM Error code indicating that a directory object does not exist.
            /// </summary>
            public const int NO_SUCH_OBJECT = unchecked((int)0x80072030);
        }
    }
}
