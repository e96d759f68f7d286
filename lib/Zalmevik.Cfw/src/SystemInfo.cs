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
    }
}
