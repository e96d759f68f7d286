using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// A plain reply of the cloud tenant: success or failure and its message.
    /// </summary>
    [Serializable]
    public class CallResponse : Response
    {

    }
}
