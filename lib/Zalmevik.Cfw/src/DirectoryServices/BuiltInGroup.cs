using System.Collections.Generic;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The built-in local groups of Windows (SIDs S-1-5-32-*), by relative ID.
    /// </summary>
    public class BuiltInGroup
    {
        private const string BuiltInDomainSid = "S-1-5-32";

        private static readonly Dictionary<int, string> g_names = new Dictionary<int, string>
        {
            { 544, "Administrators" },
            { 545, "Users" },
            { 546, "Guests" },
            { 547, "Power Users" },
            { 548, "Account Operators" },
            { 549, "Server Operators" },
            { 550, "Print Operators" },
            { 551, "Backup Operators" },
            { 552, "Replicator" },
            { 555, "Remote Desktop Users" },
            { 556, "Network Configuration Operators" },
            { 558, "Performance Monitor Users" },
            { 559, "Performance Log Users" },
            { 562, "Distributed COM Users" },
            { 568, "IIS_IUSRS" },
            { 569, "Cryptographic Operators" },
            { 573, "Event Log Readers" },
            { 574, "Certificate Service DCOM Access" },
            { 575, "RDS Remote Access Servers" },
            { 576, "RDS Endpoint Servers" },
            { 577, "RDS Management Servers" },
            { 578, "Hyper-V Administrators" },
            { 579, "Access Control Assistance Operators" },
            { 580, "Remote Management Users" }
        };

        /// <summary>
        /// The name of a built-in group, such as "BUILTIN\Administrators" for S-1-5-32-544.
        /// </summary>
        public static bool TryGetValue(SecurityIdentifier sid, out string name)
        {
            name = null;
            string value = sid == null ? null : sid.Value;
            int rid;
            if (value == null || !value.StartsWith(BuiltInDomainSid + "-")
                || !int.TryParse(value.Substring(BuiltInDomainSid.Length + 1), out rid)
                || !g_names.TryGetValue(rid, out name))
                return false;
            name = @"BUILTIN\" + name;
            return true;
        }
    }
}
