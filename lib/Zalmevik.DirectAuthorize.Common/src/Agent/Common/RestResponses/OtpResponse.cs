using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// The tenant's reply to a one-time passcode login.
    /// </summary>
    [Serializable]
    public class OtpResponse : Response
    {

    }
}
