/*
 * Holds the forests, domains and domain controllers an environment has discovered, each in a
 * dictionary keyed by name without regard to case; several environments may share one instance.
 */
using System;
using System.Collections.Generic;

namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    public class TopologyCache
    {
        internal TopologyCache()
        {
            Forests = new Dictionary<string, Forest>(StringComparer.OrdinalIgnoreCase);
            Domains = new Dictionary<string, Domain>(StringComparer.OrdinalIgnoreCase);
            DomainControllers = new Dictionary<string, DomainController>(StringComparer.OrdinalIgnoreCase);
        }
        internal Dictionary<string, Forest> Forests { get; private set; }
        internal Dictionary<string, Domain> Domains { get; private set; }
        internal Dictionary<string, DomainController> DomainControllers { get; private set; }
    }
}
