using System.Collections.Generic;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The built-in local groups of Windows (SIDs S-1-5-32-*): name and SID of each, by relative ID.
    /// </summary>
    public class BuiltInGroup
    {
        /// <summary>
        /// Each instance's SID is the built-in domain S-1-5-32 followed by its relative ID.
        /// </summary>
        public static readonly BuiltInGroup Administrators = new BuiltInGroup("Administrators", 544);
        public static readonly BuiltInGroup PowerUsers = new BuiltInGroup("Power Users", 547);
        public static readonly BuiltInGroup AccountOperators = new BuiltInGroup("Account Operators", 548);
        public static readonly BuiltInGroup ServerOperators = new BuiltInGroup("Server Operators", 549);
        public static readonly BuiltInGroup PrintOperators = new BuiltInGroup("Print Operators", 550);
        public static readonly BuiltInGroup BackupOperators = new BuiltInGroup("Backup Operators", 551);
        public static readonly BuiltInGroup Replicators = new BuiltInGroup("Replicator", 552);
        public static readonly BuiltInGroup PreWindows2000CompatibleAccess = new BuiltInGroup("Pre-Windows 2000 Compatible Access", 554);
        public static readonly BuiltInGroup RemoteDesktopUsers = new BuiltInGroup("Remote Desktop Users", 555);
        public static readonly BuiltInGroup NetworkConfigurationOperators = new BuiltInGroup("Network Configuration Operators", 556);
        public static readonly BuiltInGroup IncomingForestTrustBuilders = new BuiltInGroup("Incoming Forest Trust Builders", 557);
        public static readonly BuiltInGroup PerformanceMonitorUsers = new BuiltInGroup("Performance Monitor Users", 558);
        public static readonly BuiltInGroup PerformanceLogUsers = new BuiltInGroup("Performance Log Users", 559);
        public static readonly BuiltInGroup WindowsAuthorizationAccessGroup = new BuiltInGroup("Windows Authorization Access Group", 560);
        public static readonly BuiltInGroup DistributedCOMUsers = new BuiltInGroup("Distributed COM Users", 562);
        public static readonly BuiltInGroup CryptographicOperators = new BuiltInGroup("Cryptographic Operators", 569);
        public static readonly BuiltInGroup EventLogReaders = new BuiltInGroup("Event Log Readers", 573);
        public static readonly BuiltInGroup CertificateServiceDCOMAccess = new BuiltInGroup("Certificate Service DCOM Access", 574);
        public static readonly BuiltInGroup HyperVAdministrators = new BuiltInGroup("Hyper-V Administrators", 578);
        public static readonly BuiltInGroup AccessControlAssistanceOperators = new BuiltInGroup("Access Control Assistance Operators", 579);
        public static readonly BuiltInGroup RemoteManagementUsers = new BuiltInGroup("Remote Management Users", 580);

        private BuiltInGroup(string name, int rid)
        {
            Name = name;
            // For example, 544 gives S-1-5-32-544. SecurityIdentifier throws ArgumentException on
            // text that is not a valid SID.
            Sid = new SecurityIdentifier("S-1-5-32-" + rid);
        }

        public string Name { get; private set; }

        public SecurityIdentifier Sid { get; private set; }

        private const string BuiltInDomainSid = "S-1-5-32";

        /// <summary>
        /// TryGetValue reads only this table, not the instances above. It therefore knows 545, 546,
        /// 568 and 575-577, which have no instance, and returns false for 554, 557 and 560, which
        /// do have one. The instance constructor does not read this field. That matters because the
        /// field is initialized after the instances.
        /// </summary>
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
            // name stays null on every false return.
            name = null;
            string value = sid == null ? null : sid.Value;
            int rid;
            // Matching on the prefix with its trailing hyphen means a SID such as S-1-5-321 does
            // not match. For S-1-5-32-544, the substring starts at 9 (8 + 1) and gives "544",
            // which parses to 544. A SID with further parts, such as S-1-5-32-544-1, fails to
            // parse and returns false.
            if (value == null || !value.StartsWith(BuiltInDomainSid + "-")
                || !int.TryParse(value.Substring(BuiltInDomainSid.Length + 1), out rid)
                || !g_names.TryGetValue(rid, out name))
                return false;
            // The verbatim string keeps the backslash as one character: BUILTIN\Administrators.
            name = @"BUILTIN\" + name;
            return true;
        }
    }
}
