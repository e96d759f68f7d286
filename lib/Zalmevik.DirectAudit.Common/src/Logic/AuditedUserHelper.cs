using System;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.Common.Logic
{
    /// <summary>
    /// Decides from the agent's audit and no-audit lists whether a user is audited: never when
    /// in the no-audit list, else when the audit list is empty or names the user.
    /// </summary>
    public class AuditedUserHelper
    {
        private readonly string[] m_audited;
        private readonly string[] m_notAudited;

        public AuditedUserHelper()
        {
            m_audited = AgentSettings.AuditedUsers;
            m_notAudited = AgentSettings.NonAuditedUsers;
        }

        /// <summary>
        /// A user that cannot be told (null token) is not audited.
        /// </summary>
        public bool UserIsAudited(WindowsIdentity token)
        {
            if (token == null)
            {
                return false;
            }
            string name = token.Name;
            if (Array.Exists(m_notAudited, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            return m_audited.Length == 0 || Array.Exists(m_audited, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
