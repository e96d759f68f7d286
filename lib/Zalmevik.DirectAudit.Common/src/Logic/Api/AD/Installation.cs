using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;

namespace Zalmevik.DirectAudit.Common.Logic.Api.AD
{
    /// <summary>
    /// An audit installation published in the directory.
    /// </summary>
    public class Installation
    {
        private readonly Provider m_provider;
        private List<AuditDatabase> m_auditDatabases;

        internal Installation(Provider provider, DirectoryObject scp)
        {
            m_provider = provider;
            Guid id;
            Id = Guid.TryParse(Provider.GetKeyword(scp, Provider.InstallationIdKeyword), out id) ? id : Guid.Empty;
            Name = Provider.GetKeyword(scp, Provider.InstallationNameKeyword) ?? Id.ToString();
            Location = scp.DN;
            ObjectGuid = scp.ObjectGuid;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The distinguished name of the object that publishes the installation.
        /// </summary>
        public string Location { get; private set; }

        public Guid ObjectGuid { get; private set; }

        public IEnumerable<AuditDatabase> AuditDatabases
        {
            get { return m_auditDatabases ?? (m_auditDatabases = m_provider.FindAuditDatabases(Id)); }
        }

        /// <summary>
        /// The installation the agent is configured to join: the one group policy names
        /// ("domain/guid" of its object) before the one configured locally by id. Null when none
        /// is configured or it is not found.
        /// </summary>
        public static Installation GetConfiguredInstallation(Guid installationId, string securedInstallation)
        {
            if (!string.IsNullOrEmpty(securedInstallation))
            {
                AdGuid objectGuid = new AdGuid(securedInstallation);
                Provider provider = new Provider();
                provider.Connect(objectGuid.DomainName);
                return provider.FindInstallationByObjectGuid(objectGuid.Guid);
            }
            if (installationId != Guid.Empty)
            {
                Provider provider = new Provider();
                provider.Connect(SystemInfo.GetDomainName());
                foreach (Installation installation in provider.FindInstallations(installationId))
                {
                    return installation;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
