using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A user or group that roles are assigned to.
    /// </summary>
    [Serializable]
    public class Assignee : Serializable
    {
        public string AssigneeHandle { get; set; }

        public SerializableSid Sid { get; set; }

        public bool IsGroup { get; set; }
    }
}
