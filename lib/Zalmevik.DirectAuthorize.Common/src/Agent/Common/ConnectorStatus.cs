using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A cloud connector and whether it was reachable when last tried.
    /// </summary>
    [Serializable]
    public class ConnectorStatus
    {
        public Connector Connector { get; set; }

        public bool Available { get; set; }

        public DateTime? LastUpdate { get; set; }

        public ConnectorStatus()
        {
        }

        /// <summary>
        /// A new status counts as available and is stamped with the current UTC time.
        /// </summary>
        public ConnectorStatus(Connector connector)
        {
            Connector = connector;
            Available = true;
            LastUpdate = DateTime.UtcNow;
        }

        /// <summary>
        /// Every call moves LastUpdate, even when the availability value does not change.
        /// </summary>
        public void SetAvailablility(bool available)
        {
            Available = available;
            LastUpdate = DateTime.UtcNow;
        }

        /// <summary>
        /// Shallow copy: the clone shares the same Connector instance, so changing that connector
        /// shows in both.
        /// </summary>
        public ConnectorStatus Clone()
        {
            return (ConnectorStatus)MemberwiseClone();
        }
    }
}
