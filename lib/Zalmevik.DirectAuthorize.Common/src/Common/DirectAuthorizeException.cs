using System;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// An error of the authorization agent whose message is meant for the user.
    /// </summary>
    [Serializable]
    public class DirectAuthorizeException : Exception
    {
        public DirectAuthorizeException()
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
