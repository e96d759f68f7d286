/*
 * Wraps an AuditedUserHelper in EventArgs so handlers of an audit/no-audit list update can receive
 * it.
 */
using System;
using Zalmevik.DirectAudit.Common.Logic;

namespace Zalmevik.DirectAudit
{
    public class AuditNoAuditListUpdatedEventArgs : EventArgs
    {
        public AuditNoAuditListUpdatedEventArgs(AuditedUserHelper helper)
        {
            AuditedUserHelper = helper;
        }

        public AuditedUserHelper AuditedUserHelper { get; set; }
    }
}
