using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The role assignments of one assignee in one zone.
    /// </summary>
    [Serializable]
    public class RoleAssignmentList
    {

    }
}
