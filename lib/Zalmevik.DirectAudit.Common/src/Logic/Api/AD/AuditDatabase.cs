using System;
using Zalmevik.Cfw.DirectoryServices;

namespace Zalmevik.DirectAudit.Common.Logic.Api.AD
{
    /// <summary>
    /// An audit database of an installation: where it is, the sites and subnets whose agents it
    /// serves, and the agents and collectors it trusts (by distinguished name).
    /// </summary>
    public class AuditDatabase
    {
        /// <summary>
        /// All values are read once, when the object is constructed from scp.
        /// </summary>
        internal AuditDatabase(DirectoryObject scp)
        {
            Guid = scp.ObjectGuid;
            // When the keyword is missing, the distinguished name serves as the display name.
            Name = Provider.GetKeyword(scp, "AuditDatabaseName") ?? scp.DN;
            ServerName = Provider.GetSetting(scp, "ServerName");
            DatabaseName = Provider.GetSetting(scp, "DatabaseName");
            AdditionalConnectionParameters = Provider.GetSetting(scp, "AdditionalConnectionParameters");
            ADSites = Provider.GetList(scp, "Sites");
            Subnets = Provider.GetList(scp, "Subnets");
            TrustedAgents = Provider.GetList(scp, "TrustedAgents");
            TrustedCollectors = Provider.GetList(scp, "TrustedCollectors");
        }

        public Guid Guid { get; private set; }

        public string Name { get; private set; }

        public string ServerName { get; private set; }

        public string DatabaseName { get; private set; }

        public string AdditionalConnectionParameters { get; private set; }

        public string[] ADSites { get; private set; }

        /// <summary>
        /// Subnets as "address/prefix length".
        /// </summary>
        public string[] Subnets { get; private set; }

        public string[] TrustedAgents { get; private set; }

        public string[] TrustedCollectors { get; private set; }

        public bool IsTrustedAgent(DirectoryObject computer)
        {
            // The whole DN must match, ignoring case only; differences in spacing or escaping do
            // not match.
            return Array.Exists(TrustedAgents, dn => string.Equals(dn, computer.DN, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsTrustedCollector(DirectoryObject computer)
        {
            // This uses the same whole-DN, case-insensitive rule as IsTrustedAgent.
            return Array.Exists(TrustedCollectors, dn => string.Equals(dn, computer.DN, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
