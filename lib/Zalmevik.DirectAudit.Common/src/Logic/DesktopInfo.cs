using System;
using Zalmevik.DirectAudit.Wash.WashContract;

namespace Zalmevik.DirectAudit.Common.Logic
{
    /// <summary>
    /// What the agent knows of one desktop of a session.
    /// </summary>
    public class DesktopInfo
    {
        /// <summary>
        /// Values are copied out of data, so later changes to data do not reach this object.
        /// </summary>
        public DesktopInfo(int sessionId, DesktopData data)
        {
            SessionId = sessionId;
            Name = data.DesktopName;
            DesktopGuid = data.DesktopGuid;
            AlwaysAudit = data.AlwaysAudit;
            AuditNow = data.AuditNow;
        }

        public int SessionId { get; private set; }

        public string Name { get; private set; }

        public Guid DesktopGuid { get; private set; }

        public bool AlwaysAudit { get; private set; }

        public bool AuditNow { get; private set; }

        /// <summary>
        /// Returns a new object on each call, so callers can modify it without changing this one.
        /// </summary>
        public DesktopData GetDesktopData()
        {
            return new DesktopData { DesktopName = Name, DesktopGuid = DesktopGuid, AlwaysAudit = AlwaysAudit, AuditNow = AuditNow };
        }
    }
}
