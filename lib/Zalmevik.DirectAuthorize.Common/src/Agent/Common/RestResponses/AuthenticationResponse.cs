using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// The reply to one answer of an authentication.
    /// </summary>
    [Serializable]
    public class AuthenticationResponse : Response
    {
        public AuthenticationResult Result { get; set; }
    }
}
