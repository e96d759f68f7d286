using System;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The built-in groups (S-1-5-32-...) by their SIDs.
    /// </summary>
    public static class BuiltInGroup
    {
        /// <summary>
        /// The name of the built-in group with this SID; false when the SID is no built-in group.
        /// </summary>
        public static bool TryGetValue(SecurityIdentifier sid, out string name)
        {
            name = null;
            if (sid == null || !sid.Value.StartsWith("S-1-5-32-", StringComparison.OrdinalIgnoreCase))
                return false;
            var account = NameFormats.GetAccountName(sid);
            if (string.IsNullOrEmpty(account))
                return false;
            name = account.Substring(account.IndexOf('\\') + 1);
            return true;
        }
    }
}
