using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The built-in local groups of Windows (SIDs S-1-5-32-*): name and SID of each.
    /// </summary>
    public class BuiltInGroup
    {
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
            Sid = new SecurityIdentifier("S-1-5-32-" + rid);
        }

        public string Name { get; private set; }

        public SecurityIdentifier Sid { get; private set; }
    }
}
