using System;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;

    /// <summary>
    /// A domain controller in the context of Active Directory (AD), read from its RootDSE.
    /// </summary>
    public class DomainController
    {
        /// <summary>
        /// The DNS host name of the DC.
        /// </summary>
        public string Name { get; private set; }

        public Domain Domain { get; private set; }

        public Forest Forest { get { return Domain.Forest; } }

        /// <summary>
        /// True when the DC answers as a global catalog (isGlobalCatalogReady).
        /// </summary>
        public bool IsGlobalCatalog { get; private set; }

        /// <summary>
        /// A read-only domain controller, which announces the partial-secrets capability.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        public Environment Environment { get; private set; }

        internal static DomainController Create(Environment env, Domain domain, DirectoryEntry rootDseEntry)
        {
            string gcReady = (string)rootDseEntry.GetProperties("isGlobalCatalogReady").Value;
            DomainController dc = new DomainController()
            {
                Name = GetName(rootDseEntry),
                Domain = domain,
                IsGlobalCatalog = string.Equals(gcReady, "TRUE", StringComparison.OrdinalIgnoreCase),
                IsReadOnly = rootDseEntry.GetProperties("supportedCapabilities").Contains("1.2.840.113556.1.4.1920"),
                Environment = env
            };
            Trace.Information("Loaded domain controller {0} information from {1}", dc.Name, rootDseEntry.Path);
            return dc;
        }

        /// <summary>
        /// The dnsHostName of the RootDSE; an empty one is an error, as in Domain.GetName.
        /// </summary>
        internal static string GetName(DirectoryEntry rootDseEntry)
        {
            string name = (string)rootDseEntry.GetProperties("dnsHostName").Value;
            if (string.IsNullOrEmpty(name))
            {
                string message = string.Format("Empty dnsHostName from RootDSE, server: {0}", DirectoryServices.GetServer(rootDseEntry.Path));
                Trace.Warning("DomainController.GetName: {0}", message);
                throw new ApplicationException(message);
            }
            return name;
        }

        private DomainController()
        {
        }
    }
}
