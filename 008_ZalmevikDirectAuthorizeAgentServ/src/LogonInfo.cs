using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using System.Collections.Generic;
using System.Security.Principal;
using System;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// Represents a interactive logon for a user
    /// </summary>
    public class LogonInfo
    {
        #region Derived Class Interface
        /// <summary>
        /// Dz Logon Session that was used
        /// </summary>
        public Luid DzLogonId { get; set; }

        /// <summary>
        /// Specific logon guid here since logon session on Windows is not unique
        /// </summary>
        public Guid LogonGuid { get; private set; }

        /// <summary>
        /// Base Logon Session 
        /// </summary>
        public Luid BaseLogonId { get; set; }

        /// <summary>
        /// The Sid of the user logging on 
        /// </summary>
        public SecurityIdentifier BaseUserSid { get; set; }

        /// <summary>
        /// Name on the user account being used to log on.
        /// </summary>
        public SamName BaseSamName { get; set; }

        /// <summary>
        /// Local account that was elevated (local administrator account
        /// or account that has the UnixRights to log on locally).
        /// </summary>
        public ElevatedAccount ElevatedAccount { get; set; }

        /// <summary>
        /// Role elevation that should be associated with the createdy session
        /// </summary>
        public RoleReference RoleReference { get; set; }

        /// <summary>
        /// Network roles that should be applied when accessing network resources.
        /// </summary>
        public List<RoleReference> NetworkRoleReferences { get; set; }

        /// <summary>
        /// Holds whether or not the session should be audited.
        /// </summary>
        public bool ShouldAudit { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public LogonInfo()
        {
            // LogonGuid is assigned only here and has a private setter. Each LogonInfo keeps one
            // Guid for life, and every new instance gets a different one, even when two logons
            // share a Luid.
            LogonGuid = Guid.NewGuid();
        }

        /// <summary>
        /// Converts to string
        /// </summary>
        public override string ToString()
        {
            return SafeFormat.Format("(DzLogonId={0}, LogonGuid={1}, BaseLogonId={2}, BaseUserSid={3}, BaseSamName={4}, ElevatedAccount={5}, RoleReference='{6}', NetworkRoleReferences={7}, ShouldAudit={8})",
                DzLogonId, LogonGuid, BaseLogonId, 
                BaseUserSid == null ? "<none>" : BaseUserSid.ToString(), 
                BaseSamName == null ? "<none>" : BaseSamName.ToString(), 
                ElevatedAccount == null ? "<none>" : ElevatedAccount.ToString(), 
                RoleReference == null ? "<none>" : RoleReference.ToString(), 
                NetworkRoleReferences == null ? "<none>" : NetworkRoleReferences.ListToString(), ShouldAudit);
        }
        #endregion
    }
}
