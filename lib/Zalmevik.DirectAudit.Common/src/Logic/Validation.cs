using System;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.Common.Logic
{
    public static class Validation
    {
        /// <summary>
        /// True when the user running this program is a domain account ("DOMAIN\user" with a
        /// domain other than this computer).
        /// </summary>
        public static bool IsDomainUser()
        {
            string name = WindowsIdentity.GetCurrent().Name;
            int slash = name.IndexOf('\\');
            return slash > 0 && !string.Equals(name.Substring(0, slash), Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
