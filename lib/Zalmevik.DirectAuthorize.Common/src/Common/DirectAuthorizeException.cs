using System;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// An error of the authorization agent whose message is meant for the user; a framework error
    /// (ZalmevikException) to the callers that catch those.
    /// </summary>
    [Serializable]
    public class DirectAuthorizeException : Zalmevik.Cfw.ZalmevikException
    {
        public DirectAuthorizeException() : base(null)
        {
        }

        public DirectAuthorizeException(string message) : base(message)
        {
        }

        public DirectAuthorizeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
