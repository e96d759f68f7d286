using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// The result part of the reply to an answer.
    /// </summary>
    [Serializable]
    public class AuthenticationResult
    {
        public string Summary { get; set; }
    }
}
