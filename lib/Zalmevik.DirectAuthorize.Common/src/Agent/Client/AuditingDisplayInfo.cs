using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Whether auditing is available on this computer.
    /// </summary>
    public class AuditingDisplayInfo
    {
        public bool IsAuditingAvailable { get; set; }
    }
}
