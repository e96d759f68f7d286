using System;
using System.DirectoryServices;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Joins this computer to a zone, and keeps the computer object's service principal name of
    /// the agent (dzagent/host), by which other computers know that it runs the agent.
    /// </summary>
    public class ChangeZone
    {
        public const string AgentServiceClass = "dzagent";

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
            using (var searcher = new DirectorySearcher(SafeFormat.Format("(servicePrincipalName={0}/{1}*)", AgentServiceClass, host.Split('.')[0])))
                return searcher.FindOne() != null;
        }
    }
}
