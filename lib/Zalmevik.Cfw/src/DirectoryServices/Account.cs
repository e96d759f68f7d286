using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// DOC
    /// </summary>
    public static class Account
    {
        /// <summary>
        /// The SID of the account named (NAME or DOMAIN\NAME), looked up on the server; null when
        /// no account has that name.
        /// </summary>
        public static string LookupAccountName(string server, string name)
        {
            string account = new SamName(name).Name;
            using (DirectoryEntry root = new DirectoryEntry(string.IsNullOrEmpty(server) ? "LDAP://RootDSE" : "LDAP://" + server + "/RootDSE"))
            using (DirectoryEntry domain = new DirectoryEntry("LDAP://" + (string.IsNullOrEmpty(server) ? "" : server + "/") + root.Properties["defaultNamingContext"].Value))
            using (DirectorySearcher searcher = new DirectorySearcher(domain, "(sAMAccountName=" + account.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29") + ")", new[] { "objectSid" }))
            {
                SearchResult result = searcher.FindOne();
                return result == null ? null : new SecurityIdentifier((byte[])result.Properties["objectSid"][0], 0).ToString();
            }
        }

        /// <summary>
        /// Whether the SID is not a directory account: a well-known or built-in SID, or one the
        /// directory does not hold.
        /// </summary>
        public static bool IsSidLocalAccount(SecurityIdentifier sid)
        {
            if (sid.AccountDomainSid == null)
                return true;
            try
            {
                using (DirectoryEntry entry = new DirectoryEntry("LDAP://<SID=" + sid.Value + ">"))
                {
                    entry.RefreshCache(new[] { "objectSid" });
                    return false;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return true;
            }
        }
    }
}
