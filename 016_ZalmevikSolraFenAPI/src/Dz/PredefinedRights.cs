using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// The rights every hierarchical zone starts with: the PAM access rights and SSH rights that
    /// the predefined roles link by name. The rights are made for a zone and are written only
    /// when the caller commits them.
    /// </summary>
    internal static class PredefinedRights
    {
        // name, application (PAM service or SSH subsystem), description
        private static readonly string[][] PamRights =
        {
            new[] { "login-all", "*", "Predefined login-all PAM access right, allows all PAM applications." },
            new[] { "ssh", "ssh", "Predefined PAM access right for ssh." },
            new[] { "sshd", "sshd", "Predefined PAM access right for sshd." },
        };

        private static readonly string[][] SshRights =
        {
            new[] { "dzssh-shell", "dzssh-shell", "Predefined SSH right for a login shell." },
            new[] { "dzssh-scp", "dzssh-scp", "Predefined SSH right for scp." },
            new[] { "dzssh-sftp", "dzssh-sftp", "Predefined SSH right for sftp." },
        };

        internal static IEnumerable<IPam> GetPamRights(IHierarchicalZone zone)
        {
            foreach (string[] right in PamRights)
            {
                IPam pam = zone.CreatePamAccess();
                pam.Name = right[0];
                pam.Application = right[1];
                pam.Description = right[2];
                yield return pam;
            }
        }

        internal static IEnumerable<ISsh> GetSshRights(IHierarchicalZone zone)
        {
            foreach (string[] right in SshRights)
            {
                ISsh ssh = zone.CreateSshRight();
                ssh.Name = right[0];
                ssh.Application = right[1];
                ssh.Description = right[2];
                yield return ssh;
            }
        }

        /// <summary>
        /// No Windows application right is predefined; zone creation asks for them beside the
        /// others.
        /// </summary>
        internal static IEnumerable<IWindowsApplication> GetWindowsApplicationRights(IHierarchicalZone zone)
        {
            return Enumerable.Empty<IWindowsApplication>();
        }

        internal static IEnumerable<IRight> GetAllRights(IHierarchicalZone zone)
        {
            return GetPamRights(zone).Cast<IRight>().Concat(GetSshRights(zone)).Concat(GetWindowsApplicationRights(zone));
        }

        internal static bool IsPredefinedPam(string name)
        {
            return PamRights.Any(r => string.Equals(r[0], name, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsPredefinedSsh(string name)
        {
            return SshRights.Any(r => string.Equals(r[0], name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
