using System.Globalization;
using Zalmevik.Cfw.DirectoryServices;

namespace Zalmevik.DirectAudit.Common.Logic.Api.AD
{
    /// <summary>
    /// A collector that serves an audit database, published under its computer's object.
    /// </summary>
    public class Collector
    {
        internal Collector(DirectoryObject scp)
        {
            DirectoryObject = scp;
            HostName = Provider.GetSetting(scp, "HostName");
            int port;
            PortNumber = int.TryParse(Provider.GetSetting(scp, "Port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ? port : 0;
            PrincipalName = Provider.GetSetting(scp, "PrincipalName");
        }

        public DirectoryObject DirectoryObject { get; private set; }

        public string HostName { get; private set; }

        public int PortNumber { get; private set; }

        /// <summary>
        /// The service principal name the collector authenticates as.
        /// </summary>
        public string PrincipalName { get; private set; }
    }
}
