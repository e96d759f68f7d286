using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A zone of the zone hierarchy this computer is joined to.
    /// </summary>
    [Serializable]
    public class Zone
    {

    }
}
