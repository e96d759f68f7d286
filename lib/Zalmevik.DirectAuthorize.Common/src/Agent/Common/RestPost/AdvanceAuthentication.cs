using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestPost
{
    /// <summary>
    /// The user's answer to one challenge mechanism, posted to the cloud tenant.
    /// </summary>
    [Serializable]
    public class AdvanceAuthentication
    {
        public string MechanismId { get; set; }

        public string Answer { get; set; }
    }
}
