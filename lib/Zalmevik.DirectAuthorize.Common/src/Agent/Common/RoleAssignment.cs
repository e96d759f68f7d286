using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// An assignment of a role to a user or group, in a zone, computer role or computer, with its start and end times (UTC).
    /// </summary>
    [Serializable]
    public class RoleAssignment
    {
        public string AssigneeHandle { get; set; }

        public string ZoneHandle { get; set; }

        public SerializableSid Sid { get; set; }

        public bool SidIsGroup { get; set; }

        public bool SidIsLocal { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public RoleReference RoleReference { get; set; }

        public string RoleHandle { get; set; }

        public string CanonicalName { get; set; }

        public string ZoneCanonicalName { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("{0}(Assignee={1}, Sid={2}, Role={3}, Zone={4}, StartTime={5}, EndTime={6})", GetType().Name, AssigneeHandle, Sid, RoleHandle, ZoneHandle,
                StartTime.HasValue ? StartTime.Value.ToString("u") : "Immediate", EndTime.HasValue ? EndTime.Value.ToString("u") : "Never");
        }
    }
}
