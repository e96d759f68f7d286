using System.Net.NetworkInformation;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Facts about this machine.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>
        /// The DNS name of the domain the machine is joined to; empty when it is not joined.
        /// </summary>
        public static string GetDomainName()
        {
            return IPGlobalProperties.GetIPGlobalProperties().DomainName ?? string.Empty;
        }

        /// <summary>
        /// The directory site of this computer; null when it is in none.
        /// </summary>
        public static string GetSiteName()
        {
            var site = DirectoryServices.AdSite.GetCurrent();
            return site == null ? null : site.Name;
        }
    }
}
