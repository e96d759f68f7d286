using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A role: its rights, permitted logons and available times.
    /// </summary>
    [Serializable]
    public class RoleDefinition
    {

    }
}
