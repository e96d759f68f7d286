using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A user that logged on recently, and when.
    /// </summary>
    [Serializable]
    public class RecentLogonInfo
    {
        public SerializableSid Sid { get; set; }

        public DateTime? LastLogon { get; set; }
    }
}
