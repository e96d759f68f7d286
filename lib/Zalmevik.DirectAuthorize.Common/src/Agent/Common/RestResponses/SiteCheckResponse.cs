using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// The connector's reply to a site check: the one-time passcode for the tenant.
    /// </summary>
    [Serializable]
    public class SiteCheckResponse
    {
        public string Otp { get; set; }
    }
}
