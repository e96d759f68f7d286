using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The directory forests and domains the agent is bound to.
    /// </summary>
    [Serializable]
    public class BindingDiagnostics
    {
        public List<ForestDiagnostics> ForestDiagnostics { get; set; }
    }
}
