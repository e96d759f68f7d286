using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A zone of the hierarchy this computer is joined to, from the computer's zone up.
    /// </summary>
    [Serializable]
    public class Zone
    {
        public string Name { get; set; }

        public string ZoneHandle { get; set; }

        public string Description { get; set; }

        public string ParentZoneHandle { get; set; }

        public Uri Tenant { get; set; }

        /// <summary>
        /// True when both hierarchies list the same zones (by handle) in the same order.
        /// </summary>
        public static bool IsZoneHierarchyEqual(List<Zone> first, List<Zone> second)
        {
            if (first == null || second == null)
                return first == second;
            if (first.Count != second.Count)
                return false;
            for (var index = 0; index < first.Count; index++)
            {
                if (!string.Equals(first[index].ZoneHandle, second[index].ZoneHandle, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        public override string ToString()
        {
            return SafeFormat.Format("Zone(Name={0}, ZoneHandle={1}, ParentZoneHandle={2})", Name, ZoneHandle, ParentZoneHandle);
        }
    }
}
