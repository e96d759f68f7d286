using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The directory servers the agent is bound to, as its diagnostics show them.
    /// </summary>
    [Serializable]
    public class BindingDiagnostics
    {

    }
}
