using System;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Looks up accounts by name (LookupAccountName, through NTAccount.Translate) and tells local
    /// accounts from domain accounts.
    /// </summary>
    public static class Account
    {
        /// <summary>
        /// The SID (string form) of the account name on the given system (null for this machine),
        /// or an empty string when there is no such account.
        /// </summary>
        public static string LookupAccountName(string systemName, string accountName)
        {
            try
            {
                var account = string.IsNullOrEmpty(systemName) || accountName.Contains("\\") ? new NTAccount(accountName) : new NTAccount(systemName, accountName);
                return ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
            }
            catch (IdentityNotMappedException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True for the built-in accounts and groups and for the accounts of this machine's own
        /// account domain.
        /// </summary>
        public static bool IsSidLocalAccount(SecurityIdentifier sid)
        {
            if (sid.Value.StartsWith("S-1-5-32-", StringComparison.OrdinalIgnoreCase))
                return true;
            var machineSid = LookupAccountName(null, Environment.MachineName);
            return sid.AccountDomainSid != null && !string.IsNullOrEmpty(machineSid)
                && sid.AccountDomainSid.Equals(new SecurityIdentifier(machineSid).AccountDomainSid ?? new SecurityIdentifier(machineSid));
        }

        /// <summary>
        /// True when the local account name is a group of this machine.
        /// </summary>
        public static bool IsLocalGroup(string accountName)
        {
            try
            {
                NetManagement.GetLocalGroupMembers(null, accountName);
                return true;
            }
            catch (ZalmevikException)
            {
                return false;
            }
        }
    }
}
