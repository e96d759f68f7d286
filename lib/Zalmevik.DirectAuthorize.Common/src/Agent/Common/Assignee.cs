using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A user or group that roles are assigned to, with its group memberships.
    /// </summary>
    [Serializable]
    public class Assignee
    {

    }
}
