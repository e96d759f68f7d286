using System;
using System.Collections.Generic;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// An error of the authorization agent or its clients, with a message meant for the user.
    /// </summary>
    [Serializable]
    public class DirectAuthorizeException : ZalmevikException
    {
        public DirectAuthorizeException(string message)
            : base(message)
        {
        }

        public DirectAuthorizeException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
