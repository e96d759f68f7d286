using System;
using System.DirectoryServices;
using System.Linq;
using System.Net.NetworkInformation;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Joins this computer to a zone in Active Directory: finds the zone by its name (which must
    /// be unique) or its canonical name, takes the computer's service connection point (SCP) in the
    /// zone's Computers container, creating it unless it was precreated, and records the SCP and
    /// the zone in the agent's settings, from which the agent connects to the zone.
    /// </summary>
    public class ChangeZone
    {
        /// <summary>
        /// The agent's service principal names take the form dzagent/&lt;machine name&gt;, using
        /// the NetBIOS name rather than the FQDN.
        /// </summary>
        public const string AgentServiceClass = "dzagent";

        /// <summary>
        /// Adds the name only when it is absent, so repeated calls neither duplicate it nor commit
        /// for nothing.
        /// </summary>
        public static void AddServicePrincipalName(string computerDn)
        {
            using (var computer = new DirectoryEntry("LDAP://" + computerDn))
            {
                var spn = AgentServiceClass + "/" + Environment.MachineName;
                if (!computer.Properties["servicePrincipalName"].Contains(spn))
                {
                    computer.Properties["servicePrincipalName"].Add(spn);
                    computer.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Commits only when the name is present, so removing it twice is harmless.
        /// </summary>
        public static void RemoveServicePrincipalName(string computerDn)
        {
            using (var computer = new DirectoryEntry("LDAP://" + computerDn))
            {
                var spn = AgentServiceClass + "/" + Environment.MachineName;
                if (computer.Properties["servicePrincipalName"].Contains(spn))
                {
                    computer.Properties["servicePrincipalName"].Remove(spn);
                    computer.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Whether a computer of the forest carries the agent's service principal name for the
        /// host (its DNS or NetBIOS name).
        /// </summary>
        public static bool HasServicePrincipalName(string host)
        {
            // Only the first label of the host is used, with a trailing wildcard. Both
            // "srv1.corp.example" and "srv1" search for dzagent/srv1*.
            using (var searcher = new DirectorySearcher(SafeFormat.Format("(servicePrincipalName={0}/{1}*)", AgentServiceClass, host.Split('.')[0])))
                return searcher.FindOne() != null;
        }

        private const string ComputersContainer = "Computers";

        private string m_zoneDn;

        /// <summary>
        /// The zone this computer was joined to before, null when none.
        /// </summary>
        public AdGuid OldZoneGuid { get; set; }

        /// <summary>
        /// Join even when the computer already has an SCP in another zone.
        /// </summary>
        public bool IsForceJoin { get; set; }

        /// <summary>
        /// Reuses an SCP already under the zone's Computers container with this machine's name;
        /// otherwise it creates one. Settings are written only after the SCP's GUID is read.
        /// Failures come out as exceptions, so the returned result is always Success.
        /// </summary>
        public ChangeZoneResult JoinZone(string zoneName, string server)
        {
            using (DirectoryEntry zone = FindZone(zoneName, server))
            using (DirectoryEntry computers = Bind(server, SafeFormat.Format("CN={0},{1}", ComputersContainer, Property(zone, "distinguishedName"))))
            {
                // Kept for MayNeedRoleAssignment, which must therefore run after JoinZone on the
                // same instance.
                m_zoneDn = Property(zone, "distinguishedName");
                string name = Environment.MachineName;
                // The search is one level deep, so only an SCP directly in the Computers container
                // is found. The name is escaped so filter characters in it match literally.
                DirectoryEntry scp = Search(computers, SafeFormat.Format("(&(objectClass=serviceConnectionPoint)(cn={0}))", Escape(name)), System.DirectoryServices.SearchScope.OneLevel).FirstOrDefault();
                if (scp == null)
                {
                    scp = computers.Children.Add("CN=" + name, "serviceConnectionPoint");
                    scp.Properties["keywords"].Add(SafeFormat.Format("computerName:{0}", GetComputerFqdn()));
                    scp.CommitChanges();
                    ClientAudit.Write("Created the service connection point of computer {0} in zone {1}", name, zoneName);
                }

                using (scp)
                {
                    // The directory assigns objectGUID when the entry is created, so the cache is
                    // refreshed to read it even for an SCP created just above.
                    scp.RefreshCache(new[] { "objectGUID" });
                    // Both settings have the form domain/guid. For example, a zone DN ending in
                    // DC=corp,DC=example gives "corp.example/" followed by the GUID text.
                    AgentSettings.ComputerScp = new AdGuid(GetDomainName(zone) + "/" + Property(scp, "objectGUID")).ToString();
                    AgentSettings.Zone = new AdGuid(GetDomainName(zone) + "/" + Property(zone, "objectGUID")).ToString();
                }
            }

            ClientAudit.Write("Computer {0} joined zone {1}", Environment.MachineName, zoneName);
            return ChangeZoneResult.Success;
        }

        /// <summary>
        /// Whether no role in the zone is assigned to the Domain Admins group, so that no one may
        /// be able to log on. A check that can't be made answers false.
        /// </summary>
        public bool MayNeedRoleAssignment(string server)
        {
            try
            {
                using (DirectoryEntry zone = Bind(server, m_zoneDn))
                using (DirectoryEntry root = Bind(server, GetDefaultNamingContext(server)))
                {
                    // objectSid is read directly because Property would turn any byte array into a
                    // GUID. Domain Admins is the domain SID with RID 512: S-1-5-21-1-2-3 gives
                    // S-1-5-21-1-2-3-512.
                    var domainSid = new System.Security.Principal.SecurityIdentifier((byte[])root.Properties["objectSid"].Value, 0);
                    string domainAdmins = SafeFormat.Format("{0}-512", domainSid);
                    DirectoryEntry group = Search(root, SafeFormat.Format("(objectSid={0})", domainAdmins), System.DirectoryServices.SearchScope.Subtree).FirstOrDefault();
                    // Answers false when the group can't be found.
                    if (group == null)
                        return false;
                    // Looks only for roles that list the group itself as a member. The DN is
                    // escaped for the filter.
                    string filter = SafeFormat.Format("(&(objectClass=msDS-AzRole)(msDS-MembersForAzRole={0}))", Escape(Property(group, "distinguishedName")));
                    return !Search(zone, filter, System.DirectoryServices.SearchScope.Subtree).Any();
                }
            }
            catch (Exception ex)
            {
                // Any directory failure is logged and answered false, so joining goes on without
                // the warning.
                Log.Verbose("Unable to check the logon role assignments: {0}", ex);
                return false;
            }
        }

        private static DirectoryEntry FindZone(string zoneName, string server)
        {
            if (string.IsNullOrEmpty(zoneName))
                throw new ArgumentException("A zone name is required", "zoneName");

            // Any slash marks a canonical name, and the DN is built from it without a lookup.
            // "corp.example/Zones/Z1" gives "CN=Z1,CN=Zones,DC=corp,DC=example".
            if (zoneName.Contains('/'))
            {
                // Canonical name: domain/container/.../zone
                string[] parts = zoneName.Split('/');
                string dn = string.Join(",", parts.Skip(1).Reverse().Select(part => "CN=" + part)
                    .Concat(parts[0].Split('.').Select(part => "DC=" + part)));
                return Bind(server, dn);
            }

            // A zone found by its plain name is a container with that cn and a description
            // attribute, searched for in the whole default domain.
            var zones = Search(Bind(server, GetDefaultNamingContext(server)),
                SafeFormat.Format("(&(objectClass=container)(cn={0})(description=*))", Escape(zoneName)), System.DirectoryServices.SearchScope.Subtree).ToList();
            if (zones.Count == 0)
                throw new DirectAuthorizeException(SafeFormat.Format("Zone '{0}' is not found", zoneName));
            // More than one match is refused rather than picking one, and the error asks for the
            // canonical name.
            if (zones.Count > 1)
                throw new DirectAuthorizeException(SafeFormat.Format("Zone name '{0}' is not unique; please use its canonical name", zoneName));
            return zones[0];
        }

        private static string GetDefaultNamingContext(string server)
        {
            using (var rootDse = Bind(server, "RootDSE"))
                return Property(rootDse, "defaultNamingContext");
        }

        private static string GetDomainName(DirectoryEntry entry)
        {
            // Builds the DNS name from the DC parts of the DN. "CN=Z1,CN=Zones,DC=corp,DC=example"
            // gives "corp.example".
            return string.Join(".", Property(entry, "distinguishedName").Split(',')
                .Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(part => part.Substring(3)));
        }

        private static string GetComputerFqdn()
        {
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // Falls back to the bare machine name when the computer has no DNS domain.
            return string.IsNullOrEmpty(domain) ? Environment.MachineName : Environment.MachineName + "." + domain;
        }

        private static DirectoryEntry Bind(string server, string dn)
        {
            // Without a server, the path is serverless and binds to a domain controller of the
            // default domain.
            return new DirectoryEntry(string.IsNullOrEmpty(server) ? "LDAP://" + dn : SafeFormat.Format("LDAP://{0}/{1}", server, dn));
        }

        private static System.Collections.Generic.IEnumerable<DirectoryEntry> Search(DirectoryEntry root, string filter, System.DirectoryServices.SearchScope scope)
        {
            // ToList fetches every entry while the result collection is still open. A lazy Select
            // would instead run after the using statements had disposed it.
            using (var searcher = new DirectorySearcher(root, filter) { SearchScope = scope })
            using (SearchResultCollection results = searcher.FindAll())
                return results.Cast<SearchResult>().Select(result => result.GetDirectoryEntry()).ToList();
        }

        private static string Property(DirectoryEntry entry, string name)
        {
            object value = entry.Properties[name].Value;
            // Every byte array is read as a GUID. That fits objectGUID, but Guid throws for any
            // value that is not 16 bytes long.
            return value is byte[] ? new Guid((byte[])value).ToString() : Convert.ToString(value);
        }

        private static string Escape(string value)
        {
            // Backslash is replaced first, so the backslashes added for the other characters are
            // not escaped a second time.
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
        }
    }
}
