using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// A plain reply of the cloud tenant.
    /// </summary>
    [Serializable]
    public class CallResponse : Response
    {
        public CallResult Result { get; set; }
    }
}
